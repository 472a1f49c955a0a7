using System.Diagnostics.CodeAnalysis;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>Reads a curtain wall from glass panes set in a frame, or from the cells of one divided surface.</summary>
public static class PaneCurtainWallDeriver
{
    private const double FeetPerMetre = 3.280839895013123;
    /// <summary>
    /// The model is in feet, so each metric tolerance is written in feet.
    /// </summary>
    private const double VertexKeyFt = 0.00032808398950131233;   // a tenth of a millimetre
    private const double BandToleranceFt = 0.03280839895013123;  // a centimetre
    private const double MinBarGapFt = 0.003280839895013123;     // a millimetre
    private const double SlabAreaTolerance = 0.02;
    private const double SurfaceTilingTolerance = 0.01;

    public static bool IsPaneAndFrame(IReadOnlyList<CurtainWallMesh> meshes)
        => (meshes.Any(mesh => !IsGlass(mesh) && mesh.Faces.Count > 0)
            && meshes.Where(IsGlass).SelectMany(mesh => ConnectedPieces(mesh.Faces)).Take(2).Count() == 2)
        || TryReadDividedSurface(meshes, out _, out _)
        || (TryReadPieces(meshes, out var reading, out _)
            && reading.FrameFaces.Count > 0
            && reading.Panes.Count >= 2
            && FrameHoldsPanes(reading));

    /// <summary>The panes lie inside one frame of one material, no deeper than a bar.</summary>
    private static bool FrameHoldsPanes(Reading reading)
    {
        var frame = BoundsOf(reading.FrameFaces, reading.Axes);

        // A single frame material.
        return reading.FrameMaterials.Select(material => material.Name).Distinct().Count() == 1
            // Thinner than a glazing bar (30 cm): a face drawn deep is not a frame around glass.
            && frame.Dv <= 0.9842519685039368
            // Inside it: every pane lies within the frame's extent.
            && reading.Panes.All(pane => LiesWithin(BoundsOf(pane.Faces, reading.Axes), frame));
    }

    /// <remarks><see cref="BandToleranceFt"/>: a pane up to a centimetre past its frame still lies within it.</remarks>
    private static bool LiesWithin(Extent inner, Extent outer)
        => inner.U0 >= outer.U0 - BandToleranceFt && inner.U1 <= outer.U1 + BandToleranceFt
        && inner.Z0 >= outer.Z0 - BandToleranceFt && inner.Z1 <= outer.Z1 + BandToleranceFt;

    /// <remarks>The divided surface is read first; the panes in a frame only when it does not apply.</remarks>
    public static bool TryDerive(
        IReadOnlyList<CurtainWallMesh> meshes,
        [NotNullWhen(true)] out CurtainWallDerivation? derivation,
        out string refusal)
    {
        derivation = null;
        refusal = string.Empty;

        if (TryReadDividedSurface(meshes, out var axes, out var cells))
        {
            // The divided surface has no frame, so its extent is the union of its cells and no
            // frame material is given.
            if (!TryBuildWall(cells, UnionOf(cells.Select(cell => cell.Extent)), null, axes, "the cells of one surface", out var read, out refusal))
                return false;

            derivation = read with { Summary = $"read from {cells.Count} cell(s) of one surface: {read.Summary}" };
            return true;
        }

        if (!TryReadPieces(meshes, out var reading, out refusal)) return false;

        var panes = reading.Panes;
        if (panes.Count < 2) { refusal = "its glass is not in several panes"; return false; }
        if (reading.FrameFaces.Count == 0) { refusal = "it has no frame"; return false; }
        if (reading.FrameMaterials.Select(material => material.Name).Distinct().Count() > 1)
        {
            refusal = "its frame is not all of one material";
            return false;
        }

        var palette = reading.Axes;
        var slabs = new List<(Extent Extent, Material Material)>();
        foreach (var pane in panes)
        {
            if (!TryReadSlab(pane, palette, out var slab)) { refusal = "a glass pane is not a flat rectangle across the wall"; return false; }
            slabs.Add((slab, pane.Material));
        }

        var extent = BoundsOf(reading.FrameFaces, palette);
        // The same 30 cm bar depth as in FrameHoldsPanes.
        if (extent.Dv > 0.9842519685039368)
        {
            refusal = "its frame is deeper than a bar";
            return false;
        }

        if (!TryBuildWall(slabs, extent, reading.FrameMaterials[0], palette, "glass panes in a frame", out var built, out refusal)) return false;

        // The summary counts the opaque panels apart from the glass.
        var accounted = panes.Count - reading.OpaquePanels;
        // Panes include the opaque panels, so their count is taken off to give the glass alone.
        var breakdown = reading.OpaquePanels == 0 ? $"{accounted} glass pane(s)"
            : accounted == 0 ? $"{reading.OpaquePanels} opaque panel(s)"
            : $"{accounted} glass pane(s) and {reading.OpaquePanels} opaque panel(s)";
        derivation = built with { Summary = $"read from {breakdown} and a frame: {built.Summary}" };
        return true;
    }

