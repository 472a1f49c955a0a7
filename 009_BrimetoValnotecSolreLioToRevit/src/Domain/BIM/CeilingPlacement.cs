/*
 * Checks that a placement leaves every floor segment flat by transforming each boundary and hole
 * ring and comparing its height spread with a tolerance in feet.
 */
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Checks whether a placement keeps ceiling surfaces parallel to the horizontal.
    /// </summary>
    public static class CeilingPlacement
    {
        public static bool StaysHorizontal( IEnumerable<FloorSegment> segments, AffineTransform3 placement, double toleranceFeet)
        {
            // An empty segment list gives true, and any one ring over tolerance gives false.
            return segments.All(segment =>
                HeightSpread(segment.Boundary, placement) <= toleranceFeet &&
                segment.Holes.All(hole => HeightSpread(hole, placement) <= toleranceFeet));
        }

        private static double HeightSpread(List<Vector3> ring, AffineTransform3 placement)
        {
            var heights = Geometry3D.Transform(ring, placement).Select(v => v.Z).ToList();
            // An empty ring counts as flat; heights 0.9, 1.2 and 1.0 give 0.3.
            return heights.Count == 0 ? 0 : heights.Max() - heights.Min();
        }
    }
}
