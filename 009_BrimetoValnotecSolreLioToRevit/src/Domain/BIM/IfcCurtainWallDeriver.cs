using System.Diagnostics.CodeAnalysis;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using Point = PlanePolygons.Point;

/// <summary>
/// Reads a grid of curtain wall panels back into an editable curtain wall: the panels and the bars between them.
/// </summary>
public static class IfcCurtainWallDeriver
{
    internal const double FeetPerMetre = 3.280839895013123;

    /// <summary>No bar section is wider or deeper than 0.3 m; nothing larger reads as a bar.</summary>
    internal const double MaxBarSectionFt = 0.9842519685039368;

    /// <summary>A panel is at most 0.1 m thick and at least 0.1 m wide and tall.</summary>
    internal const double MaxPanelThicknessFt = 0.32808398950131235;
    internal const double MinPanelSizeFt = MaxPanelThicknessFt;

    /// <summary>A bar is at least three times as long as its widest section: 81 x 300 and 100 x 300 read as a bar, 100 x 150 does not.</summary>
    private const double MinBarAspect = 3;

    /// <summary>Bar centres or panel edges within this distance (0.15 m) make one grid line.</summary>
    private const double LineMergeFt = 0.4921259842519684;
    private const double ProfileToleranceFt = 0.016404199475065617;

    /// <summary>How far a panel's centre may sit from the plane the panels share.</summary>
    private const double PanelPlaneToleranceFt = 0.16404199475065617;

    /// <summary>How far a bar's centre may sit from that plane.</summary>
    private const double BarPlaneToleranceFt = LineMergeFt;
    private const double FitToleranceFt = 0.09842519685039369;
    private const double MinFill = 0.6;

    /// <summary>The parts must cover their convex outline to within these fractions.</summary>
    private const double MinOutlineCover = 0.85;
    private const double MaxOutlineCover = 1.15;

    private const double MinBayAreaFt2 = 0.538195520835486;
    private const double OutlineSimplifyFt = 0.03280839895013123;

    /// <summary>How far a bar or piece may reach past the ends of the outline edge it lies along.</summary>
    private const double OutlineEndToleranceFt = 0.06561679790026247;

    internal const double PointMatchFt = 0.003280839895013123;

    public const string NotParallelRefusal = "the glass panels are not parallel";

