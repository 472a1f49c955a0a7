using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using Geometry = Tekla.Common.Geometry;

/// <summary>
/// How a curtain wall's lean is turned back. Measured directly from its
/// mesh.
/// </summary>
public sealed class CurtainWallLean
{
    public static CurtainWallLean None { get; } =
        new(CurtainWallLeanKind.None, null, null, Geometry.Vector3.Zero);

    public const string CurvedRefusal =
        "its glass leans in different directions (curved or faceted)";

    public const string AnglesRefusal =
        "its panes lean by different angles";

    public const string FlatRefusal = "its glass is nearly flat";

    public const string SurfaceRefusal =
        "a curtain wall drawn as a surface that leans";

    // Vertices within a thousandth of a foot of each other share a key when
    // faces are joined into connected pieces.
    private const double PieceVertexKeyFt = 0.001;

    private readonly Geometry.Vector3 _pivot;
    private readonly double _leanX;
    private readonly double _leanY;
    private readonly double _cos;
    private readonly double _sin;
    private readonly bool _sheared;

    /// <param name="sheared">Whether a point's height is scaled by the lean
    /// rather than turned with it.</param>
    private CurtainWallLean(
        CurtainWallLeanKind kind,
        string? refusal,
        WallSlant? slant,
        Geometry.Vector3 pivot,
        bool sheared = false)
    {
        _sheared = sheared;
        Kind = kind;
        Refusal = refusal;
        Slant = slant;
        _pivot = pivot;

        // A Refused or None lean has no slant and keeps zeros here.
        if (slant is not null)
        {
            _leanX = slant.LeanDirection.X;
            _leanY = slant.LeanDirection.Y;
            double theta = slant.AngleDegrees * Math.PI / 180;
            _cos = Math.Cos(theta);
            _sin = Math.Sin(theta);
        }
    }

    public CurtainWallLeanKind Kind { get; }

    /// <summary>Why a leaning mesh could not be turned back, worded so it
    /// reads in the middle of the refusal it ends.</summary>
    public string? Refusal { get; }

    public WallSlant? Slant { get; }

    /// <summary>The point the wall leans about, so it stays where it was.</summary>
    public Geometry.Vector3 Pivot => _pivot;

    /// <summary>Phrases this lean as the answer to "what do you know about
    /// it?".</summary>
    public string Describe() =>
        Slant is null
            ? string.Empty
            : FormattableString.Invariant($"{Slant.AngleDegrees:F1} deg");

    /// <summary>
    /// Reads the glass meshes for a single lean, refusing one whose panes
    /// disagree.
    /// </summary>
    public static CurtainWallLean OfMeshes(
        IReadOnlyList<CurtainWallMesh> meshes) =>
        Measure(
            meshes
                .Where(mesh => PaneCurtainWallDeriver.IsGlass(mesh.Material)
                               && mesh.Faces.Count > 0)
                .SelectMany(mesh => ConnectedPieces(mesh.Faces)),
            meshes.SelectMany(mesh => mesh.Faces));

    /// <summary>
    /// Reads the panels among a curtain wall's parts for a single lean.
    /// </summary>
    public static CurtainWallLean OfParts(
        IReadOnlyList<CurtainWallPart> parts) =>
        Measure(
            parts
                .Where(part => part.Kind == CurtainWallPartKind.Panel
                               && part.Faces.Count > 0)
                .Select(part => part.Faces),
            parts.SelectMany(part => part.Faces));

    /// <summary>
    /// Whether more of a surface's area leans than stands plumb, faces that
    /// lie nearly flat left out.
    /// </summary>
    public static bool LeansSurface(
        IEnumerable<IReadOnlyList<Geometry.Vector3>> faces)
    {
        double leaningArea = 0;
        double plumbArea = 0;
        foreach (IReadOnlyList<Geometry.Vector3> face in faces)
        {
            var (nx, ny, nz, area) = IfcCurtainWallDeriver.Normal(face);
            if (area <= 0) continue;

            double tilt = WallLean.LeanDegrees(new Geometry.Vector3(nx, ny, nz));
            // Faces tilted 85° or more lie nearly flat and count toward neither total. Between 4°
            // and 85° a face leans; below 4° it is plumb.
            if (tilt >= 85.0) continue;
            if (tilt >= 4.0) leaningArea += area;
            else plumbArea += area;
        }

        // A tie counts as not leaning.
        return leaningArea > plumbArea;
    }

