/*
 * Analytics value naming where the info window was opened from.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class InfoEntryPoint
{
  public const string RibbonButton = "ribbon_button";
}