    /// <summary>The panels and bars of one wall, from its cells and the extent of its frame.</summary>
    private static bool TryBuildWall(
        List<(Extent Extent, Material Material)> slabs,
        Extent extent,
        Material? frameMaterial,
        IfcCurtainWallDeriver.Axes axes,
        string readAs,
        [NotNullWhen(true)] out CurtainWallDerivation? read,
        out string refusal)
    {
        read = null;
        refusal = string.Empty;

        // Inside the extent it names: a pane hanging over the frame's edge gives the derivation an extent wider than
        // the wall, so its bars end where its glass does rather than at the frame.
        if (slabs.Any(s => !LiesWithin(s.Extent, extent)))
        {
            refusal = "a glass pane lies outside its frame";
            return false;
        }

        // The first check to fail sets the refusal. Columns and rows are checked before any gaps
        // are sought.
        if (!TryGroupIntoBands(slabs.Select(s => (s.Extent.U0, s.Extent.U1)), "column",
                out var columns, out refusal)
            || !TryGroupIntoBands(slabs.Select(s => (s.Extent.Z0, s.Extent.Z1)), "row",
                out var rows, out refusal)
            || !TryFindGaps(extent.U0, extent.U1, columns, out var verticalBars, out refusal)
            || !TryFindGaps(extent.Z0, extent.Z1, rows, out var horizontalBars, out refusal))
        {
            return false;
        }

        // Part numbers run from 1 in the order added: panels first, then vertical bars, then
        // horizontal bars.
        var parts = new List<CurtainWallPart>(slabs.Count + verticalBars.Count + horizontalBars.Count);
        foreach (var (cell, material) in slabs)
            parts.Add(new CurtainWallPart(parts.Count + 1, CurtainWallPartKind.Panel, BoxFaces(cell, axes), material));
        foreach (var (low, high) in verticalBars)
        {
            // A vertical bar fills its gap along the wall and spans the frame's full depth and
            // height. A horizontal bar spans the full width.
            var bar = new Extent(low, high, extent.V0, extent.V1, extent.Z0, extent.Z1);
            parts.Add(new CurtainWallPart(parts.Count + 1, CurtainWallPartKind.Bar, BoxFaces(bar, axes), frameMaterial!));
        }
        foreach (var (low, high) in horizontalBars)
        {
            var bar = new Extent(extent.U0, extent.U1, extent.V0, extent.V1, low, high);
            parts.Add(new CurtainWallPart(parts.Count + 1, CurtainWallPartKind.Bar, BoxFaces(bar, axes), frameMaterial!));
        }

        if (!IfcCurtainWallDeriver.TryDerive(parts, out read, out var why))
        {
            refusal = $"read as {readAs}, {why}";
            return false;
        }
        return true;
    }

