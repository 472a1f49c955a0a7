/*
 * Shell operations for the info dialog: open a URL or a folder.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

public interface IInfoShell
{
  void OpenUrl(string url);

  void OpenFolder(string path);
}
