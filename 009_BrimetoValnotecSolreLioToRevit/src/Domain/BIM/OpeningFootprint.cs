using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// The space an element occupies, with the extent of its geometry and not just the footprint it was drawn as.
/// </summary>
public sealed record OpeningFootprint(Vector3 Centroid, Vector3 Min, Vector3 Max)
{
    /// <summary>
    /// Whether the footprint was taken from the element's own points.
    /// </summary>
    public bool IsElementExtent => Corners is { Count: > 0 };

    /// <summary>
    /// The corners the extent was taken from.
    /// </summary>
    public IReadOnlyList<Vector3> Corners { get; init; }

    public static OpeningFootprint FromExtent(IReadOnlyList<Vector3> points)
    {
        // An empty point list has no extent to take, so it throws instead of returning a footprint
        // at the origin.
        if (points == null || points.Count == 0)
            throw new System.ArgumentException("An element extent needs at least one point.", nameof(points));

        // Axis-aligned bounds taken per axis, so min and max need not be points of the list
        // themselves.
        var min = new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        var max = new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));

        // The centre of the bounding box and not the mean of the points; corners (0,0,0), (2,0,0)
        // and (2,0,0) give a centre at X = 1.
        return new OpeningFootprint(new Vector3((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2), min, max)
        {
            // A copy of the points, so later changes to the caller's list do not alter Corners.
            Corners = points.ToArray(),
        };
    }
}