    /// <summary>
    /// Reads panes for a single lean, refusing when they do not agree.
    /// </summary>
    /// <remarks>
    /// Each pane is read by the normal of its largest face.
    /// </remarks>
    public static CurtainWallLean Measure(
        IEnumerable<IReadOnlyList<IReadOnlyList<Geometry.Vector3>>> panes,
        IEnumerable<IReadOnlyList<Geometry.Vector3>> allFaces)
    {
        List<IReadOnlyList<IReadOnlyList<Geometry.Vector3>>> paneList = panes.ToList();
        var readings = new List<PaneReading>();
        foreach (IReadOnlyList<IReadOnlyList<Geometry.Vector3>> pane in paneList)
        {
            PaneReading? reading = ReadPane(pane);
            if (reading is { } r) readings.Add(r);
        }
        // If nothing leans 4° or more, the wall counts as plumb.
        if (readings.Count == 0 || readings.Max(r => r.Tilt) < 4.0) return None;

        // Too little of the glass leans to call the wall leaning.
        double totalArea = readings.Sum(r => r.Area);
        // At least 30% of the read area must lean 4° or more. For example, 25 of 100 sq ft is not
        // enough.
        if (readings.Where(r => r.Tilt >= 4.0).Sum(r => r.Area)
                    < 0.3 * totalArea)
            return None;

        // Panes tilted under 1° carry no usable direction. Their unit directions are summed, and
        // normalising the sum gives the mean direction.
        var sweeps = readings.Where(r => r.Tilt >= 1.0).ToList();
        double meanX = sweeps.Sum(r => r.DirX);
        double meanY = sweeps.Sum(r => r.DirY);
        double meanLength = Math.Sqrt(meanX * meanX + meanY * meanY);
        // If the directions cancel out, as on opposite faces of a fold, there is no single lean.
        if (meanLength < 1e-9)
            return Refuse(CurvedRefusal);
        meanX /= meanLength;
        meanY /= meanLength;

        // Every pane that leans must lean within a degree of the mean direction.
        double minDot = Math.Cos(Math.PI / 180);
        if (sweeps.Any(r => r.DirX * meanX + r.DirY * meanY < minDot))
            return Refuse(CurvedRefusal);

        // This average includes every reading, even panes under 1°. A plumb pane among leaning
        // ones therefore triggers AnglesRefusal.
        double meanTilt = readings.Average(r => r.Tilt);
        if (readings.Any(r => Math.Abs(r.Tilt - meanTilt) > 1.0))
            return Refuse(AnglesRefusal);

        if (meanTilt >= 85.0)
            return Refuse(FlatRefusal);

        // The lowest height is taken over all faces, not only glass or panels. When there are no
        // faces it is 0.
        double floorZ = allFaces
            .SelectMany(face => face)
            .Select(vertex => vertex.Z)
            .DefaultIfEmpty(0)
            .Min();

        // The normal of the mean lean plane: its horizontal part points along the lean direction,
        // scaled by cos of the tilt, and its z part is −sin. At a 10° tilt it is (0.985·dir,
        // −0.174).
        double dz = meanTilt * Math.PI / 180;
        double c = Math.Cos(dz), s = Math.Sin(dz);
        var normal = new Geometry.Vector3(meanX * c, meanY * c, -s);

        // The lean's plane stands at the median of the panes' offsets along
        // its normal, not their extremes.
        var offsets = readings
            .Select(reading =>
                normal.X * reading.Anchor.X
                + normal.Y * reading.Anchor.Y
                + normal.Z * reading.Anchor.Z)
            .OrderBy(offset => offset)
            .ToList();
        // For an even count this takes the upper of the two middle offsets. With four panes it
        // takes offsets[2].
        double leanOffset = offsets[offsets.Count / 2];
        var axis = new Geometry.Vector3(
            normal.X * leanOffset,
            normal.Y * leanOffset,
            normal.Z * leanOffset);
        // runFromZ is the distance along the lean plane from the axis point down or up to floorZ.
        // The pivot therefore sits on the lean plane at the lowest vertex height.
        double runFromZ = (floorZ - axis.Z) / c;
        var pivot = new Geometry.Vector3(
            axis.X + meanX * s * runFromZ,
            axis.Y + meanY * s * runFromZ,
            floorZ);

        CurtainWallLean lean = new(
            CurtainWallLeanKind.Lean,
            null,
            new WallSlant(meanTilt, new Geometry.Vector3(meanX, meanY, 0)),
            pivot,
            CutsAreHorizontal(paneList, new Geometry.Vector3(meanX, meanY, 0), c, s));
        return lean;
    }