    private static bool TryReadPieces(
        IReadOnlyList<CurtainWallMesh> meshes,
        [NotNullWhen(true)] out Reading? reading,
        out string refusal)
    {
        reading = null;
        refusal = string.Empty;

        var panes = meshes.Where(IsGlass).SelectMany(mesh => ConnectedPieces(mesh.Faces)
            .Select(faces => new Pane(faces, mesh.Material))).ToList();
        var bodies = meshes.Where(mesh => !IsGlass(mesh) && mesh.Faces.Count > 0)
            .SelectMany(mesh => ConnectedPieces(mesh.Faces)
                .Select(faces => new Pane(faces, mesh.Material))).ToList();

        // Without glass, the body with the largest face sets the axes.
        var piecesSource = panes.Count > 0 ? panes : LargestFaced(bodies);
        if (piecesSource.Count == 0)
        {
            refusal = "its glass is not in several panes";
            return false;
        }

        if (!IfcCurtainWallDeriver.TryReadAxes(
                [.. piecesSource.Select((pane, index) => new CurtainWallPart(index + 1, CurtainWallPartKind.Panel, pane.Faces, pane.Material))],
                out var palette, out refusal))
        {
            return false;
        }

        var pieces = bodies
            .Select(piece => (Piece: piece, Slab: TryReadSlab(piece, palette, out var slab) ? (Extent?)slab : null)).ToList();

        // A body that is no slab, or is shaped like a bar, belongs with the frame.
        var frameMaterials = pieces.Where(p => p.Slab is not { } slab || IsBarShaped(slab)).Select(p => p.Piece.Material.Name).ToHashSet();
        var panels = pieces.Where(p => p.Slab is { } slab && !IsBarShaped(slab) && !frameMaterials.Contains(p.Piece.Material.Name)).ToList();
        // When every body reads as a panel nothing would be left as frame, so all bodies go to the
        // frame instead.
        if (panels.Count == pieces.Count)
        {
            // Every body a panel leaves no frame: then the bodies are the frame.
            panels.Clear();
        }

        reading = new Reading(
            [.. panes, .. panels.Select(p => p.Piece)],
            pieces.Except(panels).Select(p => p.Piece).SelectMany(piece => piece.Faces).ToList(),
            pieces.Except(panels).Select(p => p.Piece.Material).ToList(),
            palette,
            OpaquePanels: panels.Count);
        return true;
    }

    /// <summary>The piece whose largest near-vertical face is the largest, alone; none when there are no pieces.</summary>
    private static List<Pane> LargestFaced(List<Pane> pieces)
    {
        double AreaOf(Pane piece) => piece.Faces
            .Select(face => IfcCurtainWallDeriver.Normal(face))
            .Where(n => Math.Abs(n.Nz) < 0.2 * Math.Sqrt(n.Nx * n.Nx + n.Ny * n.Ny + n.Nz * n.Nz))
            .Select(n => n.Area)
            .DefaultIfEmpty(0).Max();
        // An empty list is returned as is, so the caller refuses with "not in several panes".
        return pieces.Count == 0 ? pieces
            : [pieces.OrderByDescending(AreaOf).First()];
    }

