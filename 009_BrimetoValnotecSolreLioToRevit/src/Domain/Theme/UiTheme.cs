/*
 * UI colour themes: light or dark.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;

public enum UiTheme
{
  Light,
  Dark,
}
