/*
 * Analytics strings for why an update check failed: offline, timeout, HTTP error, or parse error.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

public static class UpdateFailureReason
{
  public const string Offline = "offline";
  public const string Timeout = "timeout";
  public const string HttpError = "http_error";
  public const string ParseError = "parse_error";
}
