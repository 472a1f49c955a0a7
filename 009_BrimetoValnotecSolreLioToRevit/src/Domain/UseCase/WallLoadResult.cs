/*
 * Result of loading a wall: built or not built.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public enum WallLoadResult
{
  Built,
  NotBuilt,
}