    public static bool TryDerive(
        IReadOnlyList<CurtainWallPart> parts,
        [NotNullWhen(true)] out CurtainWallDerivation? derivation,
        out string refusal,
        Material? wallGlass = null)
    {
        derivation = null;
        refusal = string.Empty;

        List<CurtainWallPart> panels = parts.Where(p => p.Kind == CurtainWallPartKind.Panel).ToList();
        List<CurtainWallPart> bars = parts.Where(p => p.Kind == CurtainWallPartKind.Bar).ToList();
        List<CurtainWallPart> pieces = parts.Where(p => p.Kind == CurtainWallPartKind.Opening).ToList();

        if (panels.Count == 0)
        {
            refusal = "it has no glass panels";
            return false;
        }

        if (!TryReadAxes(panels, out Axes axes, out refusal)) return false;

        List<(CurtainWallPart Part, Shape Shape)> panelShapes = [];
        foreach (CurtainWallPart part in panels)
        {
            // A panel must be at most 0.1 m thick and at least 0.1 m on both faces; one that fails
            // is counted as not flat below, with no separate message.
            if (TryShape(part, axes, out Shape? shape) && shape.Dv <= MaxPanelThicknessFt && shape.Du >= MinPanelSizeFt && shape.Dz >= MinPanelSizeFt)
                panelShapes.Add((part, shape));
        }
        if (panelShapes.Count < panels.Count)
        {
            refusal = $"{panels.Count - panelShapes.Count} of {panels.Count} glass panel(s) are not flat convex shapes in the wall's frame";
            return false;
        }

        List<Shape> verticalBars = [], horizontalBars = [], rectangularObstacles = [], obstacles = [];
        List<(CurtainWallPart Part, Shape Shape)> bayBars = [];
        foreach (CurtainWallPart part in bars)
        {
            // A bar deeper than 0.3 m, or not a clean prism, is left out of bayBars so the count
            // check below refuses the wall.
            if (!TryShape(part, axes, out Shape? shape) || shape.Dv > MaxBarSectionFt) continue;
            // A bar is vertical only when its outline's long sides run up and its sizes read as a
            // bar; otherwise it falls through to horizontal, then to a rectangular or shaped
            // obstacle.
            if (shape.RunsUp && IsVertical(shape)) verticalBars.Add(shape);
            else if (shape.RunsAlong && IsHorizontal(shape)) horizontalBars.Add(shape);
            else if (shape.IsRectangle) rectangularObstacles.Add(shape);
            else obstacles.Add(shape);
            // Every readable bar is kept for the plane, profile and outline checks, whichever list
            // it also joined.
            bayBars.Add((part, shape));
        }

        if (bayBars.Count < bars.Count)
        {
            refusal = $"{bars.Count - bayBars.Count} of {bars.Count} bar(s) are not straight bars in the wall's frame";
            return false;
        }

        // Non-rectangular panels or shaped bars mean the wall has a clipped outline; only then may
        // rectangular pieces that are neither mullions nor rails remain, as edge framing.
        bool hasOpaquePanels = panelShapes.Any(p => !p.Shape.IsRectangle) || obstacles.Count > 0;
        if (!hasOpaquePanels && rectangularObstacles.Count > 0)
        {
            refusal = $"{rectangularObstacles.Count} of {bars.Count} bar(s) are not straight vertical or horizontal bars";
            return false;
        }

        // The median is used so one stray panel cannot drag the plane; for an even count it takes
        // the upper middle value.
        double plane = Median(panelShapes.Select(p => p.Shape.Vc));
        // Bars get a wider allowance (0.15 m) than panels (0.05 m) because they often sit proud of
        // the glass.
        if (panelShapes.Any(p => Math.Abs(p.Shape.Vc - plane) > PanelPlaneToleranceFt)
            || bayBars.Any(b => Math.Abs(b.Shape.Vc - plane) > BarPlaneToleranceFt))
        {
            refusal = "its parts are not in one plane";
            return false;
        }

        Vector3 ToWorld(double u, double z) =>
            new(u * axes.Ux + plane * axes.Nx, u * axes.Uy + plane * axes.Ny, z);

        // Bars without a material are ignored here, so one named material plus unnamed bars still
        // passes.
        if (bars.Select(b => b.Material?.Name).Where(name => name is not null).Distinct().Count() > 1)
        {
            refusal = "its bars are not all of one material";
            return false;
        }

        // All bars must share one depth across the wall within ProfileToleranceFt (5 mm).
        if (!IsUniform(bayBars.Select(b => b.Shape.Dv)))
        {
            refusal = "its bars are not all of one profile";
            return false;
        }

        List<Shape> allShapes = [.. panelShapes.Select(p => p.Shape), .. bayBars.Select(b => b.Shape)];
        // With no bars the grid comes from the panel joints; a single panel without bars still
        // takes the bar path and gets only the two edge lines.
        bool barsBorderOutline = bayBars.Count == 0 && panels.Count >= 2;
        List<double> uLines = barsBorderOutline
            ? JointLines(panelShapes.SelectMany(p => new[] { p.Shape.U0, p.Shape.U1 }))
            : GridLines(verticalBars.Select(b => b.Uc), allShapes.Min(b => b.U0), allShapes.Max(b => b.U1));
        List<double> zLines = barsBorderOutline
            ? JointLines(panelShapes.SelectMany(p => new[] { p.Shape.Z0, p.Shape.Z1 }))
            : GridLines(horizontalBars.Select(b => b.Zc), allShapes.Min(b => b.Z0), allShapes.Max(b => b.Z1));
        // Fewer than two lines on either axis means no bay can be formed, e.g. when every panel
        // edge merges into one joint line.
        if (uLines.Count < 2 || zLines.Count < 2)
        {
            refusal = "it is too small to hold a grid";
            return false;
        }

        // Bars within LineMergeFt of the first or last line are edge bars; their sizes may differ
        // from interior bars and are checked separately.
        List<Shape> sideBars = verticalBars.Where(b => IsOnEdge(b.Uc, uLines)).ToList();
        List<Shape> interiorVertical = verticalBars.Where(b => !IsOnEdge(b.Uc, uLines)).ToList();
        List<Shape> topBottomBars = horizontalBars.Where(b => IsOnEdge(b.Zc, zLines)).ToList();
        List<Shape> interiorHorizontal = horizontalBars.Where(b => !IsOnEdge(b.Zc, zLines)).ToList();
        if (!IsUniform(interiorVertical.Select(b => b.Du)) || !IsUniform(interiorHorizontal.Select(b => b.Dz)))
        {
            refusal = "its bars are not all of one profile";
            return false;
        }

        if (!IsUniform(sideBars.Select(b => b.Du)) || !IsUniform(topBottomBars.Select(b => b.Dz)))
        {
            refusal = "the bars along its edges are not all of one size";
            return false;
        }

        List<Point>? hull = null;
        IReadOnlyList<Point>? borderVertices = null;
        if (hasOpaquePanels)
        {
            hull = PlanePolygons.Simplify(
                PlanePolygons.ConvexHull(allShapes.SelectMany(s => s.Outline)),
                OutlineSimplifyFt);
            // Fewer than three hull points means no area, so cover is 0 and the wall is refused as
            // not filling its outline.
            double cover = hull.Count < 3 ? 0
                : (allShapes.Sum(s => s.Area) + pieces.Sum(OpeningArea(axes))) / PlanePolygons.Area(hull);
            if (cover is < MinOutlineCover or > MaxOutlineCover)
            {
                refusal = $"its parts do not fill one convex outline (they cover {cover:P0} of it)";
                return false;
            }

            // Edge pieces are only accepted within 0.3 m of one hull edge and no more than 0.02 m
            // past its ends.
            List<Shape> misplaced = obstacles.Concat(rectangularObstacles).Where(s => !LiesAlongOutline(s, hull)).ToList();
            if (misplaced.Count > 0)
            {
                refusal = $"{misplaced.Count} bar(s) or piece(s) lie across the glass instead of along the outline (the first at {misplaced[0].Uc / FeetPerMetre:F2} m along, {misplaced[0].Zc / FeetPerMetre:F2} m up)";
                return false;
            }

            // The outline is inset by half a bar width so the wall's boundary runs along the bar
            // centres; with vertical bars their median width is used, else the narrower side of
            // each bar.
            double bevel = bayBars.Count == 0 ? 0
                : verticalBars.Count > 0 ? Median(verticalBars.Select(b => b.Du))
                : Median(bayBars.Select(b => Math.Min(b.Shape.Du, b.Shape.Dz)));
            borderVertices = PlanePolygons.Inset(hull, bevel / 2);
            if (borderVertices is null)
            {
                refusal = "its outline is too small for its bars";
                return false;
            }
            // An inset outline that came out as a plain rectangle needs no custom boundary, so it
            // is dropped and the bounding box is used.
            if (IsRectangle(borderVertices)) borderVertices = null;
        }

        int columns = uLines.Count - 1;
        int rows = zLines.Count - 1;

        HashSet<(int Column, int Row)> panelledCells = [];
        foreach ((CurtainWallPart part, Shape shape) in panelShapes)
        {
            Point centre = PlanePolygons.Centroid(shape.Outline);
            // Panels are placed by their centroid; a centroid exactly on the last line falls
            // outside every half-open interval and is refused.
            int column = IndexOfInterval(uLines, centre.U);
            int row = IndexOfInterval(zLines, centre.Z);
            if (column < 0 || row < 0)
            {
                refusal = "a glass panel lies outside the grid";
                return false;
            }

            if (!panelledCells.Add((column, row)))
            {
                refusal = "two glass panels fall in one bay";
                return false;
            }

            // A panel may overhang its bay by at most 0.03 m on any side.
            if (shape.U0 < uLines[column] - FitToleranceFt || shape.U1 > uLines[column + 1] + FitToleranceFt
                || shape.Z0 < zLines[row] - FitToleranceFt || shape.Z1 > zLines[row + 1] + FitToleranceFt)
            {
                refusal = "a glass panel does not fit its bay";
                return false;
            }

            // A panel must cover at least 60 % of its bay, clipped to the outline when there is
            // one.
            if (shape.Area < MinFill * BayArea(hull, uLines, zLines, column, row))
            {
                refusal = "a glass panel does not fill its bay";
                return false;
            }
        }

        // Bays without a panel become empty cells, except for the slivers a clipped outline leaves.
        List<CurtainWallEmptyCell> emptyCells = [];
        for (int column = 0; column < columns; column++)
            for (int row = 0; row < rows; row++)
            {
                if (panelledCells.Contains((column, row))) continue;
                // Bays smaller than 0.05 m² after clipping are slivers the outline cuts off and
                // get no empty cell.
                if (BayArea(hull, uLines, zLines, column, row) < MinBayAreaFt2) continue;

                (double u, double z, double sU, double sZ) = BayBox(hull, uLines, zLines, column, row);
                emptyCells.Add(new CurtainWallEmptyCell(ToWorld(u, z), sU, sZ));
            }

        double minU = borderVertices is null ? allShapes.Min(s => s.U0) : borderVertices.Min(p => p.U);
        double maxU = borderVertices is null ? allShapes.Max(s => s.U1) : borderVertices.Max(p => p.U);
        double baseZ = borderVertices is null ? allShapes.Min(s => s.Z0) : borderVertices.Min(p => p.Z);
        double maxZ = borderVertices is null ? allShapes.Max(s => s.Z1) : borderVertices.Max(p => p.Z);
        Vector3 start = ToWorld(minU, baseZ), end = ToWorld(maxU, baseZ);
        // The wall's height runs from its lowest to highest point; with a custom outline these
        // come from the inset vertices, not the parts.
        double safeLength = maxZ - baseZ;

        List<Vector3>? safeVertices = borderVertices?.Select(p => ToWorld(p.U, p.Z)).ToList();
        CurtainWallSegment safeSegment = new(start, end, safeLength, baseZ, ArcMidPoint: null, OwnsEndBorder: true, safeVertices);

        // Rails are placed at the middle of the grid's span unless a clipped outline does not
        // reach that height there.
        double uMiddle = (uLines[0] + uLines[^1]) / 2;

        CurtainWallFrame? main = null;
        List<CurtainWallMullionPost> mullions = [];
        List<CurtainWallTransom> transoms = [];
        if (bayBars.Count > 0)
        {
            (double width, double? edgeWidth) = ProfileOf(
                interiorVertical.Select(b => b.Du),
                sideBars.Select(b => b.Du));
            (double height, double? edgeHeight) = ProfileOf(
                interiorHorizontal.Select(b => b.Dz),
                topBottomBars.Select(b => b.Dz));
            main = new CurtainWallFrame(
                width, height,
                Median(bayBars.Select(b => b.Shape.Dv)), MostCommonMaterial(bars),
                edgeWidth, edgeHeight);
            // Only interior lines become mullions and transoms; the first and last lines are the
            // wall's own edges.
            mullions.AddRange(uLines.Skip(1).SkipLast(1).Select(
                u => new CurtainWallMullionPost(ToWorld(u, SafeHeight(hull, u, baseZ)), width)));
            transoms.AddRange(zLines.Skip(1).SkipLast(1).Select(
                z => new CurtainWallTransom(ToWorld(RailU(hull, uLines, uMiddle, z), z), z, height)));
        }
        else if (barsBorderOutline)
        {
            // Without bars the grid lines carry zero-size frames, so the joints between panels
            // still divide the wall.
            main = new CurtainWallFrame(0, 0, 0, null, null, null);
            mullions.AddRange(uLines.Skip(1).SkipLast(1).Select(
                u => new CurtainWallMullionPost(ToWorld(u, SafeHeight(hull, u, baseZ)), 0)));
            transoms.AddRange(zLines.Skip(1).SkipLast(1).Select(
                z => new CurtainWallTransom(ToWorld(RailU(hull, uLines, uMiddle, z), z), z, 0)));
        }

        // A caller's glass wins; otherwise the material covering most panel area is the wall's
        // glass, and panels of any other named material become glass cells.
        Material? mainGlass = wallGlass ?? MaterialOfMostArea(panelShapes);
        List<CurtainWallGlassCell> panelGlass = panelShapes
            .Where(panel => {
                // Panels without a material, or any panel when no main glass is known, keep the
                // wall's glass.
                return panel.Part.Material is not null && mainGlass is not null
                    && panel.Part.Material.Name != mainGlass.Name;
            })
            .Select(panel => {
                Point centre = PlanePolygons.Centroid(panel.Shape.Outline);
                return new CurtainWallGlassCell(ToWorld(centre.U, centre.Z), panel.Shape.Du, panel.Shape.Dz, panel.Part.Material!);
            })
            .ToList();

        Vector3 lowerCorner = ToWorld(minU, baseZ), upperCorner = ToWorld(maxU, maxZ);
        CurtainWallGeometry wall = new(
            AffineTransform3.Identity, GeometryType.CurtainWall, mainGlass, string.Empty,
            new AxisAlignedBox3(
                new Vector3(Math.Min(lowerCorner.X, upperCorner.X), Math.Min(lowerCorner.Y, upperCorner.Y), baseZ),
                new Vector3(Math.Max(lowerCorner.X, upperCorner.X), Math.Max(lowerCorner.Y, upperCorner.Y), maxZ)),
            1, [safeSegment], mullions, transoms, main,
            emptyCells.Count > 0 ? emptyCells : null, panelGlass.Count > 0 ? panelGlass : null);

        string text = $"{columns} bay(s) x {rows} row(s){(borderVertices is null ? string.Empty : $" inside a {borderVertices.Count}-sided outline")}, {panels.Count} glass panel(s), " +
            (barsBorderOutline
                ? $"no bars: {mullions.Count} vertical and {transoms.Count} horizontal grid line(s) at the joints of the panels, "
                : $"{mullions.Count} interior bar(s), {transoms.Count} interior rail(s), ") +
            $"{emptyCells.Count} bay(s) without glass" +
            (panelGlass.Count > 0 ? $", {panelGlass.Count} panel(s) of another glass material than '{mainGlass!.Name}'" : string.Empty) +
            EdgeSizes(main);
        // The ids of all panels and readable bars are reported as consumed by the wall; opening
        // pieces are not listed.
        derivation = new CurtainWallDerivation(wall, [.. panels.Select(p => p.Id), .. bayBars.Select(b => b.Part.Id)], text);
        return true;
    }

