/*
 * Immutable records carry wall, generic face and floor geometry with their holes and materials,
 * ready to be turned into Revit elements. WallSegment also picks a thickness from the layer mode
 * and a minimum, and FloorSegment can write itself out as one text line.
 */
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public record WallSegment(
    Vector3 Start,
    Vector3 End,
    double Thickness,
    double Height,
    double LevelOffset,
    List<WallHole>? Holes = null,
    List<WallHole>? DoorHoles = null,
    Material? ExteriorFinishMaterial = null,
    Material? InteriorFinishMaterial = null,
    Vector3? ArcMidPoint = null)
{
    /// <summary>
    /// Builds a straight wall with no holes, door holes or finish materials by forwarding to the
    /// primary constructor; ArcMidPoint stays null, so IsArc is false.
    /// </summary>
    public WallSegment(
        Vector3 start,
        Vector3 end,
        double thickness,
        double height,
        double levelOffset) : this(
            start,
            end,
            thickness,
            height,
            levelOffset,
            (List<WallHole>?)null,
            (List<WallHole>?)null,
            (Material?)null,
            (Material?)null) { }

    /// <summary>
    /// A wall counts as curved only when a midpoint through which the arc passes is set.
    /// </summary>
    public bool IsArc => this.ArcMidPoint.HasValue;

    public IReadOnlyList<Vector3>? HeadSamples { get; init; }
    public IReadOnlyList<Vector3>? FootSamples { get; init; }
    public bool HeadOrFootNotLevel { get; init; }
    public int GapsFilled { get; init; }
    public int GapsLeftOpen { get; init; }
    public WallSlant? Slant { get; init; }



    /// <summary>
    /// Gives a straight, zero-length wall with zero thickness and height at the origin.
    /// </summary>
    public static WallSegment GetDefault()
    {
        return new(Vector3.Zero, Vector3.Zero, 0, 0, 0);
    }


    /// <summary>
    /// A single-face separate layer always takes the default thickness; otherwise the wall's own
    /// thickness is kept if it reaches the minimum. With a minimum of 0.3, a thickness of 0.5
    /// returns 0.5, while 0.1 logs a warning and returns the default.
    /// </summary>
    public double ResolveWallThicknessFeet(bool isSeparateLayer, bool isSingleFaceGeometry, double defaultSeparateLayerThicknessFeet, double MinWallThicknessFeet)
    {
        if (isSeparateLayer && isSingleFaceGeometry)
        {
            return defaultSeparateLayerThicknessFeet;
        }

        if (this.Thickness >= MinWallThicknessFeet)
        {
            return this.Thickness;
        }

        Log.Warning($"Wall thickness '{this.Thickness}' is invalid in separate-layer mode; using default thickness {MinWallThicknessFeet} ft.");
        return defaultSeparateLayerThicknessFeet;
    }
}


public record Segment(List<Face> Faces, List<Vector3> Boundary, RevitGeometryType RevitGeometryType = RevitGeometryType.NativeGeometry);

/// <summary>
/// Holes is a list of point loops, each cut from the outer Boundary loop.
/// </summary>
public record FloorSegment(
List<Vector3> Boundary,
List<List<Vector3>> Holes,
double Thickness,
Material SurfaceMaterial)
{
    public double? RaisedFromThickness { get; init; }//ie when floor is actually is raised from a lower level and is too thin for the level tags etc
    /// <summary>
    /// Writes the counts and then every boundary and hole point to four decimals, separating items
    /// with commas.
    /// </summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"Thickness: {Thickness:F4}, ");
        sb.Append($"BoundaryCount: {this.Boundary.Count}, ");
        sb.Append($"HolesCount: {this.Holes.Count}, ");
        if (this.Boundary.Count > 0)
        {
            sb.Append(", Boundary: [");
            for (int i = 0; i < this.Boundary.Count; i++)
            {
                var pt = this.Boundary[i];
                sb.Append($"({pt.X:F4}, {pt.Y:F4}, {pt.Z:F4})");
                if (i < this.Boundary.Count - 1) sb.Append(", ");
            }
            sb.Append("]");
        }
        if (this.Holes.Count > 0)
        {
            sb.Append(", Holes: [");
            for (int k = 0; k < this.Holes.Count; k++)
            {
                var hole = this.Holes[k];
                sb.Append($"Hole{k}[");
                for (int i = 0; i < hole.Count; i++)
                {
                    var pt = hole[i];
                    sb.Append($"({pt.X:F4}, {pt.Y:F4}, {pt.Z:F4})");
                    if (i < hole.Count - 1) sb.Append(", ");
                }
                sb.Append("]");
                if (k < this.Holes.Count - 1) sb.Append(", ");
            }
            sb.Append("]");
        }
        return sb.ToString();
    }
}
