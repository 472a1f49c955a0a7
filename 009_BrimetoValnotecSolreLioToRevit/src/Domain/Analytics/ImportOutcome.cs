/*
 * Final result of an import: succeeded, partial, failed or cancelled.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public enum ImportOutcome
{
  Succeeded,
  Partial,
  Failed,
  Cancelled,
}
