namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    using Tekla.Common.Geometry;

    /// <summary>
    /// World coordinates of points given in an element's local XYZ space, computed
    /// directly from the placement's origin and axes.
    /// </summary>
    public static class PlacementMath
    {
        /// <summary>World Z of a point in <paramref name="placement"/>'s local space.</summary>
        public static double WorldZ(AffineTransform3 placement, double x, double y, double z)
            => placement.Origin.Z + x * placement.AxisX.Z + y * placement.AxisY.Z + z * placement.AxisZ.Z;

        /// <summary>World Z of a point in <paramref name="inner"/>'s local space, where
        /// <paramref name="inner"/> is itself placed in <paramref name="outer"/>'s local space.</summary>
        public static double WorldZ(AffineTransform3 outer, AffineTransform3 inner, double x, double y, double z)
        {
            // Only the inner X and Y are needed in full; the inner Z comes from the
            // single-transform overload.
            var ix = inner.Origin.X + x * inner.AxisX.X + y * inner.AxisY.X + z * inner.AxisZ.X;
            var iy = inner.Origin.Y + x * inner.AxisX.Y + y * inner.AxisY.Y + z * inner.AxisZ.Y;
            // The point is first placed in outer's local space, then taken to world Z; e.g.
            // identity outer with origin Z 2 and inner Z 1.5 gives 3.5.
            return WorldZ(outer, ix, iy, WorldZ(inner, x, y, z));
        }
    }
}