    internal readonly record struct Axes(double Ux, double Uy, double Nx, double Ny);

    internal static readonly double AlignedCosine = Math.Cos(Math.PI / 180);
    internal static readonly double SquareSine = Math.Sin(Math.PI / 180);

    /// <summary>How far a panel's direction may turn away from the panels' mean direction: one degree.</summary>
    private static readonly double MaxSkewRadians = Math.PI / 180;

    /// <summary>
    /// Reads the wall's own frame from its panels alone: each panel's largest near-vertical face gives its direction,
    /// and the panels must agree on it within <see cref="MaxSkewRadians" />.
    /// </summary>
    internal static bool TryReadAxes(IReadOnlyList<CurtainWallPart> panels, out Axes axes, out string refusal)
    {
        axes = default;
        refusal = string.Empty;

        List<double> bearings = [];
        foreach (CurtainWallPart part in panels)
        {
            double heavyArea = 0, heavyBearing = 0;
            foreach (IReadOnlyList<Vector3> face in part.Faces)
            {
                (double nx, double ny, double nz, double area) = Normal(face);
                // Only faces whose normal tilts less than about 11.5 degrees from horizontal count
                // (|nz| under 0.2 of the length), so the top, bottom and sloped faces never set a
                // panel's direction.
                if (area <= heavyArea || Math.Abs(nz) >= 0.2 * Math.Sqrt(nx * nx + ny * ny + nz * nz)) continue;
                heavyArea = area;
                heavyBearing = Math.Atan2(ny, nx);
            }
            // Every face was skipped, so the panel has no direction to vote with and the whole
            // wall is refused rather than read with a guessed frame.
            if (heavyArea <= 0) { refusal = "a glass panel has no vertical face"; return false; }
            bearings.Add(heavyBearing);
        }

        // A direction and its opposite are the same line; the mean of the doubled angles is the bearing between the extremes.
        double bearing = 0.5 * Math.Atan2(
            bearings.Sum(a => Math.Sin(2 * a)),
            bearings.Sum(a => Math.Cos(2 * a)));
        // Each bearing is compared after folding onto a half turn, so a panel whose face was drawn
        // the other way round still agrees with the mean.
        if (bearings.Any(a => Math.Abs(WrapHalfTurn(a - bearing)) > MaxSkewRadians))
        {
            refusal = NotParallelRefusal;
            return false;
        }

        // The direction along the wall points to positive X, or to positive Y where it runs along Y.
        double ux = -Math.Sin(bearing), uy = Math.Cos(bearing);
        // A bearing is only known up to a half turn, so the sign is chosen here to make the axes
        // repeatable: a wall running along X always gets Ux > 0, one running exactly along Y gets
        // Uy > 0.
        if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && uy < 0)) { ux = -ux; uy = -uy; }
        // The normal is the along direction turned a quarter turn clockwise in plan, so (Ux, Uy) =
        // (1, 0) gives (Nx, Ny) = (0, -1); V elevations below are measured along this normal.
        axes = new Axes(ux, uy, Nx: uy, Ny: -ux);
        return true;
    }

    /// <summary>
    /// A part's shape in the wall's frame: exactly two faces facing along the wall's normal with the same convex outline.
    /// A face that is neither aligned with the normal nor square to it refuses the part.
    /// </summary>
    private static bool TryShape(CurtainWallPart part, Axes axes, [NotNullWhen(true)] out Shape? shape)
    {
        shape = null;
        List<IReadOnlyList<Vector3>> vertical = [];
        foreach (IReadOnlyList<Vector3> face in part.Faces)
        {
            (double nx, double ny, double nz, double area) = Normal(face);
            if (area <= 0) continue;
            double cosine = Math.Abs(nx * axes.Nx + ny * axes.Ny) / Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A face within one degree of the normal is a front or back face; one within one
            // degree of square to it is a side and is ignored; anything between makes the part
            // refuse.
            if (cosine >= AlignedCosine) vertical.Add(face);
            else if (cosine > SquareSine) return false;
        }
        // A flat slab has exactly a front and a back face; a part drawn with extra or split faces
        // on either side is refused here.
        if (vertical.Count != 2) return false;

        List<Point> first = ToPlane(vertical[0], axes), second = ToPlane(vertical[1], axes);
        // Both faces must carry the same corners within PointMatchFt in plan, so a tapered or
        // sheared part is not read as a straight prism.
        if (!SamePoints(first, second)) return false;

        // Duplicate and closing points are dropped before the convexity test, which could
        // otherwise fail on a zero-length edge.
        List<Point> outline = PlanePolygons.Counterclockwise(Distinct(first));
        if (outline.Count < 3 || !PlanePolygons.IsConvex(outline)) return false;

        List<double> elevations = [.. vertical[0].Concat(vertical[1]).Select(
            v => v.X * axes.Nx + v.Y * axes.Ny)];
        shape = new Shape(outline, elevations.Min(), elevations.Max());
        return true;
    }

    /// <summary>Whether the shape lies along one edge of the outline rather than across it.</summary>
    private static bool LiesAlongOutline(Shape shape, IReadOnlyList<Point> hull) =>
        Enumerable.Range(0, hull.Count).Any(i =>
        {
            Point a = hull[i], b = hull[(i + 1) % hull.Count];
            double du = b.U - a.U, dz = b.Z - a.Z;
            double length = Math.Sqrt(du * du + dz * dz);
            if (length < 1e-12) return false;
            return shape.Outline.All(corner =>
            {
                double along = ((corner.U - a.U) * du + (corner.Z - a.Z) * dz) / length;
                double across = Math.Abs(du * (corner.Z - a.Z) - dz * (corner.U - a.U)) / length;
                // Each corner must project onto the edge within the end tolerance and lie no more
                // than one bar section (0.3 m) from its line.
                return along >= -OutlineEndToleranceFt && along <= length + OutlineEndToleranceFt && across <= MaxBarSectionFt;
            });
        });

    private static bool IsUniform(IEnumerable<double> values)
    {
        List<double> list = values.ToList();
        // An empty set counts as uniform, so walls lacking interior or edge bars of one kind pass.
        return list.Count == 0 || list.Max() - list.Min() <= ProfileToleranceFt;
    }

    /// <summary>Whether a bar runs along the wall's outline rather than across it, judged by where its centre sits.</summary>
    private static bool IsOnEdge(double centre, List<double> lines) =>
        Math.Abs(centre - lines[0]) <= LineMergeFt ||
        Math.Abs(centre - lines[^1]) <= LineMergeFt;

    /// <summary>
    /// The drawn sizes of one kind of bar inside the wall and along its outline. Where only one of the two exists,
    /// or both are of one size, there is one profile and no edge size.
    /// </summary>
    private static (double Interior, double? Edge) ProfileOf(IEnumerable<double> interior, IEnumerable<double> edge)
    {
        List<double> a = interior.ToList(), o = edge.ToList();
        // With only interior or only edge bars there is a single profile; no bars at all give
        // width 0.
        if (o.Count == 0) return (a.Count == 0 ? 0 : Median(a), null);
        if (a.Count == 0) return (Median(o), null);
        double interiorSize = Median(a), edgeSize = Median(o);
        // Sizes within 5 mm are merged into one profile from all bars, e.g. 50 mm interior and 53
        // mm edge give one size and no edge size.
        return Math.Abs(interiorSize - edgeSize) <= ProfileToleranceFt ? (Median([.. a, .. o]), null) : (interiorSize, edgeSize);
    }

    /// <summary>The material of most of the area of the wall's glass.</summary>
    private static Material? MaterialOfMostArea(IEnumerable<(CurtainWallPart Part, Shape Shape)> panels) =>
        panels
            .Where(panel => panel.Part.Material is not null)
            .GroupBy(panel => panel.Part.Material!.Name)
            .OrderByDescending(group => group.Sum(panel => panel.Shape.Area))
            .Select(group => group.First().Part.Material!)
            .FirstOrDefault();

    private static string EdgeSizes(CurtainWallFrame? frame)
    {
        string mm(double feet) => $"{feet / FeetPerMetre * 1000:F0} mm";
        List<string> parts = [];
        if (frame?.BorderVerticalWidthFt is { } side) parts.Add($"edge bars {mm(side)} and interior bars {mm(frame.VerticalWidthFt)}");
        if (frame?.BorderHorizontalHeightFt is { } edge) parts.Add($"edge rails {mm(edge)} and interior rails {mm(frame.HorizontalHeightFt)}");
        return parts.Count == 0 ? string.Empty : $", {string.Join(", ", parts)}";
    }

    /// <summary>Whether a four-sided outline's longer sides run up the wall, along it, or neither.</summary>
    private static (bool Up, bool Along) LongSides(IReadOnlyList<Point> outline)
    {
        if (outline.Count != 4) return (false, false);
        double Length(int i) => Math.Sqrt(Math.Pow(outline[(i + 1) % 4].U - outline[i].U, 2) + Math.Pow(outline[(i + 1) % 4].Z - outline[i].Z, 2));
        // Opposite sides are compared in pairs so a slightly skewed four-sided outline still picks
        // the long pair consistently.
        double longest = Math.Max(Length(0), Length(2)), second = Math.Max(Length(1), Length(3));
        int[] side = longest >= second ? [0, 2] : [1, 3];
        // Long sides must be within one degree of vertical for "up" or horizontal for "along"; a
        // square outline picks sides 0 and 2.
        bool up = side.All(i => Math.Abs(outline[(i + 1) % 4].U - outline[i].U) <= SquareSine * Length(i));
        bool along = side.All(i => Math.Abs(outline[(i + 1) % 4].Z - outline[i].Z) <= SquareSine * Length(i));
        return (up, along);
    }

    /// <summary>Whether an outline has four sides, each running up or along the wall.</summary>
    private static bool IsRectangle(IReadOnlyList<Point> outline) =>
        outline.Count == 4 && Enumerable.Range(0, 4).All(i =>
        {
            Point a = outline[i], b = outline[(i + 1) % 4];
            double length = Math.Sqrt(Math.Pow(b.U - a.U, 2) + Math.Pow(b.Z - a.Z, 2));
            return Math.Abs(b.U - a.U) <= SquareSine * length || Math.Abs(b.Z - a.Z) <= SquareSine * length;
        });

    /// <summary>Whether a box of these sizes reads as a bar, upright or lying.</summary>
    internal static bool IsBarShaped(double du, double dv, double dz) =>
        IsBar(du, dv, dz) || IsBar(dz, dv, du);

    private static bool IsVertical(Shape shape) => IsBar(shape.Du, shape.Dv, shape.Dz);
    private static bool IsHorizontal(Shape shape) => IsBar(shape.Dz, shape.Dv, shape.Du);

    /// <summary>A shape is a straight bar when it is longer than wide and deep, of a bar's section, and at least <see cref="MinBarAspect" /> times as long as wide.</summary>
    private static bool IsBar(double width, double depth, double length) =>
        length > width && length > depth && width <= MaxBarSectionFt && depth <= MaxBarSectionFt && length >= MinBarAspect * width;

    /// <summary>Grid lines from the bar centres, with the wall's own edges added where no bar lies within <see cref="LineMergeFt" /> of them.</summary>
    private static List<double> GridLines(IEnumerable<double> barCentres, double min, double max)
    {
        List<double> groups = [], members = [];
        foreach (double centre in barCentres.OrderBy(c => c))
        {
            // Bar centres join a group while each is within 0.15 m of the previous one, so a long
            // chain of close bars can form one line.
            if (members.Count > 0 && centre - members[^1] > LineMergeFt)
            {
                groups.Add(members.Average());
                members.Clear();
            }
            members.Add(centre);
        }
        if (members.Count > 0) groups.Add(members.Average());

        // The wall's own edges become lines only when no bar sits within 0.15 m of them; a bar
        // there stands in for the edge.
        if (groups.Count == 0 || groups[0] - min > LineMergeFt) groups.Insert(0, min);
        if (max - groups[^1] > LineMergeFt) groups.Add(max);
        return groups;
    }

    /// <summary>Grid lines from the panel edges: edges within <see cref="LineMergeFt" /> of a group's first edge make one joint line.</summary>
    private static List<double> JointLines(IEnumerable<double> edges)
    {
        List<double> groups = [], members = [];
        foreach (double edge in edges.OrderBy(e => e))
        {
            // Joint edges group against the group's first edge, not the previous one, so the
            // group's span can never exceed 0.15 m.
            if (members.Count > 0 && edge - members[0] > LineMergeFt)
            {
                groups.Add(members.Average());
                members.Clear();
            }
            members.Add(edge);
        }
        if (members.Count > 0) groups.Add(members.Average());
        return groups;
    }

    private static int IndexOfInterval(List<double> lines, double value)
    {
        for (int i = 0; i < lines.Count - 1; i++)
            if (lines[i] <= value && value < lines[i + 1]) return i;
        return -1;
    }

    /// <summary>A bay's area, clipped to the outline where there is one.</summary>
    private static double BayArea(List<Point>? hull, List<double> uLines, List<double> zLines, int column, int row)
    {
        double uA = uLines[column], uB = uLines[column + 1], zA = zLines[row], zB = zLines[row + 1];
        return hull is null
            ? (uB - uA) * (zB - zA)
            : PlanePolygons.Area(PlanePolygons.ClipToRectangle(hull, uA, uB, zA, zB));
    }

    /// <summary>A bay's centre and size, clipped to the outline where there is one.</summary>
    private static (double U, double Z, double SizeU, double SizeZ) BayBox(List<Point>? hull, List<double> uLines, List<double> zLines, int column, int row)
    {
        double uA = uLines[column], uB = uLines[column + 1], zA = zLines[row], zB = zLines[row + 1];
        if (hull is null) return ((uA + uB) / 2, (zA + zB) / 2, uB - uA, zB - zA);

        List<Point> clipped = PlanePolygons.ClipToRectangle(hull, uA, uB, zA, zB);
        Point centre = PlanePolygons.Centroid(clipped);
        return (centre.U, centre.Z,
            clipped.Max(p => p.U) - clipped.Min(p => p.U),
            clipped.Max(p => p.Z) - clipped.Min(p => p.Z));
    }

    /// <summary>The middle of the outline's span where a bar column stands, or the base where the outline does not say.</summary>
    private static double SafeHeight(List<Point>? hull, double u, double baseZ) =>
        hull is not null && PlanePolygons.SpanAtU(hull, u) is { } span ? (span.Item1 + span.Item2) / 2 : baseZ;

    /// <summary>Where along the wall a rail is placed: the middle, or else the first bay centre whose span holds the rail's height.</summary>
    private static double RailU(List<Point>? hull, List<double> uLines, double uMiddle, double z) =>
        hull is null
            ? uMiddle
            : new[] { uMiddle }.Concat(Enumerable.Range(0, uLines.Count - 1).Select(i => (uLines[i] + uLines[i + 1]) / 2))
                .Where(u => PlanePolygons.SpanAtU(hull, u) is { } s && s.Item1 < z && z < s.Item2)
                .Append(uMiddle).First();

    private static Func<CurtainWallPart, double> OpeningArea(Axes axes) => opening =>
    {
        List<Point> opening1 = ToPlane([.. opening.Faces.SelectMany(f => f)], axes);
        // An opening counts as its bounding box in the wall's plane; an opening with no vertices
        // adds nothing.
        return opening1.Count == 0 ? 0 : (opening1.Max(p => p.U) - opening1.Min(p => p.U)) * (opening1.Max(p => p.Z) - opening1.Min(p => p.Z));
    };

    private static List<Point> ToPlane(IReadOnlyList<Vector3> vertices, Axes axes) =>
        vertices.Select(v => new Point(v.X * axes.Ux + v.Y * axes.Uy, v.Z)).ToList();

    /// <summary>Drops consecutive points that coincide, and a closing point that repeats the first.</summary>
    private static List<Point> Distinct(List<Point> points)
    {
        List<Point> unique = [];
        foreach (Point point in points)
            if (unique.Count == 0 || Math.Abs(unique[^1].U - point.U) > PointMatchFt || Math.Abs(unique[^1].Z - point.Z) > PointMatchFt)
                unique.Add(point);
        // A polygon drawn closed repeats its first point at the end; removing it keeps the
        // convexity and area tests from seeing a zero-length edge.
        if (unique.Count > 1 && Math.Abs(unique[0].U - unique[^1].U) <= PointMatchFt && Math.Abs(unique[0].Z - unique[^1].Z) <= PointMatchFt)
            unique.RemoveAt(unique.Count - 1);
        return unique;
    }

    private static bool SamePoints(List<Point> first, List<Point> second) =>
        first.All(a => second.Any(b => Math.Abs(a.U - b.U) <= PointMatchFt && Math.Abs(a.Z - b.Z) <= PointMatchFt)) &&
        second.All(b => first.Any(a => Math.Abs(a.U - b.U) <= PointMatchFt && Math.Abs(a.Z - b.Z) <= PointMatchFt));

    /// <summary>The material most of the parts carry, by count.</summary>
    private static Material? MostCommonMaterial(IEnumerable<CurtainWallPart> parts) =>
        parts.Select(p => p.Material)
            .Where(m => m is not null)
            .GroupBy(m => m!.Name)
            .OrderByDescending(g => g.Count())
            .Select(g => g.First()!)
            .FirstOrDefault();

    /// <summary>The normal and area of a face by Newell's method.</summary>
    internal static (double Nx, double Ny, double Nz, double Area) Normal(IReadOnlyList<Vector3> face)
    {
        double nx = 0, ny = 0, nz = 0;
        for (int i = 0; i < face.Count; i++)
        {
            Vector3 current = face[i], next = face[(i + 1) % face.Count];
            nx += (current.Y - next.Y) * (current.Z + next.Z);
            ny += (current.Z - next.Z) * (current.X + next.X);
            nz += (current.X - next.X) * (current.Y + next.Y);
        }
        // Newell's sum is twice the area vector, so the area is half its length; the normal is
        // left unnormalised.
        return (nx, ny, nz, Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2);
    }

    /// <summary>Folds an angle onto <c>(-π/2, π/2]</c>, so two members of one line are the same value whichever way round they are drawn.</summary>
    private static double WrapHalfTurn(double angle) => angle - Math.PI * Math.Round(angle / Math.PI);

    private static double Median(IEnumerable<double> values)
    {
        List<double> sorted = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper middle value rather than averaging; an empty
        // sequence throws, so callers pass at least one value.
        return sorted[sorted.Count / 2];
    }

    private sealed class Shape
    {
        /// <summary>
        /// U and Z come from the outline in the wall plane, V from the two faces' elevations along
        /// the normal, so Dv is the part's thickness.
        /// </summary>
        public Shape(IReadOnlyList<Point> outline, double v0, double v1)
        {
            Outline = outline;
            V0 = v0;
            V1 = v1;
            U0 = outline.Min(p => p.U);
            U1 = outline.Max(p => p.U);
            Z0 = outline.Min(p => p.Z);
            Z1 = outline.Max(p => p.Z);
            Area = PlanePolygons.Area(outline);
            IsRectangle = IfcCurtainWallDeriver.IsRectangle(outline);
            (RunsUp, RunsAlong) = LongSides(outline);
        }

        public IReadOnlyList<Point> Outline { get; }
        public double V0 { get; }
        public double V1 { get; }
        public double U0 { get; }
        public double U1 { get; }
        public double Z0 { get; }
        public double Z1 { get; }
        public double Area { get; }
        public bool IsRectangle { get; }
        public bool RunsUp { get; }
        public bool RunsAlong { get; }

        public double Du => U1 - U0;
        public double Dv => V1 - V0;
        public double Dz => Z1 - Z0;
        public double Uc => (U0 + U1) / 2;
        public double Vc => (V0 + V1) / 2;
        public double Zc => (Z0 + Z1) / 2;
    }
}
