/*
 * User's choice in the import result dialog: close, or select in Revit.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.ImportResult;

internal enum ImportResultChoice
{
  Close,
  SelectInRevit,
}
