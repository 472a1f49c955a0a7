/*
 * Severity kind of an import result: warning, success or error.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public enum ImportResultKind
{
  Warning,
  Success,
  Error,
}
