/*
 * Analytics values for how an info slide was reached, passed as the navigationMethod of slide-view
 * events.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class InfoNavigationMethod
{
  public const string Initial = "initial";
  public const string Tab = "tab";
  public const string Next = "next";
  public const string Previous = "previous";
  public const string Dot = "dot";
  public const string Keyboard = "keyboard";
}
