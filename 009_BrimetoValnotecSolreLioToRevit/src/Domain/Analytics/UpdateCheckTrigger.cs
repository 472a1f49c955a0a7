/*
 * Analytics values saying whether an update check ran on window open or manually.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class UpdateCheckTrigger
{
  public const string WindowOpen = "window_open";
  public const string Manual = "manual";
}
