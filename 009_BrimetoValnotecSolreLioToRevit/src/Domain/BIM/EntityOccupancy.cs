namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    using System.Collections.Generic;
    using System.Linq;
    using Tekla.Common.Geometry;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

    /// <summary>
    /// World-space axis-aligned box of an element, with its id, name and IFC class.
    /// </summary>
    public sealed record EntityBox(
        int Id,
        string Name,
        string IfcClassName,
        Vector3 Min,
        Vector3 Max)
    {
        /// <summary>
        /// Assumes Max is at least Min on every axis, as BoxOf always builds it.
        /// </summary>
        public double Volume => (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);
    }

    /// <summary>
    /// One element overlapping an opening's neighborhood, with the share of the
    /// opening's own box (plus its keep-out band) covered by the overlap.
    /// </summary>
    public sealed record Occupant(EntityBox Entity, double Fraction);
    public static class EntityOccupancy
    {
        // Keep-out band added around the opening's box when measuring overlap.
        private const double Pad = 0.03;

        /// <summary>
        /// Overlaps covering less than 1% of the padded opening box are dropped.
        /// </summary>
        private const double MinFraction = 0.01;
        public static List<EntityBox> BuildBoxes(
            IEnumerable<IElement> roots)
        {
            var boxes = new List<EntityBox>();
            foreach (var root in roots)
            {
                Collect(root, boxes);
            }

            return boxes;
        }

        /// <summary>
        /// Finds the element boxes that overlap an opening's box padded by the keep-out
        /// band, with the share of that padded box each one covers (capped at 1). Overlaps
        /// below the minimum share are ignored. Results are sorted by descending share
        /// rounded to two decimals, then by smaller volume, and limited to
        /// <paramref name="maxCount"/>.
        /// </summary>
        public static List<Occupant> FindOccupants(
            Vector3 openingMin,
            Vector3 openingMax,
            IReadOnlyList<EntityBox> boxes,
            int maxCount = 3)
        {
            // The floor of 1e-9 keeps the division finite when the padded box has no volume. With
            // a 1 x 0.2 x 2 opening the padded volume is 1.06 x 0.26 x 2.06.
            var openingVolume = System.Math.Max(
                1e-9,
                (openingMax.X - openingMin.X + 2 * Pad) * (openingMax.Y - openingMin.Y + 2 * Pad) *
                (openingMax.Z - openingMin.Z + 2 * Pad));

            List<Occupant> occupants = [];

            foreach (EntityBox box in boxes)
            {
                var dx = Overlap(openingMin.X - Pad, openingMax.X + Pad, box.Min.X, box.Max.X);
                var dy = Overlap(openingMin.Y - Pad, openingMax.Y + Pad, box.Min.Y, box.Max.Y);
                var dz = Overlap(openingMin.Z - Pad, openingMax.Z + Pad, box.Min.Z, box.Max.Z);
                // Only the opening side is padded; the element box is used as is.
                var fraction = dx * dy * dz / openingVolume;
                if (fraction >= MinFraction)
                {
                    // The share can exceed 1 only through the volume floor, so it is capped.
                    occupants.Add(new Occupant(box, System.Math.Min(1.0, fraction)));
                }
            }

            return
                occupants
                    .OrderByDescending(o => System.Math.Round(o.Fraction, 2))
                    .ThenBy(o => o.Entity.Volume)
                    .Take(maxCount)
                    .ToList();
        }

        private static void Collect(IElement element, List<EntityBox> boxes)
        {
            // Windows and doors are never occupants themselves, but their children are still
            // collected.
            if (element is not WindowElement and not DoorElement)
            {
                var box = BoxOf(element);
                if (box is not null)
                {
                    boxes.Add(box);
                }
            }

            foreach (var child in element.Children)
            {
                Collect(child, boxes);
            }
        }

        private static IEnumerable<IGeometry> GeometriesOf(IElement element) =>
            element switch
            {
                Wall wall => wall.Geometries,
                CurtainWall curtainWall => curtainWall.Geometries,
                Floor floor => floor.Geometries,
                Entity entity => entity.Geometries,
                _ => [],
            };

        private static EntityBox? BoxOf(IElement element)
        {
            // Start values lie outside any real coordinate; the any flag, not these values,
            // decides whether a box exists.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;
            var any = false;
            foreach (IGeometry geometry in GeometriesOf(element))
            {
                foreach (var corner in OpeningQuery.Corners(geometry.BoundingBox))
                {
                    // The local corner is taken through the geometry placement first, then the
                    // element placement; the box is axis-aligned in world space, so rotated
                    // elements get a larger box.
                    var world = element.GlobalPlacement.Transform(geometry.LocalPlacement.Transform(corner));
                    minX = System.Math.Min(minX, world.X);
                    minY = System.Math.Min(minY, world.Y);
                    minZ = System.Math.Min(minZ, world.Z);
                    maxX = System.Math.Max(maxX, world.X);
                    maxY = System.Math.Max(maxY, world.Y);
                    maxZ = System.Math.Max(maxZ, world.Z);
                    any = true;
                }
            }

            return
                any
                    ? new EntityBox(
                        element.Id,
                        element.Name,
                        element.IfcClassName,
                        new Vector3(minX, minY, minZ),
                        new Vector3(maxX, maxY, maxZ))
                    : null;
        }

        /// <summary>
        /// Length of the shared interval, or 0 when the intervals do not meet.
        /// </summary>
        private static double Overlap(double aMin, double aMax, double bMin, double bMax) =>
            System.Math.Max(0, System.Math.Min(aMax, bMax) - System.Math.Max(aMin, bMin));
    }
}
