using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

// Flattens a foldable subtree into a single composite entity. Only elements for which
// the supplied predicate is true are absorbed; everything else stays as a child node.
internal static class MeshFolding
{
    /// <summary>
    /// Walks the subtree from <paramref name="root"/> and absorbs foldable entities
    /// into a single composite entity. Element ordering (pre-order) is preserved.
    /// </summary>
    public static FoldResult Fold(Entity root, Func<Entity, bool> isFoldable)
    {
        // The root's own geometry is copied first, so it comes before any absorbed piece.
        var geometries = new List<IGeometry>(root.Geometries);
        var leftovers = new List<IElement>();
        var classes = new List<string>();

        // A class name is recorded only for entities that contribute geometry. Duplicates are
        // kept, one entry per contributing entity in pre-order.
        if (root.Geometries.Count > 0)
        {
            classes.Add(root.IfcClassName);
        }

        var absorbed = 0;
        // Computed once, because every absorbed piece is mapped into the same root frame.
        var rootInverse = root.GlobalPlacement.GetInversed();

        void Walk(IEnumerable<IElement> elements)
        {
            foreach (var child in elements)
            {
                // Elements that aren't Entity, or that the predicate rejects, are kept unchanged
                // as direct children of the result, even when they came from deep in the subtree.
                if (child is not Entity { } meshable || !isFoldable(meshable))
                {
                    leftovers.Add(child);
                    continue;
                }

                // Every absorbed entity is counted, including ones with no geometry.
                absorbed++;

                if (meshable.Geometries.Count > 0)
                {
                    // Re-express each piece relative to the root placement: the piece's
                    // local placement, then the absorbed element's global placement, then
                    // the inverse of the root's global placement.
                    var intoRoot = Transform3Factory.Combine(meshable.GlobalPlacement, rootInverse);
                    geometries.AddRange(meshable.Geometries.Select(geometry =>
                        WithLocalPlacement(geometry, Transform3Factory.Combine(geometry.LocalPlacement, intoRoot))));

                    classes.Add(meshable.IfcClassName);
                }

                // Recursion continues into an absorbed entity's children, so a foldable grandchild
                // under a foldable child is also absorbed. Children of a non-foldable element are
                // never visited; they stay under that leftover.
                Walk(meshable.Children);
            }
        }

        Walk(root.Children);

        // The root keeps its own placement and other fields; only geometry and children are
        // replaced.
        return new FoldResult(root with { Geometries = geometries, Children = leftovers }, absorbed, classes);
    }

    /// <summary>
    /// Returns a copy of <paramref name="geometry"/> with its <c>LocalPlacement</c> replaced.
    /// Throws for geometry types that are not supported.
    /// </summary>
    public static IGeometry WithLocalPlacement(IGeometry geometry, AffineTransform3 placement) => geometry switch
    {
        FacetedBRep brep => brep with { LocalPlacement = placement },
        FacetedBRepWithTexture brep => brep with { LocalPlacement = placement },
        SweptDisk disk => disk with { LocalPlacement = placement },
        GraphicsContainer container => container with { LocalPlacement = placement },
        _ => throw new InvalidOperationException($"MeshFolding: unsupported geometry type '{geometry.GetType().Name}'. Keep it in sync with GeometryRoutingPolicy.IsMeshableGeometry.")
    };

    public readonly record struct FoldResult(Entity Entity, int AbsorbedNodes, IReadOnlyList<string> GeometryIfcClasses);
}
