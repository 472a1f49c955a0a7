/*
 * String labels recording how an opening was placed: hosted, freeform, freeform after hosting
 * failed, skipped, or lost.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public static class OpeningOutcome
{
  public const string Hosted = "hosted";
  public const string Freeform = "freeform";
  public const string FreeformAfterFailedHosting = "freeform-after-failed-hosting";
  public const string Skipped = "skipped";
  public const string Lost = "lost";
}
