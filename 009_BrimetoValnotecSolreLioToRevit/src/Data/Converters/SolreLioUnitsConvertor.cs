namespace Brimeto.Valnotec.SolreLioToRevit.Data.Converters;

using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

/// <summary>
/// Default implementation of <see cref="ISolreLioUnitsConverter"/>.
/// SolreLio geometry is stored in meters; Revit geometry must be in internal units (feet).
/// Conversion: 1 meter = 3.280839895013123 feet; 1 foot = 0.3048 meters.
/// </summary>
public sealed class SolreLioUnitsConvertor : ISolreLioUnitsConverter
{
    /// <summary> Number of Revit feet per meter (internal unit for length). </summary>
    public double MetersToRevitFeet => 3.280839895013123;

    /// <summary>
    /// Scales a 3D vector (e.g. a point or direction) from meters to feet by multiplying each component by <see cref="MetersToRevitFeet"/>.
    /// </summary>
    public Vector3 ToRevitLength(Vector3 v)
        => new Vector3(v.X * MetersToRevitFeet, v.Y * MetersToRevitFeet, v.Z * MetersToRevitFeet);

    /// <summary>
    /// Scales the box's min and max corners from meters to feet.
    /// </summary>
    public AxisAlignedBox3 ToRevitLength(AxisAlignedBox3 box)
        => new AxisAlignedBox3(ToRevitLength(box.Min), ToRevitLength(box.Max));

    /// <summary>
    /// Scales the placement origin from meters to feet; preserves axis directions and scale.
    /// </summary>
    public AffineTransform3 ToRevitLength(AffineTransform3 placement)
        => new AffineTransform3(placement.AxisX, placement.AxisY, placement.AxisZ, ToRevitLength(placement.Origin), placement.Scale);

    /// <summary>
    /// Scales segment endpoints from meters to feet. Segment property order: NegativeEnd, PositiveEnd
    /// (constructor order is NegativeEnd then PositiveEnd).
    /// </summary>
    public List<Segment3> SegmentsToRevitLength(IEnumerable<Segment3> segments)
    {
        // The result is a new list, so the input sequence is left unchanged; an empty sequence
        // gives an empty list.
        var list = new List<Segment3>();
        foreach (var s in segments)
        {
            // Both ends are scaled by the same factor, so a 2 m segment becomes about 6.5617 ft
            // and keeps its direction.
            list.Add(new Segment3(ToRevitLength(s.NegativeEnd), ToRevitLength(s.PositiveEnd)));
        }
        return list;
    }

    /// <summary>
    /// Scales arc center and radius from meters to feet; keeps normal, u, v, start angle, and delta angle unchanged.
    /// </summary>
    public List<Arc3> ArcsToRevitLength(IEnumerable<Arc3> arcs)
    {
        // Angles are unitless, so only the lengths below change.
        var list = new List<Arc3>();
        foreach (var a in arcs)
        {
            var c = a.Circle;
            // The normal and the U and V unit vectors are directions, so scaling them would break
            // their unit length; only the center and radius are lengths. A 1 m radius becomes
            // about 3.2808 ft.
            var c2 = new Circle3(ToRevitLength(c.Center), c.Normal, c.UnitU, c.UnitV, c.Radius * MetersToRevitFeet);
            list.Add(new Arc3(c2, a.StartAngle, a.DeltaAngle));
        }
        return list;
    }

    /// <summary>
    /// Scales the solid's radius and its wire's segments, arcs and polylines from meters to feet.
    /// </summary>
    public List<SweptDiskSolid> SweptDiskSolidsToRevitLength(IEnumerable<SweptDiskSolid> solids)
    {
        // The input is enumerated once, and the output keeps the order of the solids.
        var list = new List<SweptDiskSolid>();
        foreach (var s in solids)
        {
            // The wire is scaled edge by edge, so the path stays in the same units as the radius.
            var wire = new Wire(s.Wire.Edges.Select<Edge, Edge>(e => e switch
            {
                EdgeLineSegment3 line => new EdgeLineSegment3(SegmentsToRevitLength([line.Segment])[0]),
                EdgeArc3 arc => new EdgeArc3(ArcsToRevitLength([arc.Arc])[0]),
                EdgePolyLineSegment3 polyLine => new EdgePolyLineSegment3(polyLine.Vertices.Select(ToRevitLength)),
                _ => e,
            }));
            list.Add(new SweptDiskSolid(wire, s.Radius * MetersToRevitFeet));
        }
        return list;
    }
}
