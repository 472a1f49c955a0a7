/*
 * Licence entitlement check result, keeping a denial apart from an unavailable check.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

public enum EntitlementCheckResult
{
  Entitled,
  NotEntitled,
  Unavailable,
}
