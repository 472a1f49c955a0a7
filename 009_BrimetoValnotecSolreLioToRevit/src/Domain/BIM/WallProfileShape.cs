using System.Collections.Generic;

using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
  /// <summary>
  /// The polygonal cross-section of a SolreLio wall, given in the wall's local plane.
  /// </summary>
  /// <param name="Corners">
  /// Perimeter corner points in wall-local space:
  /// X = position along the wall's local right, Y = position along the wall's local up.
  /// Closed: the first corner should not be repeated at the end.
  /// </param>
  /// <param name="Approximated">True when the profile was synthesized rather than taken from the source data.</param>
  public sealed record WallProfileShape(IReadOnlyList<Vector2> Corners, bool Approximated);
}
