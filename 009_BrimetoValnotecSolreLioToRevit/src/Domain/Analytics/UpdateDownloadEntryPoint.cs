/*
 * Analytics value naming where an update download was clicked from.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class UpdateDownloadEntryPoint
{
  public const string AboutSlide = "about_slide";
}
