/*
 * Loads one curtain wall under a global placement, returning whether it was built and updating a
 * by-reference status.
 */
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadCurtainWallUseCase
{
  CurtainWallLoadResult Run(CurtainWall curtainWall, AffineTransform3 globalPlacement, ref Status status);
}
