/*
 * Snake-case analytics values for products clicked in the info window, passed as productName along
 * with their position and destination URL.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class TrimbleProductName
{
  public const string RevitImporterValnoTec = "revit_importer_valnotec";
  public const string ScanEssentials = "scan_essentials";
  public const string StabicadRevit = "stabicad_revit";
  public const string SysQue = "sysque";
  public const string RealityCapture = "reality_capture";
  public const string Tekla = "tekla";
}