    /// <summary>One face per cell, every face a quad, the whole on one flat surface.</summary>
    private static bool TryReadDividedSurface(
        IReadOnlyList<CurtainWallMesh> meshes,
        out IfcCurtainWallDeriver.Axes axes,
        out List<(Extent Extent, Material Material)> cells)
    {
        axes = default;
        cells = [];
        var faces = meshes.SelectMany(mesh => mesh.Faces.Select(face => (Face: face, mesh.Material))).ToList();
        // A divided surface needs at least two faces, and every face must be a quad. Anything else
        // falls through to the pane-and-frame reading.
        if (faces.Count < 2 || faces.Any(f => f.Face.Count != 4)) return false;
        var slabs = faces.Select(f => new Pane([f.Face], f.Material)).ToList();
        if (!IfcCurtainWallDeriver.TryReadAxes(
                [.. slabs.Select((pane, index) => new CurtainWallPart(index + 1, CurtainWallPartKind.Panel, pane.Faces, pane.Material))],
                out axes, out _)) return false;
        foreach (var slab in slabs)
        {
            if (!TryReadSlab(slab, axes, out var extent)) return false;
            cells.Add((extent, slab.Material));
        }

        // Flat, joined into one piece, and tiled: the cells' areas add up to the area of their union.
        var whole = UnionOf(cells.Select(cell => cell.Extent));
        // The cells tile their union when their areas sum to its area within 1 %. Two 1 × 1 cells
        // side by side sum to 2, matching a 2 × 1 union, whereas overlapping or gapped cells miss
        // it. The union must also be no deeper than a centimetre.
        return whole.Dv <= BandToleranceFt
            && ConnectedPieces(faces.Select(f => f.Face).ToList()).Count == 1
            && Math.Abs(cells.Sum(cell => cell.Extent.Du * cell.Extent.Dz) - whole.Du * whole.Dz)
                <= SurfaceTilingTolerance * whole.Du * whole.Dz;
    }

    private static Extent UnionOf(IEnumerable<Extent> extents)
    {
        // Min and Max throw on an empty sequence, so this is only called with at least one extent.
        var all = extents.ToList();
        return new Extent(all.Min(e => e.U0), all.Max(e => e.U1), all.Min(e => e.V0), all.Max(e => e.V1), all.Min(e => e.Z0), all.Max(e => e.Z1));
    }

    /// <summary>A material that is not fully opaque is glass.</summary>
    public static bool IsGlass(Material material) => material.Color.A < 255;

    private static bool IsGlass(CurtainWallMesh mesh) => IsGlass(mesh.Material) && mesh.Faces.Count > 0;

    /// <summary>Faces grouped into pieces, joined where they share a vertex to a tenth of a millimetre.</summary>
    private static List<IReadOnlyList<IReadOnlyList<Tekla.Common.Geometry.Vector3>>> ConnectedPieces(
        IReadOnlyList<IReadOnlyList<Tekla.Common.Geometry.Vector3>> faces)
    {
        var parent = Enumerable.Range(0, faces.Count).ToArray();
        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving makes each lookup point half its path closer to the root, which
                // keeps later finds short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        var owners = new Dictionary<(long, long, long), int>();
        for (var f = 0; f < faces.Count; f++)
        {
            foreach (var vertex in faces[f])
            {
                // The vertex is snapped to a grid a tenth of a millimetre wide. One foot is 3048
                // steps, so 1.00001 ft and 1.0 ft both land on key 3048.
                var key = ((long)Math.Round(vertex.X / VertexKeyFt), (long)Math.Round(vertex.Y / VertexKeyFt), (long)Math.Round(vertex.Z / VertexKeyFt));
                // Faces are joined through the first face that claimed a vertex key. Any face
                // sharing a vertex with it joins the same piece, however many faces meet there.
                if (owners.TryGetValue(key, out var other)) parent[Find(f)] = Find(other);
                else owners[key] = f;
            }
        }

        return [.. Enumerable.Range(0, faces.Count).GroupBy(Find).Select(group => (IReadOnlyList<IReadOnlyList<Tekla.Common.Geometry.Vector3>>)group.Select(i => faces[i]).ToList())];
    }