    /// <summary>
    /// Whether more of the panes' other faces lie nearly horizontal than
    /// across the lean; faces square to the glass's normal are left out.
    /// </summary>
    private static bool CutsAreHorizontal(
        List<IReadOnlyList<IReadOnlyList<Geometry.Vector3>>> panes,
        Geometry.Vector3 lean,
        double cos,
        double sin)
    {
        // across and upTheWall are the two directions square to the lean's axis of turn. upTheWall
        // matches the glass normal built in Measure.
        var across = (X: lean.X * sin, Y: lean.Y * sin, Z: cos);
        var upTheWall = (X: lean.X * cos, Y: lean.Y * cos, Z: -sin);

        // halfTurn equals the tilt in radians, because cos is clamped first to keep Acos defined.
        // At a 10° tilt, distinct = min(5°, 40°) = 5°.
        double halfTurn = Math.Acos(Math.Min(1, cos));
        double distinct = Math.Min(halfTurn / 2, (Math.PI / 2 - halfTurn) / 2);
        double horizontal = 0;
        double meridional = 0;
        foreach (var face in panes.SelectMany(pane => pane))
        {
            var (nx, ny, nz, area) = IfcCurtainWallDeriver.Normal(face);
            double n = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (n < 1e-9) continue;

            double toHorizontal = Math.Acos(Math.Min(
                1, Math.Abs(nx * upTheWall.X + ny * upTheWall.Y + nz * upTheWall.Z) / n));
            // Faces whose normal lies within distinct of the glass's own normal are the glass
            // faces themselves, and they are left out of the vote.
            if (toHorizontal < distinct) continue;

            double meridian = Math.Acos(Math.Min(1, Math.Abs(nz) / n));
            double transverse = Math.Acos(Math.Min(
                1, Math.Abs(nx * across.X + ny * across.Y + nz * across.Z) / n));
            // A face counts as horizontal first. Only faces that are not horizontal can count as
            // meridional.
            if (meridian < halfTurn / 2) horizontal += area;
            else if (transverse < halfTurn / 2) meridional += area;
        }

        return horizontal > meridional;
    }

    /// <summary>
    /// Carries a vertex through the turn about the pivot.
    /// </summary>
    public Geometry.Vector3 Turn(Geometry.Vector3 point)
    {
        // None and Refused leave _cos and _sin at zero, so they must never reach the arithmetic
        // below.
        if (Kind != CurtainWallLeanKind.Lean) return point;

        double u = point.X - _pivot.X;
        double v = point.Y - _pivot.Y;
        double w = point.Z - _pivot.Z;
        double e = u * _leanX + v * _leanY;

        // e is the horizontal distance along the lean from the pivot, and w is the height above
        // it. eet turns the pair by the slant angle about a horizontal axis through the pivot,
        // square to the lean. At 10°, a point 10 ft straight above the pivot moves −1.74 ft along
        // the lean.
        double eet = e * _cos - w * _sin;

        // When sheared, height is stretched by 1/cos rather than rotated, so horizontal cuts stay
        // level. At 10°, a height of 10 becomes 10.15 ft instead of the rotated 9.85 ft.
        double upTheWall = _sheared
            ? w / _cos
            : e * _sin + w * _cos;

        // Only the part of the offset along the lean is replaced. The part across the lean (u −
        // e·leanX, v − e·leanY) is kept as it was.
        return new Geometry.Vector3(
            _pivot.X + u - e * _leanX + eet * _leanX,
            _pivot.Y + v - e * _leanY + eet * _leanY,
            _pivot.Z + upTheWall);
    }

    public IReadOnlyList<IReadOnlyList<Geometry.Vector3>> Turn(
        IReadOnlyList<IReadOnlyList<Geometry.Vector3>> faces)
    {
        if (Kind != CurtainWallLeanKind.Lean) return faces;

        IReadOnlyList<IReadOnlyList<Geometry.Vector3>> turned = faces
            .Select(face => (IReadOnlyList<Geometry.Vector3>)face
                .Select(vertex => Turn(vertex))
                .ToList())
            .ToList();
        return turned;
    }

    public IReadOnlyList<CurtainWallPart> Turn(
        IReadOnlyList<CurtainWallPart> parts)
    {
        if (Kind != CurtainWallLeanKind.Lean) return parts;

        IReadOnlyList<CurtainWallPart> turned =
        [
            .. parts.Select(part => part with { Faces = Turn(part.Faces) }),
        ];
        return turned;
    }

