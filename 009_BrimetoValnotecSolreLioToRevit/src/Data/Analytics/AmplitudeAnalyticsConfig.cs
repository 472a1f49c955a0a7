/*
 * Compile-time constants for analytics: the app name, the API version and the event endpoint URL.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Analytics;

public static class AmplitudeAnalyticsConfig
{
  public const string AppName = "revit-exporter";
  public const string ApiVersion = "v2";
  public const string EventUrl = "https://api.analytics.example/analytics/v2/event";
}
