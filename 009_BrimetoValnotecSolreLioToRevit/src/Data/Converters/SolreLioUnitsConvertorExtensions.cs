namespace Brimeto.Valnotec.SolreLioToRevit.Data.Converters;

using System.Collections.Generic;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

/// <summary>
/// Extension methods for units conversion, callable directly on Tekla geometry types
/// (e.g. <c>geometry.Box.ToRevitLength()</c>). Uses a single static <see cref="ISolreLioUnitsConverter"/> instance.
/// </summary>
public static class SolreLioUnitsConvertorExtensions
{
    /// <summary>
    /// The converter holds no state, so one shared instance serves every extension call and every
    /// thread alike.
    /// </summary>
    private static readonly ISolreLioUnitsConverter s_default = new SolreLioUnitsConvertor();

    /// <summary> Converts this vector to internal units: meters to Revit feet. </summary>
    public static Vector3 ToRevitLength(this Vector3 v) => s_default.ToRevitLength(v);

    /// <summary> Converts this box to internal units: both min and max corners scaled from meters to feet. </summary>
    public static AxisAlignedBox3 ToRevitLength(this AxisAlignedBox3 box) => s_default.ToRevitLength(box);

    /// <summary> Converts this placement to internal units: origin scaled from meters to feet; axes unchanged. </summary>
    public static AffineTransform3 ToRevitLength(this AffineTransform3 placement) => s_default.ToRevitLength(placement);

    /// <summary> Converts each segment in this sequence to internal units. </summary>
    public static List<Segment3> SegmentsToRevitLength(this IEnumerable<Segment3> segments) => s_default.SegmentsToRevitLength(segments);

    /// <summary> Converts each arc in this sequence to internal units: center and radius from meters to feet; angles unchanged. </summary>
    public static List<Arc3> ArcsToRevitLength(this IEnumerable<Arc3> arcs) => s_default.ArcsToRevitLength(arcs);

    /// <summary> Converts each solid in this sequence to internal units: radius and wire from meters to feet. </summary>
    public static List<SweptDiskSolid> SweptDiskSolidsToRevitLength(this IEnumerable<SweptDiskSolid> solids) => s_default.SweptDiskSolidsToRevitLength(solids);
}
