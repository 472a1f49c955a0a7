using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using SolreLio = Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Turns a SolreLio entity into a native roof. The shape is read whole first, then body by body,
/// tier by tier or plane by plane. A refusal carries the reason of every reading that was tried.
/// </summary>
internal static class RoofSource
{
    /// <summary>
    /// Two bodies whose roof areas differ by no more than this count as having the same roof.
    /// </summary>
    private const double TopAreaTie = 0.01;

    /// <summary>
    /// The steepest slope, in degrees, at which a piece's surface still counts as a roof surface.
    /// </summary>
    private const double PieceTopMaxDegrees = 85;

    /// <summary>
    /// The shortest eave a roof piece is read with.
    /// </summary>
    private const double PieceEaveLength = 0.01;

    /// <summary>
    /// The height of the first cut above the lowest point, and the factor each further cut grows by.
    /// </summary>
    private const double CutFirst = 0.01, CutGrowth = 1.5;

    /// <summary>
    /// The shortest cut line that is taken as crossing the sheet.
    /// </summary>
    private const double MinChord = 0.02;

    /// <summary>
    /// How close to the cut a corner has to be to lie on it.
    /// </summary>
    private const double OnCutLine = 1e-7;

    /// <summary>
    /// The share of the plan area a cut may remove before it is given up.
    /// </summary>
    private const double MaxCutShare = 0.01;

    /// <summary>
    /// A slab has a top, an underside and an edge for each top face.
    /// </summary>
    private const int SlabFacesPerTopFace = 3;

    /// <summary>
    /// Analyzes every body of the entity and returns the roof they describe, or null with the
    /// reason when none of them is one this roof can hold.
    /// </summary>
    public static SolreLio.Roof? TryBuild(Entity entity, out string reason,
        RoofTolerances? tolerances = null)
    {
        List<SolreLio.Face> worldFaces = [];
        int unfaced = 0;
        foreach (var item in entity.Geometries)
        {
            var faces = RoofWorldFaces.Of(item, entity.GlobalPlacement);
            if (faces is null) { unfaced++; continue; }
            worldFaces.AddRange(faces);
        }

        // A single geometry without faces refuses the whole entity, even when the other geometries
        // would make a roof.
        if (unfaced > 0)
        {
            reason = $"UnsupportedGeometry: {unfaced} of {entity.Geometries.Count} geometries have "
                   + "no faces (loose edges, arcs or swept discs) and a native roof would leave them "
                   + "out";
            return null;
        }

        RoofAnalysis analysis;
        try
        {
            analysis = Analyze(worldFaces, tolerances);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failing analysis is reported as a refusal with the error that caused it.
            reason = "the shape analysis failed: " + error.GetType().Name + ": " + error.Message;
            return null;
        }

        var roof = analysis.Plan;
        if (roof is null)
        {
            reason = $"{analysis.Rejection}: {analysis.Detail}";
            return null;
        }

        reason = string.Empty;
        var dominant = Dominant(entity);
        return new SolreLio.Roof(
            entity.Id,
            entity.Name,
            entity.IfcClassName,
            entity.ObjectType,
            entity.GlobalPlacement,
            entity.Properties,
            entity.Children,
            new RoofGeometry(roof, dominant?.Material ?? Material.GetDefault(), dominant?.Layer ?? string.Empty)
            {
                Parts = analysis.Parts,
                Fallback = analysis.Fallback
            },
            entity,
            entity.EntityInformation);
    }

