namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    using Tekla.Common.Geometry;

    public static class WallBase
    {
        /// <summary>World Z of a wall's base, which sits at whichever end is lower.</summary>
        public static double LowestZ(Vector3 start, double height, AffineTransform3 placement)
        {
            // Both ends share X and Y; they differ only by height along local Z, so a tilted
            // placement may make either end lower.
            double atStart = PlacementMath.WorldZ(placement, start.X, start.Y, start.Z);
            double atEnd = PlacementMath.WorldZ(placement, start.X, start.Y, start.Z + height);
            return System.Math.Min(atStart, atEnd);
        }
    }
}
