using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Decides whether imported geometry needs re-basing to project coordinates, and provides the
/// planar translation for it. Each element carries its own
/// <see cref="IElement.GlobalPlacement"/> transform, so translating by (dx, dy) moves the whole
/// element; <see cref="ShiftXY"/> applies the same translation to each top-level element and
/// recurses into every <see cref="IElement.Children"/>.
/// </summary>
public static class WarehousePlacement
{
    /// <summary>
    /// Only 3D Warehouse imports get centred on the project. Everything else keeps its own
    /// coordinates.
    /// </summary>
    public static bool ShouldPrompt(ImportSource source) => source == ImportSource.Warehouse3D;

    /// <summary>
    /// Translate every element in planar X/Y by (<paramref name="dx"/>, <paramref name="dy"/>): each
    /// element's <c>GlobalPlacement.Origin</c> plus the same translation applied recursively to every
    /// <see cref="IElement.Children"/>. Inverting a shift is just shifting by the negative of it.
    /// Rotation, orientation and scale are untouched — this is a pure translation.
    /// </summary>
    public static List<IElement> ShiftXY(IReadOnlyList<IElement> elements, double dx, double dy)
        => elements.Select(element => Shift(element, dx, dy)).ToList();

    /// <summary>
    /// Children are shifted once and shared by the element and, where it applies, its fallback, so
    /// both show the same translated subtree.
    /// </summary>
    private static IElement Shift(IElement element, double dx, double dy)
    {
        var placement = TranslateXY(element.GlobalPlacement, dx, dy);
        var children = ShiftXY(element.Children, dx, dy);

        return element switch
        {
            Wall wall => wall with
            {
                GlobalPlacement = placement,
                Children = children,
                Fallback = wall.Fallback is { } fallback
                    ? fallback with
                    {
                        GlobalPlacement = TranslateXY(fallback.GlobalPlacement, dx, dy),
                        Children = ReferenceEquals(fallback.Children, wall.Children) ? children : ShiftXY(fallback.Children, dx, dy)
                    }
                    : null
            },
            Roof roof => roof with
            {
                GlobalPlacement = placement,
                Children = children,
                Geometry = ShiftRoof(roof.Geometry, dx, dy),
                Fallback = roof.Fallback with { GlobalPlacement = placement, Children = children }
            },
            CurtainWall curtainWall => curtainWall with
            {
                GlobalPlacement = placement,
                Children = children,
                Fallback = curtainWall.Fallback is { } fallback
                    ? fallback with
                    {
                        GlobalPlacement = TranslateXY(fallback.GlobalPlacement, dx, dy),
                        Children = ReferenceEquals(fallback.Children, curtainWall.Children) ? children : ShiftXY(fallback.Children, dx, dy)
                    }
                    : null
            },
            Floor floor => floor with { GlobalPlacement = placement, Children = children },
            Ceiling ceiling => ceiling with { GlobalPlacement = placement, Children = children },
            WindowElement window => window with { GlobalPlacement = placement, Children = children },
            DoorElement door => door with { GlobalPlacement = placement, Children = children },
            Entity entity => entity with { GlobalPlacement = placement, Children = children },
            _ => throw new InvalidOperationException($"WarehousePlacement: unsupported element type '{element.GetType().Name}'."),
        };
    }

    /// <summary>
    /// Z, the axes and the scale are kept, so the only thing that changes is the plan position of
    /// the origin.
    /// </summary>
    private static AffineTransform3 TranslateXY(AffineTransform3 placement, double dx, double dy)
        => new(
            placement.AxisX,
            placement.AxisY,
            placement.AxisZ,
            new Vector3(placement.Origin.X + dx, placement.Origin.Y + dy, placement.Origin.Z),
            placement.Scale);

    private static RoofGeometry ShiftRoof(RoofGeometry geometry, double dx, double dy)
        => geometry with
        {
            Plan = ShiftPlan(geometry.Plan, dx, dy),
            Parts = ShiftParts(geometry.Parts, dx, dy),
            Fallback = ShiftParts(geometry.Fallback, dx, dy)
        };

    private static IReadOnlyList<RoofPart> ShiftParts(IReadOnlyList<RoofPart> parts, double dx, double dy)
        => parts.Select(part => part with { Plan = ShiftPlan(part.Plan, dx, dy) }).ToList();

    /// <summary>
    /// Every stored point set in a plan must move: outline edges, opening loops, the extrusion
    /// profile, the snapped plan (recursively) and the top-plane centroids. Any set left out would
    /// fall out of line with the rest.
    /// </summary>
    private static RoofPlan ShiftPlan(RoofPlan plan, double dx, double dy)
        => plan with
        {
            Outline = plan.Outline
                .Select(edge => edge with
                {
                    Start = ShiftPoint(edge.Start, dx, dy),
                    End = ShiftPoint(edge.End, dx, dy)
                })
                .ToList(),
            Openings = plan.Openings
                .Select(loop => (IReadOnlyList<Vector3>)loop
                    .Select(point => ShiftPoint(point, dx, dy))
                    .ToList())
                .ToList(),
            Extrusion = plan.Extrusion is { } extrusion
                ? extrusion with { Profile = extrusion.Profile.Select(point => ShiftPoint(point, dx, dy)).ToList() }
                : null,
            Snapped = plan.Snapped is { } snapped ? ShiftPlan(snapped, dx, dy) : null,
            TopPlanes = plan.TopPlanes
                .Select(topPlane => topPlane with { Centroid = ShiftPoint(topPlane.Centroid, dx, dy) })
                .ToList()
        };

    private static Vector3 ShiftPoint(Vector3 point, double dx, double dy)
        => new(point.X + dx, point.Y + dy, point.Z);
}