    /// <summary>
    /// Finds what the faces describe. The whole shape is read first, then each body on its own.
    /// The per-plane reading is kept as a fallback when it splits the shape into more roofs than
    /// the answer holds.
    /// </summary>
    public static RoofAnalysis Analyze(
        IReadOnlyList<SolreLio.Face> faces, RoofTolerances? tolerances = null)
    {
        var tol = tolerances ?? RoofTolerances.Default;
        var whole = OneElement(faces, tol, out bool surface);
        // Even a shape read whole carries per-plane parts as a fallback whenever the per-plane
        // reading splits it into more than one roof.
        if (whole.IsSupported)
            return whole with { Fallback = PerPlaneFallback(faces, tol, surface, 1) };

        // With a single body the shape is read in pieces; otherwise every body is read on its own.
        var bodies = RoofShell.Bodies(faces);
        if (bodies.Count < 2)
            return Pieces(faces, tol, surface, whole, withFallback: true);
        int total = bodies.Sum(body => body.Count);
        // The face and roof limits are checked before any body is read, so shapes too big to read
        // are refused early.
        if (total > tol.MaxAssemblyFaces)
            return RoofAnalysis.Unsupported(
                whole.Rejection ?? RoofRejection.NotAnExtrusion,
                $"{whole.Detail}; as {bodies.Count} bodies: {RoofRejection.TooManyFaces}: {total} "
                + $"faces, at most {tol.MaxAssemblyFaces} allowed");

        if (bodies.Count > tol.MaxPieces)
            return RoofAnalysis.Unsupported(
                whole.Rejection ?? RoofRejection.NotAnExtrusion,
                $"{whole.Detail}; as {bodies.Count} bodies: "
                + $"{RoofRejection.TooManyPieces}: at least {bodies.Count} roofs, at most {tol.MaxPieces} "
                + "allowed");

        var parts = new List<RoofPart>();
        for (int index = 0; index < bodies.Count; index++)
        {
            var body = OneBody(bodies[index], tol);
            if (!body.IsSupported)
                return RoofAnalysis.Unsupported(
                    whole.Rejection ?? RoofRejection.NotAnExtrusion,
                    $"{whole.Detail}; body {index + 1}/{bodies.Count} is refused: "
                    + $"{body.Rejection}: {body.Detail}");
            var name = $"body {index + 1}/{bodies.Count}";

            // A body read as one roof becomes one part; a body read in pieces keeps its parts,
            // each named after the body it belongs to.
            if (body.Parts.Count == 0)
            {
                parts.Add(new RoofPart(body.Plan!, name));
                continue;
            }
            parts.AddRange(body.Parts.Select(part => part with { Role = name + ", " + part.Role }));
        }

        // Bodies read in pieces can give more roofs than there are bodies, so the roof limit is
        // checked again after reading.
        if (parts.Count > tol.MaxPieces)
            return RoofAnalysis.Unsupported(
                whole.Rejection ?? RoofRejection.NotAnExtrusion,
                $"{whole.Detail}; as {bodies.Count} bodies: "
                + $"{RoofRejection.TooManyPieces}: {parts.Count} roofs, at most {tol.MaxPieces} "
                + "allowed");
        return RoofAnalysis.Assembly(parts) with
        {
            Fallback = PerPlaneFallback(faces, tol, surface, parts.Count)
        };
    }

    /// <summary>
    /// One body of the shape, read whole first and in pieces when that is refused, without a
    /// per-plane fallback of its own.
    /// </summary>
    private static RoofAnalysis OneBody(IReadOnlyList<SolreLio.Face> faces, RoofTolerances tol)
    {
        var whole = OneElement(faces, tol, out bool surface);
        return whole.IsSupported
            ? whole
            : Pieces(faces, tol, surface, whole, withFallback: false);
    }

    private static RoofAnalysis Pieces(IReadOnlyList<SolreLio.Face> faces,
        RoofTolerances tol, bool surface, RoofAnalysis single, bool withFallback)
    {
        double? fixedThickness = surface ? tol.SurfaceThickness : null;

        // One roof per tier of the shape comes first.
        var tiers = Tiers(faces, tol, fixedThickness);
        if (tiers.IsSupported)
            return withFallback
                ? tiers with { Fallback = PerPlaneFallback(faces, tol, surface, tiers.Parts.Count) }
                : tiers;

        // One roof per plane after that.
        var perPlane = PerPlane(faces, tol, fixedThickness);
        // A per-plane reading with only one part is returned as a plain roof rather than an
        // assembly of one.
        if (perPlane.IsSupported)
            return perPlane.Parts.Count == 1
                ? RoofAnalysis.Supported(perPlane.Plan!)
                : perPlane;

        // The whole shape's rejection is kept, with the details of both piece readings.
        return RoofAnalysis.Unsupported(
            single.Rejection ?? RoofRejection.NotAnExtrusion,
            $"{single.Detail}; as tiers: {tiers.Rejection}: {tiers.Detail}; as one roof per plane: "
            + $"{perPlane.Rejection}: {perPlane.Detail}");
    }

    /// <summary>
    /// The per-plane parts of the shape, kept only when there are more of them than the answer
    /// already holds. A per-plane reading that fails gives no parts.
    /// </summary>
    private static IReadOnlyList<RoofPart> PerPlaneFallback(IReadOnlyList<SolreLio.Face> faces,
        RoofTolerances tol, bool surface, int held)
    {
        IReadOnlyList<RoofPart> parts;
        try
        {
            var perPlane = PerPlane(faces, tol, surface ? tol.SurfaceThickness : null);
            // The fallback is kept only when it gives more roofs than the answer already has, and
            // always more than one. A per-plane reading of a single plane never becomes a
            // fallback.
            parts = perPlane.Parts.Count > Math.Max(held, 1) ? perPlane.Parts : [];
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            parts = [];
        }
        return parts;
    }

