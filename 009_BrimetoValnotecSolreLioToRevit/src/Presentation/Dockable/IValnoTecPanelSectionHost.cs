/*
 * Host services for panel sections: showing window and file dialogs with an owner, popping out a
 * section, expanding all sections, and showing tray management.
 */
using System.Windows;
using Microsoft.Win32;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

public interface IValnoTecPanelSectionHost
{
  bool ShowDialogWithOwner(Window dialog);

  bool ShowFileDialogWithOwner(CommonDialog dialog);

  void PopoutSection(string sectionTag);

  void SetAllSectionsExpanded(bool expanded);

  void ShowManageTrays();
}
