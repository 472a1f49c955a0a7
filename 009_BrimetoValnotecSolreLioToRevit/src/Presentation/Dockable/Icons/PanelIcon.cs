/*
 * Panel icon choices for visibility, isolate, hide and reset, or none.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Icons;

public enum PanelIcon
{
  None,
  Eye,
  EyeHidden,
  IsolateCategory,
  HideCategory,
  IsolateElements,
  HideElement,
  Reset,
}
