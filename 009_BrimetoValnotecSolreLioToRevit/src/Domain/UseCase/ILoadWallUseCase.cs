/*
 * Loads one wall under a global placement, returning whether it was built and updating status.
 */
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadWallUseCase
{
  WallLoadResult Run(Wall wall, AffineTransform3 globalPlacement, ref Status status);
}
