using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;

/// <summary>
/// One hole of a registered wall in world coordinates: its front and back boundaries with their
/// centroids. The hole's segment runs from the front centroid to the back centroid, through the
/// wall.
/// </summary>
public sealed class HoleEntry
{
    public HoleEntry(Vector3 frontCentroid, Vector3 backCentroid, List<Vector3> frontHole, List<Vector3> backHole)
    {
        FrontCentroid = frontCentroid;
        BackCentroid = backCentroid;
        FrontHole = frontHole;
        BackHole = backHole;
    }

    public Vector3 FrontCentroid { get; }
    public Vector3 BackCentroid { get; }
    public List<Vector3> FrontHole { get; }
    public List<Vector3> BackHole { get; }

    /// <summary>Set once an opening has been matched to this hole.</summary>
    public bool IsConsumed { get; set; }

    /// <summary>Distance from the point to the hole's segment (front centroid to back centroid).</summary>
    public double DistanceToSegment(Vector3 point)
    {
        var axis = BackCentroid - FrontCentroid;
        double lengthSquared = axis.Dot(axis);
        double t = lengthSquared < 1e-18 ? 0 : System.Math.Clamp((point - FrontCentroid).Dot(axis) / lengthSquared, 0, 1);
        return point.DistanceTo(FrontCentroid + axis * t);
    }

    public bool IsPointOnSegment(Vector3 point, double tolerance) => DistanceToSegment(point) <= tolerance;
}
