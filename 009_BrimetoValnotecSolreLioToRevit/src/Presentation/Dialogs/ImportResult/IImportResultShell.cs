/*
 * Shell operation for the import result dialog: reveal a file path.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.ImportResult;

internal interface IImportResultShell
{
  void RevealFile(string path);
}
