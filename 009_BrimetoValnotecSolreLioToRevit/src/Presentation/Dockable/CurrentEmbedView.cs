/*
 * Embedded view selector numbered from one, so the default value 0 names no member.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

internal enum CurrentEmbedView
{
  ProjectBrowser = 1,
  FileExplorer = 2,
}