    /// <summary>A pane is a slab when its faces squared to the wall cover its outline twice, or once when it
    /// is a single flat face; a face askew to the wall refuses it.</summary>
    private static bool TryReadSlab(Pane pane, IfcCurtainWallDeriver.Axes axes, out Extent slab)
    {
        slab = default;
        var area = 0d;
        foreach (var face in pane.Faces)
        {
            var n = IfcCurtainWallDeriver.Normal(face);
            var area2 = Math.Sqrt(n.Nx * n.Nx + n.Ny * n.Ny + n.Nz * n.Nz);
            // A face with no area is skipped before the division below, which would otherwise
            // divide by a zero length.
            if (n.Area <= 0) continue;
            // The horizontal part of the face normal is measured against the wall normal and
            // divided by the normal's full length, giving the cosine of the angle between them.
            // Faces facing the wall add their area. Faces square to the wall, the edges, pass.
            // Anything between refuses the pane.
            var cos = Math.Abs((n.Nx * axes.Nx + n.Ny * axes.Ny) / area2);
            if (cos >= IfcCurtainWallDeriver.AlignedCosine) area += n.Area;
            else if (cos > IfcCurtainWallDeriver.SquareSine) return false;  // a face askew to the wall
        }

        var extent = BoundsOf(pane.Faces, axes);
        var outline = extent.Du * extent.Dz;
        // No deeper than 10 cm, no narrower or lower than 10 cm.
        if (extent.Dv > 0.32808398950131235 || extent.Du < 0.32808398950131235 || extent.Dz < 0.32808398950131235
            || (!CoversOutline(area, outline, 2)
                // A pane no thicker than a millimetre may be a single face, covering its outline once.
                && !(extent.Dv <= MinBarGapFt && CoversOutline(area, outline, 1))))
            return false;

        slab = extent;
        return true;
    }

    private static bool CoversOutline(double faceArea, double outlineArea, int times)
        => Math.Abs(faceArea - times * outlineArea) <= SlabAreaTolerance * times * outlineArea;

    /// <summary>The extent of the faces along the wall (U), across it (V) and upwards (Z).</summary>
    private static Extent BoundsOf(IEnumerable<IReadOnlyList<Tekla.Common.Geometry.Vector3>> faces, IfcCurtainWallDeriver.Axes axes)
    {
        // With no vertices, every bound keeps its start value and the extent comes out inverted.
        double u0 = double.MaxValue, u1 = double.MinValue;
        double v0 = double.MaxValue, v1 = double.MinValue;
        double z0 = double.MaxValue, z1 = double.MinValue;
        foreach (var vertex in faces.SelectMany(face => face))
        {
            var u = vertex.X * axes.Ux + vertex.Y * axes.Uy;
            var v = vertex.X * axes.Nx + vertex.Y * axes.Ny;
            u0 = Math.Min(u0, u);
            u1 = Math.Max(u1, u);
            v0 = Math.Min(v0, v);
            v1 = Math.Max(v1, v);
            z0 = Math.Min(z0, vertex.Z);
            z1 = Math.Max(z1, vertex.Z);
        }
        return new Extent(u0, u1, v0, v1, z0, z1);
    }

    /// <summary>Spans that start together must end together; spans that do not start together must not overlap.</summary>
    private static bool TryGroupIntoBands(
        IEnumerable<(double Low, double High)> spans,
        string kind,
        out List<(double Low, double High)> bands,
        out string refusal)
    {
        bands = [];
        refusal = string.Empty;
        foreach (var span in spans.OrderBy(s => s.Low).ThenBy(s => s.High))
        {
            // Spans are sorted by start and then by end, so every span that starts with the last
            // band is compared against that band's end. Within a centimetre counts as the same
            // column or row.
            if (bands.Count > 0 && Math.Abs(span.Low - bands[^1].Low) <= BandToleranceFt)
            {
                if (Math.Abs(span.High - bands[^1].High) > BandToleranceFt)
                {
                    refusal = $"the glass panes of one {kind} do not all start and end at the same place";
                    return false;
                }
                continue;
            }

            // A span that starts before the previous band ends, by more than the tolerance,
            // overlaps it. A span that starts after it ends leaves a gap for a bar.
            if (bands.Count > 0 && span.Low < bands[^1].High - BandToleranceFt)
            {
                refusal = "the glass panes overlap";
                return false;
            }

            bands.Add(span);
        }
        return true;
    }

