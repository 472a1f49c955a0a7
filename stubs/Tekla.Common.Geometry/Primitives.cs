// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
namespace Tekla.Common.Geometry.Primitives
{
    /// <summary>Bounding boxes of point sets.</summary>
    public static class BoundingBoxes
    {
        /// <summary>The smallest box holding all <paramref name="points"/>; the default box when there are none.</summary>
        public static AxisAlignedBox3 Of(IEnumerable<Vector3> points)
        {
            Vector3 min = new(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
            foreach (var p in points)
            {
                min = new(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = new(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
            return min.X > max.X ? default : new AxisAlignedBox3(min, max);
        }
    }
}
