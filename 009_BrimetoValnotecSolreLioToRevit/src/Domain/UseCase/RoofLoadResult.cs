/*
 * Result of loading a roof: built, not built, or cancelled.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public enum RoofLoadResult
{
  Built,
  NotBuilt,
  Cancelled,
}