    public IReadOnlyList<CurtainWallMesh> Turn(
        IReadOnlyList<CurtainWallMesh> meshes)
    {
        if (Kind != CurtainWallLeanKind.Lean) return meshes;

        IReadOnlyList<CurtainWallMesh> turned =
        [
            .. meshes.Select(mesh => mesh with { Faces = Turn(mesh.Faces) }),
        ];
        return turned;
    }

    /// <summary>
    /// Records the lean's slant on every segment.
    /// </summary>
    public CurtainWallGeometry WithSlant(CurtainWallGeometry geometry)
    {
        if (Slant is null) return geometry;

        return geometry with
        {
            CurtainWallSegments =
            [
                .. geometry.CurtainWallSegments
                    .Select(segment => segment with { Slant = Slant }),
            ],
        };
    }

    private static CurtainWallLean Refuse(string reason) =>
        new(CurtainWallLeanKind.Refused, reason, null, Geometry.Vector3.Zero);

    private readonly record struct PaneReading(
        double Tilt,
        double DirX,
        double DirY,
        Geometry.Vector3 Anchor,
        double Area);

    /// <summary>How far a pane's normal leans off vertical, and which way –
    /// its direction projected onto the ground. The face with the largest
    /// measure wins; a pane with no face of positive measure reports none.
    /// </summary>
    private static PaneReading? ReadPane(
        IReadOnlyList<IReadOnlyList<Geometry.Vector3>> pane)
    {
        IReadOnlyList<Geometry.Vector3>? widest = null;
        double widestMeasure = 0;
        var widestNormal = (X: 0.0, Y: 0.0, Z: 0.0);
        foreach (var face in pane)
        {
            if (face.Count < 3) continue;
            var (nx, ny, nz, measure) = IfcCurtainWallDeriver.Normal(face);
            // Written as a negation so that a NaN measure is skipped as well.
            if (!(measure > widestMeasure)) continue;
            widest = face;
            widestMeasure = measure;
            widestNormal = (nx, ny, nz);
        }
        if (widest is null) return null;

        double tilt = WallLean.LeanDegrees(new Geometry.Vector3(
            widestNormal.X,
            widestNormal.Y,
            widestNormal.Z));
        double planar = Math.Sqrt(
            widestNormal.X * widestNormal.X
            + widestNormal.Y * widestNormal.Y);
        // A horizontal face has no ground direction, so it reports zero for both components.
        if (planar < 1e-12)
            return new PaneReading(tilt, 0, 0, widest[0], widestMeasure);

        // The normal is brought out toward −z so its direction reads the same
        // from either side of the glass.
        double sign = widestNormal.Z < 0 ? 1 : -1;
        var direction = new Geometry.Vector3(
            sign * widestNormal.X / planar,
            sign * widestNormal.Y / planar,
            0);

        return new PaneReading(tilt, direction.X, direction.Y, widest[0], widestMeasure);
    }

    /// <summary>
    /// Groups faces that share a corner into connected pieces.
    /// </summary>
    private static List<IReadOnlyList<IReadOnlyList<Geometry.Vector3>>> ConnectedPieces(
        IReadOnlyList<IReadOnlyList<Geometry.Vector3>> faces)
    {
        var parent = Enumerable.Range(0, faces.Count).ToArray();

        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each step points a node at its grandparent, which keeps chains
                // short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }

            return i;
        }

        var owned = new Dictionary<(long, long, long), int>();
        for (int f = 0; f < faces.Count; f++)
        {
            foreach (Geometry.Vector3 v in faces[f])
            {
                // Coordinates are rounded to thousandths of a foot, so 1.0004 and 0.9996 both key
                // to 1000.
                var key = (
                    (long)Math.Round(v.X / PieceVertexKeyFt),
                    (long)Math.Round(v.Y / PieceVertexKeyFt),
                    (long)Math.Round(v.Z / PieceVertexKeyFt));

                // The first face seen with a key owns it. Every later face sharing that corner is
                // merged into the owner's piece.
                if (owned.TryGetValue(key, out int other))
                    parent[Find(f)] = Find(other);
                else
                    owned[key] = f;
            }
        }

        var pieces = new Dictionary<int, List<IReadOnlyList<Geometry.Vector3>>>();
        for (int f = 0; f < faces.Count; f++)
        {
            int root = Find(f);
            if (!pieces.TryGetValue(root, out var piece))
            {
                piece = [];
                pieces[root] = piece;
            }

            piece.Add(faces[f]);
        }

        return [.. pieces.Values];
    }
}
