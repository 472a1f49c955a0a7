/*
 * Contract for writing a TRB file from a Revit 3D view into a given output directory and file
 * name, asynchronously, with a string task result.
 */
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Converters.Interfaces;

public interface IRvtTrbConverter
{
  Task<string> GenerateTrbAsync(
    UIApplication app,
    Document document,
    View3D selectedView,
    string outputDirectory,
    string outputFileName);
}
