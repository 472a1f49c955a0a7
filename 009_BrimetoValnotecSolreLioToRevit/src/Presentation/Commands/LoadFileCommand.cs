using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using System.IO;
using Microsoft.Win32;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

/// <summary>
/// Lets the user pick a ValnoTec or SolreLio file and imports it into the active Revit session.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class LoadFileCommand : IExternalCommand
{
    /// <summary>Lower-cased file extensions treated as ValnoTec source models rather than SolreLio files.</summary>
    private static readonly string[] SkpExtensions = { ".skp" };

    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        Load(commandData);
        // Cancelling the file picker also counts as success, so Revit reports no error.
        return Result.Succeeded;
    }

    private static void Load(ExternalCommandData commandData)
    {
        OpenFileDialog openFileDialog = new()
        {
            Filter = UiStrings.FileFilterValnoTecAndSolreLio
        };

        if (openFileDialog.ShowDialog() != true) return;

        var fileName = openFileDialog.FileName;
        // Lower-cased first so ".SKP" and ".Skp" match the lower-case list; any other extension is
        // imported as SolreLio.
        var isSkp = IsValnoTecFile(Path.GetExtension(fileName).ToLowerInvariant());

        TrbImporter.Import(commandData.Application, fileName, false, isSkp, ImportSource.Local);
    }

    /// <summary>True when the extension belongs to a ValnoTec source model (<c>.skp</c>).</summary>
    private static bool IsValnoTecFile(string extension) => Array.IndexOf(SkpExtensions, extension) >= 0;
}
