/*
 * Context operations on outliner items: renaming, erasing, view visibility, family editing, saving
 * out, reloading, replacing and selecting all.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;

public enum OutlinerContextOperation
{
  RenameFamily,
  RenameType,
  RenameLevel,
  Erase,
  HideInView,
  IsolateInView,
  UnhideInView,
  ResetIsolation,
  EditFamily,
  SaveOut,
  Reload,
  Replace,
  ReplaceOne,
  SelectAll,
}
