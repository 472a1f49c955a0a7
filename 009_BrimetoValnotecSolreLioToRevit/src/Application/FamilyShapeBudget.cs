using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Application
{
    /// <summary>
    /// Measures how big a family is and how to break a big one into smaller families, so
    /// every loadable family stays under Revit's per-family shape cap. Pure logic, no model
    /// API, so it can be unit tested.
    /// </summary>
    internal static class FamilyShapeBudget
    {
        /// <summary>
        /// Counts the shapes that actually land in the family, including any nested model
        /// that is inlined because it was never split out into its own family. A split
        /// nested family is not counted, since it runs inside its own file.
        /// </summary>
        /// <param name="entity">The entity whose family is being measured.</param>
        /// <param name="skipsNestedFamily">True for a nested model split into its own family.</param>
        /// <param name="ownShapeCount">How many shapes an entity draws itself. Defaults to its geometries.</param>
        public static int CountNestedShapes(Entity entity, Func<string, bool> skipsNestedFamily,
            Func<Entity, int> ownShapeCount = null)
        {
            // When no counter is given, an entity counts one shape per geometry.
            var own = ownShapeCount ?? (e => e.Geometries.Count);
            var shapes = 0;
            foreach (var child in entity.Children)
                shapes += CountShapes(child, skipsNestedFamily, own);
            return shapes;
        }

        private static int CountShapes(IElement element, Func<string, bool> skipsNestedFamily, Func<Entity, int> ownShapeCount)
        {
            switch (element)
            {
                // These host elements are built as their own native elements rather than as family
                // shapes, so they add nothing to the count.
                case Wall or Floor or Ceiling or CurtainWall:
                    return 0;
                case Roof roof:
                    return CountShapesOfChildren(roof.Children, skipsNestedFamily, ownShapeCount);
                case WindowElement window:
                    return CountShapesOfChildren(window.Children, skipsNestedFamily, ownShapeCount);
                case DoorElement door:
                    return CountShapesOfChildren(door.Children, skipsNestedFamily, ownShapeCount);
                case Entity entity:
                    // A split-out nested model with no geometry of its own still counts its
                    // children, because those children are inlined here. A split model that has
                    // geometry counts both its own shapes and its children's.
                    if (skipsNestedFamily(entity.IfcClassName) && entity.Geometries.Count == 0)
                        return CountShapesOfChildren(entity.Children, skipsNestedFamily, ownShapeCount);
                    return ownShapeCount(entity) + CountShapesOfChildren(entity.Children, skipsNestedFamily, ownShapeCount);
                default:
                    return 0;
            }
        }

        private static int CountShapesOfChildren(List<IElement> children, Func<string, bool> skipsNestedFamily,
            Func<Entity, int> ownShapeCount)
        {
            var shapes = 0;
            foreach (var child in children)
                shapes += CountShapes(child, skipsNestedFamily, ownShapeCount);
            return shapes;
        }

        /// <summary>
        /// Whether one instance of this family, its own shapes plus the shapes of the
        /// families it loads in, holds more shapes than one family is allowed.
        /// </summary>
        /// <param name="own">The shapes this family creates itself.</param>
        /// <param name="nested">The shapes that nested families create along with it.</param>
        /// <param name="budget">How many shapes one Revit family is allowed to hold.</param>
        public static bool IsOversized(int own, int nested, int budget) => own + nested > budget;

        /// <summary>
        /// Splits a list of shapes into groups that are each small enough to fit in one
        /// family. The number of groups is worked out automatically from how many shapes
        /// there are.
        /// </summary>
        /// <param name="geometries">The shapes to split up, in the order you want.</param>
        /// <param name="budget">The most shapes any one group is allowed to hold. Must be at least 1.</param>
        public static IEnumerable<List<IGeometry>> Chunk(List<IGeometry> geometries, int budget)
        {
            if (budget < 1)
                throw new ArgumentOutOfRangeException(nameof(budget), budget, "Budget must be at least 1.");

            var parts = new List<List<IGeometry>>();
            // Every part holds exactly budget shapes except the last, which takes the remainder.
            // For example, 25 shapes with a budget of 10 give parts of 10, 10 and 5. An empty list
            // gives no parts at all.
            for (var start = 0; start < geometries.Count; start += budget)
            {
                var count = Math.Min(budget, geometries.Count - start);
                // GetRange returns a new list, so changing a part leaves the input list untouched.
                parts.Add(geometries.GetRange(start, count));
            }
            return parts;
        }

        /// <summary>
        /// The name of one part of a family that has been split up. A family that needed no
        /// splitting keeps the name it was given, unchanged.
        /// </summary>
        /// <param name="familyName">The family name before any splitting.</param>
        /// <param name="partIndex">This part's position, counting from 0.</param>
        /// <param name="partCount">How many parts the family was split into in total.</param>
        public static string PartFamilyName(string familyName, int partIndex, int partCount) =>
            partCount == 1
                ? familyName
                : $"{familyName} (Part {partIndex + 1} of {partCount})";
    }
}
