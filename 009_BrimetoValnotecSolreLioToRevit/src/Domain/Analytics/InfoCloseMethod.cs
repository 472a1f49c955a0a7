/*
 * Analytics string values recording how the info window was closed.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class InfoCloseMethod
{
  public const string CloseButton = "close_button";
  public const string TitleBar = "title_bar";
  public const string EscapeKey = "escape_key";
}
