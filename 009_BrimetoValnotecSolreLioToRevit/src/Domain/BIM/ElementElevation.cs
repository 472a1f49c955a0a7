namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    using System.Collections.Generic;
    using Tekla.Common.Geometry;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

    /// <summary>
    /// World-space floor level (lowest point) of an element's own geometry or of a whole
    /// subtree.
    /// </summary>
    public static class ElementElevation
    {
        /// <summary>
        /// Lowest world Z over an element's own placed geometry; null when it owns none.
        /// </summary>
        public static double? OwnLowestZ(IElement element)
        {
            // Positive infinity marks "no geometry seen"; ToLowest turns it back into null.
            var min = double.PositiveInfinity;
            AddOwnGeometry(element, ref min);
            return ToLowest(min);
        }

        /// <summary>
        /// Lowest world Z over an element and its descendants. Descendants accepted by
        /// <paramref name="isInFamily"/> add their own geometry; walls, floors, ceilings and
        /// curtain walls accepted by it are skipped together with their subtrees, while
        /// windows, doors and roofs contribute only through their descendants.
        /// </summary>
        public static double? SubtreeLowestZ(IElement root, System.Func<IElement, bool> isInFamily)
        {
            var min = double.PositiveInfinity;
            AddOwnGeometry(root, ref min);
            AddDescendants(root, isInFamily, ref min);
            return ToLowest(min);
        }

        private static void AddDescendants(IElement parent, System.Func<IElement, bool> isInFamily, ref double min)
        {
            foreach (var child in parent.Children)
            {
                var inFamily = isInFamily(child);
                // In-family walls, floors, ceilings and curtain walls cut off their whole subtree;
                // out-of-family ones are still descended into.
                if (child is Wall or Floor or Ceiling or CurtainWall)
                {
                    if (inFamily)
                    {
                        continue;
                    }
                }
                else if (child is not (WindowElement or DoorElement or Roof) && inFamily)
                {
                    AddOwnGeometry(child, ref min);
                }

                // Reached for every child except skipped in-family structural ones, so
                // out-of-family elements pass through to deeper in-family descendants.
                AddDescendants(child, isInFamily, ref min);
            }
        }

        private static void AddOwnGeometry(IElement element, ref double min)
        {
            // Other element kinds add nothing of their own, even when they have children.
            switch (element)
            {
                case Entity entity:
                    AddAll(entity.GlobalPlacement, entity.Geometries, ref min);
                    break;
                case WindowElement window:
                    AddAll(window.GlobalPlacement, window.Geometries, ref min);
                    break;
                case DoorElement door:
                    AddAll(door.GlobalPlacement, door.Geometries, ref min);
                    break;
            }
        }

        // Only the Z of each bounding-box corner is used.
        private static void AddAll<T>(AffineTransform3 global, List<T> geometries, ref double min)
            where T : IGeometry
        {
            foreach (var geometry in geometries)
            {
                var box = geometry.BoundingBox;
                var inner = geometry.LocalPlacement;
                // Bits 0, 1 and 2 of corner select Min or Max on X, Y and Z, covering all 8 box
                // corners.
                for (var corner = 0; corner < 8; corner++)
                {
                    var x = (corner & 1) == 0 ? box.Min.X : box.Max.X;
                    var y = (corner & 2) == 0 ? box.Min.Y : box.Max.Y;
                    var z = (corner & 4) == 0 ? box.Min.Z : box.Max.Z;
                    min = System.Math.Min(min, PlacementMath.WorldZ(global, inner, x, y, z));
                }
            }
        }

        /// <summary>
        /// Non-finite means no corner was added, including an element with an empty geometry list.
        /// </summary>
        private static double? ToLowest(double min) => double.IsFinite(min) ? min : null;
    }
}
