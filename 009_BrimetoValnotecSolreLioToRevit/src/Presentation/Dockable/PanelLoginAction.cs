/*
 * Panel visibility action tied to login: none, hide, or show.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

internal enum PanelLoginAction
{
  None,
  Hide,
  Show,
}