    /// <summary>The gaps between the bands and the frame's edges, each a bar; a gap wider than a bar refuses the wall.</summary>
    private static bool TryFindGaps(
        double low,
        double high,
        List<(double Low, double High)> bands,
        out List<(double Low, double High)> gaps,
        out string refusal)
    {
        gaps = [];
        refusal = string.Empty;
        var edges = new List<double> { low };
        foreach (var (start, end) in bands)
        {
            edges.Add(start);
            edges.Add(end);
        }
        edges.Add(high);

        // The edges run low, start, end, start, end, …, high, so each pair (i, i + 1) is one gap:
        // frame edge to first band, band end to next band start, last band end to frame edge. For
        // example, a frame from 0 to 3 ft with bands 0.1–1.4 and 1.5–2.9 gives three gaps of 0.1
        // ft each.
        for (var i = 0; i < edges.Count; i += 2)
        {
            var gap = edges[i + 1] - edges[i];
            // A gap wider than a bar (30 cm) cannot be filled by one bar, so the wall is refused
            // rather than read with a hole. The message converts feet to whole millimetres, and
            // names the frame edge when the gap is the first or last one.
            if (gap > 0.9842519685039368)
            {
                var atEdge = i == 0 || i == edges.Count - 2;
                refusal = $"a gap of {gap / FeetPerMetre * 1000d:F0} mm between {(atEdge ? "the panes and the edge of the frame" : "panes")} is wider than a bar";
                return false;
            }
            // A gap of a millimetre or less, such as a pane flush with the frame edge, yields no
            // bar but is not refused.
            if (gap > MinBarGapFt)
                gaps.Add((edges[i], edges[i + 1]));
        }
        return true;
    }

    /// <summary>The six faces of a box laid out on the wall's axes.</summary>
    private static List<IReadOnlyList<Tekla.Common.Geometry.Vector3>> BoxFaces(Extent box, IfcCurtainWallDeriver.Axes axes)
    {
        // Each corner index packs U in bit 0, V in bit 1 and Z in bit 2, so corner 0 is (U0, V0,
        // Z0) and corner 7 is (U1, V1, Z1). Each quad lists the four corners of one side.
        int[][] quads = [[0, 1, 3, 2], [4, 6, 7, 5], [0, 4, 5, 1], [2, 3, 7, 6], [0, 2, 6, 4], [1, 5, 7, 3]];
        return quads.Select(quad => (IReadOnlyList<Tekla.Common.Geometry.Vector3>)quad.Select(index =>
        {
            var u = (index & 1) == 0 ? box.U0 : box.U1;
            var v = (index & 2) == 0 ? box.V0 : box.V1;
            var z = (index & 4) == 0 ? box.Z0 : box.Z1;
            // This maps U and V back to plan coordinates along the wall axis and its normal, the
            // reverse of the projection in BoundsOf. Z is kept as it is.
            return new Tekla.Common.Geometry.Vector3(u * axes.Ux + v * axes.Nx, u * axes.Uy + v * axes.Ny, z);
        }).ToList()).ToList();
    }

    private static bool IsBarShaped(Extent slab) => IfcCurtainWallDeriver.IsBarShaped(slab.Du, slab.Dv, slab.Dz);

    private sealed record Pane(IReadOnlyList<IReadOnlyList<Tekla.Common.Geometry.Vector3>> Faces, Material Material);

    private readonly record struct Extent(double U0, double U1, double V0, double V1, double Z0, double Z1)
    {
        public double Du => U1 - U0;

        public double Dv => V1 - V0;

        public double Dz => Z1 - Z0;
    }

    private sealed record Reading(
        IReadOnlyList<Pane> Panes,
        IReadOnlyList<IReadOnlyList<Tekla.Common.Geometry.Vector3>> FrameFaces,
        IReadOnlyList<Material> FrameMaterials,
        IfcCurtainWallDeriver.Axes Axes,
        int OpaquePanels);
}