    /// <summary>
    /// The whole-element analysis of one set of faces. <paramref name="surface"/> is true when
    /// the faces close into a slab as an open surface.
    /// </summary>
    private static RoofAnalysis OneElement(IReadOnlyList<SolreLio.Face> faces,
        RoofTolerances tol, out bool surface)
    {
        surface = false;
        var analysis = RoofProcessor.Analyze(faces, tol);
        if (analysis.IsSupported) return analysis;

        // An open surface is closed into a slab of the surface thickness and read again.
        var closed = RoofShell.CloseSheet(faces, tol.SurfaceThickness, out string closeReason);
        surface = closed is not null;

        RoofAnalysis? shell = null;
        if (closed is not null)
        {
            // A sheet that was closed here has a thickness made up by the closing, so its
            // underside is not held to any limit.
            shell = RoofProcessor.Analyze(closed, tol with { UndersideLimit = double.PositiveInfinity });
            if (shell.Plan is { } asSurface)
                return RoofAnalysis.Supported(AsSurface(asSurface));
        }

        // The extrusion reading, over the closed surface when there is one.
        var extrusion = RoofExtrusionAnalysis.Analyze(closed ?? faces, tol,
            closed is null ? null : tol.SurfaceThickness);
        // An extrusion read over a closed sheet is marked as a surface, just like the shell
        // reading above.
        if (extrusion.Plan is { } extruded)
            return closed is null ? extrusion : RoofAnalysis.Supported(AsSurface(extruded));

        // Slopes that fall inward.
        var inward = RoofProcessor.Analyze(faces, tol with { SlopesFallInward = true });
        if (inward.IsSupported)
            return inward;

        // Only a NotASlab refusal from the first reading leads to reading a solid from its top.
        if (analysis.Rejection == RoofRejection.NotASlab)
        {
            // A closed solid may still be read from its top.
            var slab = TopOfSolid(faces, tol);
            if (slab is not null) return RoofAnalysis.Supported(slab);
        }

        // When a closed sheet exists, the refusal reported is the one from reading the closed
        // sheet, not the one from reading the raw faces.
        var best = closed is not null ? shell! : analysis;
        string detail = closed is null
            ? best.Detail
            : $"as a surface given {Math.Round(tol.SurfaceThickness * UnitConversion.MillimetresPerFoot)} mm: {best.Detail}";
        return RoofAnalysis.Unsupported(best.Rejection ?? RoofRejection.NotAnExtrusion,
            $"{detail}; as an extrusion roof: {extrusion.Rejection}: {extrusion.Detail}");
    }

    private static RoofPlan AsSurface(RoofPlan plan) => plan with
    {
        SurfaceOnly = true,
        UndersideDeviation = 0,
        Snapped = plan.Snapped is null ? null : AsSurface(plan.Snapped)
    };

