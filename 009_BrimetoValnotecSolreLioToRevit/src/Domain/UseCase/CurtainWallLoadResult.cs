/*
 * Whether a curtain wall load built an element or not.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public enum CurtainWallLoadResult
{
  Built,
  NotBuilt,
}