    /// <summary>
    /// Reads a sealed single-component solid from its top: with exactly one level underside,
    /// at least one top plane steeper than flat and nothing but tops and undersides, the top
    /// planes are closed into a sheet of the surface thickness and read as a surface roof.
    /// Null when the shape does not fit, or the reading fails.
    /// </summary>
    private static RoofPlan? TopOfSolid(IReadOnlyList<SolreLio.Face> faces, RoofTolerances tol)
    {
        try
        {
            var facts = RoofShell.Analyze(faces);
            if (!facts.IsSealed || facts.Components != 1) return null;

            // One underside, some top steeper than flat, and no other planes.
            var planes = RoofPlanes.Group(faces, facts.Outward, 70);
            var tops = planes.Where(plane => plane.Class == RoofPlaneClass.Top).ToList();
            var unders = planes.Where(plane => plane.Class == RoofPlaneClass.Underside).ToList();
            if (unders.Count != 1 || !tops.Any(plane => plane.SlopeDegrees >= tol.FlatDegrees)
                    || planes.Any(plane => plane.Class == RoofPlaneClass.Other))
                return null;

            // The underside is flat and level with the lowest top.
            var under = unders[0];
            // The underside's height is taken as its mid-height and must lie within the level
            // tolerance of the lowest top plane's start.
            if (under.SlopeDegrees >= tol.FlatDegrees
                    || Math.Abs((under.ZMin + under.ZMax) / 2 - tops.Min(plane => plane.ZMin))
                       > tol.LevelTolerance)
                return null;

            var sheet = RoofShell.CloseSheet(
                tops.SelectMany(plane => plane.Faces).Select(index => faces[index]).ToList(),
                tol.SurfaceThickness, out _);
            if (sheet is null)
                return null;

            return RoofProcessor.Analyze(sheet,
                tol with { UndersideLimit = double.PositiveInfinity }).Plan is { } read
                    ? AsTopOfSolid(read)
                    : null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// A surface plan marked as read from the top of a solid.
    /// </summary>
    private static RoofPlan AsTopOfSolid(RoofPlan plan) => AsSurface(plan) with
    {
        TopOfSolid = true,
        Snapped = plan.Snapped is null ? null : plan.Snapped with { TopOfSolid = true }
    };

    /// <summary>
    /// The body of the entity with the most roof area, whose material and layer the roof takes.
    /// Of two bodies with the same roof area, the one with the larger surface wins.
    /// </summary>
    public static IGeometry? Dominant(Entity entity)
    {
        List<(IGeometry Geometry, List<SolreLio.Face> Faces)> bodies = [];
        foreach (var item in entity.Geometries)
        {
            var faces = RoofWorldFaces.Of(item, entity.GlobalPlacement);
            if (faces is { Count: > 0 })
                bodies.Add((item, faces));
        }

        if (bodies.Count == 0)
            return null;

        // The outward side of the whole entity's shell decides what counts as a roof surface.
        var outward = RoofShell.Analyze(bodies.SelectMany(body => body.Faces).ToList()).Outward;
        IGeometry? winner = null;
        double best = 0, bestArea = 0;
        foreach (var (geometry, faces) in bodies)
        {
            double top = RoofPlanes.Group(faces, outward, 70)
                                   .Where(plane => plane.Class == RoofPlaneClass.Top)
                                   .Sum(plane => plane.Area);
            double area = faces.Sum(face => RoofFaceMath.Length(RoofFaceMath.VectorArea(face)));

            // A roof-area margin of TopAreaTie both separates winners and marks ties. A body must
            // beat the best by more than 0.01 to win outright; within 0.01 the larger total
            // surface decides. The first body always starts as the winner.
            if (winner is null || top > best + TopAreaTie
                           || Math.Abs(top - best) <= TopAreaTie && area > bestArea)
            {
                winner = geometry;
                best = top;
                bestArea = area;
            }
        }

        return winner;
    }

    /// <summary>
    /// Reads the roof as tiers. Top planes that start within the level tolerance of each other
    /// form a tier, and no tier may reach above the start of the next one. Each tier's sheets
    /// are read as roofs of the tier's area-weighted thickness. Refused when there is only one
    /// tier.
    /// </summary>
    public static RoofAnalysis Tiers(IReadOnlyList<SolreLio.Face> faces,
        RoofTolerances tol, double? fixedThickness)
    {
        var (tops, refusal) = ReadTops(faces, tol, fixedThickness, oneBody: true);
        if (refusal is not null)
            return refusal;

        var tiers = new List<List<TopPlane>>();
        foreach (var top in tops.OrderBy(t => t.Plane.ZMin))
        {
            // Every plane of a tier is compared with the tier's first plane, the lowest one, not
            // with the plane added last. Planes that creep up in small steps therefore still split
            // into new tiers once they pass the level tolerance.
            if (tiers.Count > 0 && top.Plane.ZMin - tiers[^1][0].Plane.ZMin <= tol.LevelTolerance)
                tiers[^1].Add(top);
            else
                tiers.Add([top]);
        }

        if (tiers.Count < 2)
            return Refuse(RoofRejection.UnmatchedTopPlane,
                "the top planes all start at " + Num(tiers[0][0].Plane.ZMin)
                + " ft: one tier");

        // Tiers must stack: the highest point of one tier may not rise more than the level
        // tolerance above the start of the tier after it.
        for (int index = 0; index + 1 < tiers.Count; index++)
        {
            double ceiling = tiers[index].Max(t => t.Plane.ZMax);
            double floor = tiers[index + 1][0].Plane.ZMin;
            if (ceiling > floor + tol.LevelTolerance)
                return Refuse(RoofRejection.UnmatchedTopPlane,
                    $"tier {index + 1}/{tiers.Count} reaches {Num(ceiling)} ft, above the "
                    + $"{Num(floor)} ft where tier {index + 2}/{tiers.Count} starts");
        }

        // Each tier's thickness, how far its planes deviate from it, and its separate sheets.
        var tierSheets = new List<(double Thickness, double Deviation, IReadOnlyList<IReadOnlyList<SolreLio.Face>> Sheets)>();
        for (int index = 0; index < tiers.Count; index++)
        {
            var tier = tiers[index];
            double area = tier.Sum(top => top.Plane.Area);
            // The tier thickness is weighted by area. Planes of 30 square feet at 0.5 ft and 10
            // square feet at 0.9 ft give (15 + 9) / 40 = 0.6 ft. The deviation is then 0.3 ft, the
            // furthest any plane lies from that thickness.
            double thickness = tier.Sum(top => top.Plane.Area * top.Thickness) / area;
            double deviation = tier.Max(top => Math.Abs(top.Thickness - thickness));
            if (deviation > tol.UndersideLimit)
            {
                const RoofRejection reason = RoofRejection.UnderToleranceUnderside;
                return Refuse(reason,
                    $"tier {index + 1}/{tiers.Count} is {Num(tier.Min(top => top.Thickness))} to "
                    + $"{Num(tier.Max(top => top.Thickness))} ft across the slope; "
                    + $"the underside would be {Num(deviation)} ft off, at most "
                    + $"{Num(tol.UndersideLimit)} allowed");
            }

            // The faces are put back in their original order before being split into sheets, so
            // the sheets do not depend on the order in which the planes were grouped.
            var sheet = tier.SelectMany(top => top.Members).OrderBy(m => m.Index)
                            .Select(m => m.Face).ToList();
            tierSheets.Add((thickness, deviation, RoofShell.Bodies(sheet)));
        }

        // All tiers are sized before any sheet is read, so a shape with too many pieces is refused
        // without reading any of them.
        int pieceCount = tierSheets.Sum(tier => tier.Sheets.Count);
        if (pieceCount > tol.MaxPieces)
            return Refuse(RoofRejection.TooManyPieces,
                $"{pieceCount} roofs in {tiers.Count} tiers, at most {tol.MaxPieces} allowed");

        var parts = new List<RoofPart>();
        for (int index = 0; index < tierSheets.Count; index++)
        {
            var (thickness, deviation, sheets) = tierSheets[index];
            for (int piece = 0; piece < sheets.Count; piece++)
            {
                string role = sheets.Count > 1
                    ? $"tier {index + 1}/{tiers.Count} piece {piece + 1}/{sheets.Count}"
                    : $"tier {index + 1}/{tiers.Count}";
                var reading = PlanOfSheet(sheets[piece], thickness, deviation,
                    fixedThickness.HasValue, tol);
                if (reading.Plan is not { } plan)
                {
                    return Refuse(reading.Rejection ?? RoofRejection.NotASlab,
                        $"{role}: {reading.Rejection}: {reading.Detail}");
                }
                parts.Add(new RoofPart(plan, role));
            }
        }

        return RoofAnalysis.Assembly(parts);
    }

    /// <summary>
    /// One roof per sheet of every top plane, whatever height the planes sit at.
    /// </summary>
    public static RoofAnalysis PerPlane(IReadOnlyList<SolreLio.Face> faces,
        RoofTolerances tol, double? fixedThickness)
    {
        var (tops, refusal) = ReadTops(faces, tol, fixedThickness, oneBody: false);
        if (refusal is not null)
            return refusal;

        // Each top plane's faces split into the separate sheets they form.
        List<(TopPlane Top, IReadOnlyList<SolreLio.Face> Sheet)> pieces = [];
        foreach (var top in tops)
        {
            foreach (var sheet in RoofShell.Bodies(top.Members.Select(m => m.Face).ToList()))
                pieces.Add((top, sheet));
        }

        if (pieces.Count > tol.MaxPieces)
            return Refuse(RoofRejection.TooManyPieces,
                $"{pieces.Count} roofs, at most {tol.MaxPieces} allowed");

        var parts = new List<RoofPart>();
        for (int index = 0; index < pieces.Count; index++)
        {
            var (top, sheet) = pieces[index];
            string role = $"plane {index + 1}/{pieces.Count}";
            var reading = PlanOfPlane(sheet, top, fixedThickness is not null, tol);
            if (reading.Plan is not { } plan)
                return Refuse(reading.Rejection ?? RoofRejection.NotASlab,
                    $"{role}: {reading.Rejection}: {reading.Detail}");
            parts.Add(new RoofPart(plan, role));
        }

        return RoofAnalysis.Assembly(parts);
    }

    /// <summary>
    /// Reads one top plane's sheet. When the reading finds an unmatched top plane, the sheet is
    /// cut above its lowest point and the remainder read instead.
    /// </summary>
    private static RoofAnalysis PlanOfPlane(IReadOnlyList<SolreLio.Face> piece,
        TopPlane top, bool surface, RoofTolerances tol)
    {
        var whole = PlanOfSheet(piece, top.Thickness, 0, surface, tol);
        // Only an unmatched top plane leads to a cut. Any other refusal, or a success, is returned
        // as it is.
        if (whole.Rejection != RoofRejection.UnmatchedTopPlane)
            return whole;

        var cut = CutAboveLowestPoint(piece, top.Plane, out double depth);
        if (cut is null)
            return whole;

        var reading = PlanOfSheet(cut, top.Thickness, 0, surface, tol);
        // When the cut remainder is also refused, the cut height is added to that refusal's
        // detail. The refusal of the uncut sheet is dropped.
        return reading.Plan is not null
            ? reading
            : RoofAnalysis.Unsupported(reading.Rejection ?? RoofRejection.UnmatchedTopPlane,
                $"{reading.Detail} (cut level {Num(depth)} ft above its lowest point)");
    }

    /// <summary>
    /// Reads one sheet of roof: the top faces are closed into a slab of the given thickness and
    /// read with the piece tolerances. <paramref name="deviation"/> is recorded on the plan as
    /// its underside deviation unless the sheet is a surface.
    /// </summary>
    private static RoofAnalysis PlanOfSheet(IReadOnlyList<SolreLio.Face> top, double thickness,
        double deviation, bool surface, RoofTolerances tol)
    {
        var slab = RoofShell.CloseSheet(top, thickness, out string closeReason);
        if (slab is null)
            return Refuse(RoofRejection.NotASlab, "the top faces do not close into a slab: " + closeReason);

        var reading = RoofProcessor.Analyze(slab, tol with
        {
            TopMaxDegrees = PieceTopMaxDegrees,
            UndersideLimit = double.PositiveInfinity,
            MinInscribedWidth = 0,
            MinEaveLength = PieceEaveLength,
            InnerLoopsAsOpenings = true,
            PairByOverlap = true,
            MaxFaces = SlabFacesPerTopFace * tol.MaxAssemblyFaces
        });

        if (reading.Plan is not { } plan)
            return reading;

        return RoofAnalysis.Supported(Marked(plan, deviation, surface));
    }

    /// <summary>
    /// Records the deviation a sheet was held under, surface or solid, on its plan and every
    /// snapped plan under it.
    /// </summary>
    private static RoofPlan Marked(RoofPlan plan, double deviation, bool surface) => plan with
    {
        UndersideDeviation = surface ? 0 : deviation,
        SurfaceOnly = surface,
        Snapped = plan.Snapped is null ? null : Marked(plan.Snapped, deviation, surface)
    };

    /// <summary>
    /// Every top plane of the shape with its faces and thickness. A fixed thickness reads the
    /// faces as an open surface; otherwise each body is read as a closed slab. With
    /// <paramref name="oneBody"/> a shape of several bodies is refused.
    /// </summary>
    private static (List<TopPlane> Tops, RoofAnalysis? Refusal) ReadTops(
        IReadOnlyList<SolreLio.Face> faces, RoofTolerances tol, double? fixedThickness,
        bool oneBody)
    {
        var tops = new List<TopPlane>();
        if (fixedThickness is { } thickness)
            return (tops, ReadSurface(faces, tol, thickness, tops));

        var bodies = RoofShell.Bodies(faces);
        int total = bodies.Sum(body => body.Count);
        // The face limit counts only faces left in bodies after splitting, and it is checked
        // before the empty case.
        if (total > tol.MaxAssemblyFaces)
            return (tops, Refuse(RoofRejection.TooManyFaces,
                $"{total} faces, at most {tol.MaxAssemblyFaces} allowed"));

        if (bodies.Count == 0)
            return (tops, Refuse(RoofRejection.TooFewFaces,
                $"no face has any area, at least {tol.MinFaces} needed"));

        if (oneBody && bodies.Count > 1)
            return (tops, Refuse(RoofRejection.MultipleComponents,
                $"{bodies.Count} separate shells"));

        foreach (var body in bodies)
        {
            var refusal = ReadBody(body, tol, tops);
            if (refusal is { } reason)
                return (tops, reason);
        }

        return (tops, null);
    }

    /// <summary>
    /// The top planes of one closed body, appended to <paramref name="tops"/> on success.
    /// </summary>
    private static RoofAnalysis? ReadBody(IReadOnlyList<SolreLio.Face> body,
        RoofTolerances tol, List<TopPlane> tops)
    {
        var shell = RoofShell.Analyze(body);
        if (shell.FaceCount < tol.MinFaces)
            return Refuse(RoofRejection.TooFewFaces, $"{shell.FaceCount} face(s), "
                + $"at least {tol.MinFaces} needed");
        if (shell.NonManifoldEdges > 0)
            return Refuse(RoofRejection.NonManifold,
                $"{shell.NonManifoldEdges} edge(s) are shared by more than two faces");
        if (shell.InconsistentEdges > 0)
            return Refuse(RoofRejection.InconsistentWinding, $"{shell.InconsistentEdges} edge(s) "
                + "are used in the same direction by two faces");
        if (!shell.IsSealed)
            return Refuse(RoofRejection.NotSealed, "the faces leave "
                + Num(shell.AreaResidual) + " of " + Num(shell.TotalArea)
                + " square feet unclosed");

        var openings = RoofOpenings.Read(body, shell.Outward, PieceTopMaxDegrees);
        // When the openings cannot be read, the plain body faces are grouped instead, with any
        // opening faces included.
        var surfaces = openings.Rejection is null ? openings.SlabFaces : body;

        var planes = RoofPlanes.Group(surfaces, shell.Outward, PieceTopMaxDegrees);
        var topped = planes.Where(p => p.Class == RoofPlaneClass.Top).ToList();
        if (topped.Count == 0)
            return Refuse(RoofRejection.NoTopSurface,
                $"{planes.Count} plane(s), none a roof surface "
                + $"(up to {Num(PieceTopMaxDegrees)} degrees, facing up)");

        double unclassified = planes.Where(p => p.Class == RoofPlaneClass.Other).Sum(p => p.Area);
        if (unclassified > tol.OtherAreaRatio * shell.TotalArea)
            return Refuse(RoofRejection.UnclassifiedFaces, Num(unclassified) + " of "
                + Num(shell.TotalArea) + " square feet are neither a surface, a side nor an "
                + "underside");

        // From here on, plane and face indices refer to the surfaces list, which can differ from
        // the body faces.
        var pairs = RoofThickness.PairsOverlapping(planes, surfaces);

        double topArea = topped.Sum(p => p.Area);
        double undersideArea = planes.Where(p => p.Class == RoofPlaneClass.Underside).Sum(p => p.Area);

        // A sizeable top plane without a parallel underside is not part of a slab.
        var lying = pairs.FirstOrDefault(p => !p.Perpendicular.HasValue
            && p.Top.Area >= tol.MinPlaneShare * topArea);
        if (lying is not null)
            return Refuse(
                RoofRejection.NotASlab,
                $"a top plane sloping {Num(lying.Top.SlopeDegrees)} degrees ({Num(lying.Top.Area)} "
                + "square feet) has no underside parallel to it");

        // Nor is a sizeable underside that no top plane is paired with.
        var paired = new HashSet<object>(pairs.Where(p => p.Underside is not null)
                                              .Select(p => p.Underside), ReferenceEqualityComparer.Instance);
        var stranded = planes.FirstOrDefault(p => p.Class == RoofPlaneClass.Underside
            && p.Area >= tol.MinPlaneShare * undersideArea && !paired.Contains(p));
        if (stranded is not null)
        {
            return Refuse(RoofRejection.NotASlab,
                $"an underside sloping {Num(stranded.SlopeDegrees)} degrees ({Num(stranded.Area)} "
                + "square feet) lies under no top plane");
        }

        // Tops without a measured thickness take the area-weighted mean of the others.
        var capPairs = pairs.Where(p => p.Perpendicular.HasValue).ToList();
        if (capPairs.Count == 0)
            return Refuse(RoofRejection.NotASlab,
                "no top plane has an underside parallel to it");
        // The mean is weighted by area over only the planes that have a measured thickness.
        double mean = capPairs.Sum(p => p.Top.Area * p.Perpendicular!.Value)
            / capPairs.Sum(p => p.Top.Area);

        var detached = pairs.Select(p => new TopPlane(p.Top,
            p.Top.Faces.Select(index => (index, surfaces[index])).ToList(),
            p.Perpendicular ?? mean)).ToList();

        double volume = Math.Abs(shell.SignedVolume);
        double sweptVolume = detached.Sum(t => t.Plane.Area * t.Thickness);
        // The volume check is relative to the larger of the two volumes. With a ratio of 0.05, 100
        // against 94 cubic feet passes and 100 against 90 fails.
        if (Math.Abs(volume - sweptVolume) > tol.VolumeRatio * Math.Max(volume, sweptVolume))
            return Refuse(RoofRejection.VolumeMismatch, Num(volume) + " cubic feet against "
                + Num(sweptVolume) + " from the top area and the thickness");

        // The tops of this body are added only once every check has passed. A refused body adds
        // nothing, although bodies read earlier keep their tops.
        tops.AddRange(detached);
        return null;
    }

    /// <summary>
    /// The top planes of an open surface, each face turned to face up, every plane given the
    /// surface's fixed thickness.
    /// </summary>
    private static RoofAnalysis? ReadSurface(IReadOnlyList<SolreLio.Face> faces, RoofTolerances tol,
        double thickness, List<TopPlane> tops)
    {
        var oriented = new List<SolreLio.Face>(faces.Count);
        double area = 0;
        foreach (var face in faces)
        {
            var normal = RoofFaceMath.VectorArea(face);
            double length = RoofFaceMath.Length(normal);
            // Faces with fewer than three corners or almost no area are dropped before counting.
            // They add neither to the area nor to the face limit.
            if (face.Vertices.Count < 3 || length < 1e-6)
                continue;

            area += length;
            // Faces pointing down are reversed, so every face of an open surface counts as facing
            // up no matter how it was wound.
            oriented.Add(normal.Z < 0 ? face with { Vertices = Enumerable.Reverse(face.Vertices).ToList() } : face);
        }

        if (oriented.Count > tol.MaxAssemblyFaces)
            return Refuse(RoofRejection.TooManyFaces,
                $"{oriented.Count} faces, at most {tol.MaxAssemblyFaces} allowed");

        // An outward side of 1 treats every face as already pointing out, which holds once the
        // faces above are turned up.
        var planes = RoofPlanes.Group(oriented, 1, PieceTopMaxDegrees);
        var topped = planes.Where(p => p.Class == RoofPlaneClass.Top).ToList();
        if (topped.Count == 0)
            return Refuse(RoofRejection.NoTopSurface,
                $"{planes.Count} plane(s), none a roof surface "
                + $"(up to {Num(PieceTopMaxDegrees)} degrees, facing up)");

        double unclassified = planes.Where(p => p.Class == RoofPlaneClass.Other).Sum(p => p.Area);
        if (unclassified > tol.OtherAreaRatio * area)
            return Refuse(RoofRejection.UnclassifiedFaces, Num(unclassified)
                + " of " + Num(area) + " square feet are neither a surface nor a side");

        // Each member keeps its index into the reoriented list, not into the faces that were
        // passed in.
        tops.AddRange(topped.Select(plane => new TopPlane(plane,
            plane.Faces.Select(index => (index, oriented[index])).ToList(), thickness)));
        return null;
    }

    /// <summary>
    /// The part of <paramref name="piece"/> uphill of a cut across the slope of
    /// <paramref name="plane"/>. The cut starts <see cref="CutFirst"/> above the lowest corner
    /// and grows by <see cref="CutGrowth"/> up to half the piece's reach. The first cut whose
    /// line spans at least <see cref="MinChord"/> is returned, with its height in
    /// <paramref name="depth"/>. Null when the plane is level, a face has holes, a cut removes
    /// more than <see cref="MaxCutShare"/> of the plan area, or no cut fits.
    /// </summary>
    private static List<SolreLio.Face>? CutAboveLowestPoint(IReadOnlyList<SolreLio.Face> piece,
        RoofPlane plane, out double depth)
    {
        depth = 0;
        var horizontal = Math.Sqrt(plane.Normal.X * plane.Normal.X + plane.Normal.Y * plane.Normal.Y);
        // A level plane has no uphill direction, and faces with holes cannot be cut corner by
        // corner, so neither is cut.
        if (horizontal < 1e-9 || piece.Any(face => face.Holes.Count > 0))
            return null;

        // The uphill direction is the plane normal's horizontal part reversed and made unit
        // length: a normal of (0.6, 0, 0.8) gives (-1, 0) as up.
        double upX = -plane.Normal.X / horizontal;
        double upY = -plane.Normal.Y / horizontal;

        var corners = piece.SelectMany(face => face.Vertices).ToList();
        var lowest = corners.MinBy(vertex => vertex.Z);

        double Uphill(Vector3 point) => (point.X - lowest.X) * upX + (point.Y - lowest.Y) * upY;
        // Across is measured from the origin rather than from the lowest corner. Only differences
        // of it are used, so the offset cancels.
        double Across(Vector3 point) => -point.X * upY + point.Y * upX;

        double reach = corners.Max(Uphill);
        // The plan area is the sum of each face's vertical vector area, so faces that overlap in
        // plan are counted twice.
        double within = piece.Sum(face => Math.Abs(RoofFaceMath.VectorArea(face).Z));

        // The cuts run 0.01, 0.015, 0.0225 and so on, each 1.5 times the last, and stop before
        // half the piece's reach. A piece reaching less than 0.02 gets no cut at all.
        for (double cut = CutFirst; cut < reach / 2; cut *= CutGrowth)
        {
            var below = new List<SolreLio.Face>();
            double rise = double.PositiveInfinity, fall = double.NegativeInfinity;
            foreach (var face in piece)
            {
                var kept = KeepUphill(face.Vertices, Uphill, cut);
                if (kept.Count < 3)
                    continue;

                var part = new SolreLio.Face(kept, new List<SolreLio.FaceHole>(), null, null);
                if (RoofFaceMath.Length(RoofFaceMath.VectorArea(part)) < 1e-6)
                    continue;

                below.Add(part);
                // Corners lying on the cut line, found either by crossing or by sitting there,
                // give the width the cut spans across the slope.
                foreach (var corner in kept.Where(corner => Math.Abs(Uphill(corner) - cut) <= OnCutLine))
                {
                    rise = Math.Min(rise, Across(corner));
                    fall = Math.Max(fall, Across(corner));
                }
            }

            // The plan area lost to the cut is checked before the chord, so a cut that removes
            // more than one hundredth of the plan ends the search even if a longer chord would
            // come later.
            if (within - below.Sum(face => Math.Abs(RoofFaceMath.VectorArea(face).Z))
                    > MaxCutShare * within)
                return null;

            // The chord is the spread across the slope of the corners on the cut line. Only
            // corners that came out of the cut or sit within OnCutLine of it count, so a cut that
            // crosses the sheet only at a point never qualifies.
            if (below.Count > 0 && fall - rise >= MinChord)
            {
                depth = cut;
                return below;
            }
        }
        return null;
    }

    /// <summary>
    /// The part of a loop at least <paramref name="depth"/> uphill, with the points where its
    /// edges cross that height.
    /// </summary>
    private static List<Vector3> KeepUphill(IReadOnlyList<Vector3> loop,
        Func<Vector3, double> uphill, double depth)
    {
        var kept = new List<Vector3>();
        for (int index = 0; index < loop.Count; index++)
        {
            var current = loop[index];
            var next = loop[(index + 1) % loop.Count];
            double here = uphill(current) - depth;
            double there = uphill(next) - depth;
            if (here >= 0)
                Add(kept, current);
            // A corner exactly at the cut counts as kept, so an edge that only touches the cut
            // adds no second point.
            if (here >= 0 != there >= 0)
            {
                // The crossing lies where the height above the cut reaches zero: with 0.3 above at
                // this corner and 0.1 below at the next, the share is 0.3 / 0.4 = 0.75 of the way
                // along the edge. The two signs differ here, so the divisor is never zero.
                double share = here / (here - there);
                Add(kept, new Vector3(current.X + (next.X - current.X) * share,
                    current.Y + (next.Y - current.Y) * share,
                    current.Z + (next.Z - current.Z) * share));
            }
        }

        // A crossing can land on the first kept corner when the loop wraps, and that closing
        // repeat is dropped so the loop stays open.
        if (kept.Count > 1 && RoofFaceMath.Length(kept[0] - kept[^1]) < 1e-9)
            kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    /// <summary>
    /// Appends a point unless it repeats the last one.
    /// </summary>
    private static void Add(List<Vector3> points, Vector3 point)
    {
        if (points.Count == 0 || RoofFaceMath.Length(points[^1] - point) >= 1e-9)
            points.Add(point);
    }

    private static RoofAnalysis Refuse(RoofRejection reason, string detail) =>
        RoofAnalysis.Unsupported(reason, detail);

    private static string Num(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A top plane, its faces with their original indices, and the thickness under it.
    /// </summary>
    private sealed record TopPlane(
        RoofPlane Plane,
        IReadOnlyList<(int Index, SolreLio.Face Face)> Members,
        double Thickness);
}
