using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Wall = Autodesk.Revit.DB.Wall;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;
using AffineTransform3 = Tekla.Common.Geometry.AffineTransform3;
using Geometry3D = Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.Geometry3D;
using Vector3 = Tekla.Common.Geometry.Vector3;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Diagnostics;

internal static class HostingDiagnostics
{
    // --- Session state (reset per import by BeginSession) -----------------
    private static int s_openingsSeen;
    private static int s_openingsMatched;
    private static int s_openingsUnmatched;
    private static int s_hostedPlacementsRequested;
    private static int s_hostedPlacementsAlive;

    // The Family Opening outcome counters.
    private static int s_openingsCut;
    private static int s_openingsFallback;
    private static int s_openingsSkipped;
    private static int s_openingsLost;

    // The audit record of the opening currently being placed. Set by
    // BeginOpening / cleared by EndOpening.
    private static OpeningAudit s_currentAudit;

    // Every opening of the import, kept so a summary can be written
    // once placement has finished. Bounded by the model (one record per
    // opening), not by anything that grows while a diagnostic runs.
    private static readonly List<OpeningAudit> s_audits = new();

    // Each placed placeholder wall, by id, with the corners and elevation it
    // was *asked* to have. The real question for host resolution is how far
    // Revit moves the wall before its levels / wall-join cleanup runs.
    private static readonly Dictionary<long, RequestedWall> s_requestedWalls = new();
    private sealed record RequestedWall(
        long Id,
        string EntityName,
        XYZ Start,
        XYZ End,
        double BaseZ,
        double Height,
        double Thickness)
    {
    }

    // Millimetres per foot: Revit measures in imperial feet while everything
    // else in this file is reasoned about in millimetres.
    private const double FeetToMm = UnitConversion.MillimetresPerFoot;

    private const int MaxNearestHolesLogged = 5;

    // 5 mm: placement errors above this are reported as beyond tolerance.
    private const double AuditToleranceFt = 0.016404199475065617;
    private const int AuditWorstLogged = 10;

    // 1 mm: a sill read back from Revit further off than this is reported.
    private const double SillToleranceFt = 0.0032808398950131233;

    /// <summary>
    ///     Reset the per-import counters. Called at the start of the transaction so the
    ///     counters describe one import only.
    /// </summary>
    public static void BeginSession(Document document)
    {
        s_openingsSeen = 0;
        s_openingsMatched = 0;
        s_openingsUnmatched = 0;
        s_hostedPlacementsRequested = 0;
        s_hostedPlacementsAlive = 0;
        s_openingsCut = 0;
        s_openingsFallback = 0;
        s_openingsSkipped = 0;
        s_openingsLost = 0;
        s_currentAudit = null;
        s_audits.Clear();

        s_requestedWalls.Clear();

        Log.Info("Host resolution: import started.");
        // Taken before anything is created, so later inventories can be compared with this count.
        LogDocumentWallInventory(document, "before import");
    }

    /// <summary>
    ///     End-of-import summary of the per-import counters. Call right after
    ///     placement has finished, before anything might fail.
    /// </summary>
    public static void LogSessionCounters(string phase)
    {
        // Deliberately not wrapped in Safe.
        Log.Info(
            $"Openings [{phase}]: {s_openingsSeen} seen, {s_openingsMatched} hosted, " +
            $"{s_openingsUnmatched} unhosted; {s_hostedPlacementsRequested} placements requested, " +
            $"{s_hostedPlacementsAlive} still in the model; {s_openingsCut} opening(s) cut into walls " +
            $"directly; {s_openingsFallback} fell back to freeform, {s_openingsSkipped} skipped, " +
            $"{s_openingsLost} lost");
    }

    // === Opening audit (see OpeningAudit) =============================================

    /// <summary>
    ///     Start recording the current opening.
    /// </summary>
    public static OpeningAudit BeginOpening(string kind, int entityId, string name)
    {
        // Replaces any audit still open without publishing it; EndOpening must be called first for
        // that audit to be kept.
        return s_currentAudit = new OpeningAudit(kind, entityId, name);
    }

    /// <summary>
    ///     Close the current opening and publish it, with whatever the
    ///     earlier steps managed to record.
    /// </summary>
    public static void EndOpening()
    {
        // Taking the audit and clearing the field before anything else means the next BeginOpening
        // starts clean even when this call is made twice; the second call finds null and returns.
        OpeningAudit audit = s_currentAudit;
        s_currentAudit = null;

        if (audit == null)
        {
            return;
        }

        // The audit is published under Safe, but s_currentAudit is already cleared above, so a
        // throw while adding or logging still leaves no stale audit for the next opening.
        Safe(() =>
        {
            s_audits.Add(audit);
            Log.Info(audit.ToLogLine());
        });
    }

    /// <summary>Which way this opening is being placed: hosted / freeform / cut-only.</summary>
    public static void NoteStrategy(string strategy)
    {
        if (s_currentAudit != null)
        {
            s_currentAudit.Strategy = strategy;
        }
    }

    /// <summary>How the hosted instance's axes sit against its wall.</summary>
    public static void NoteHostedFrame(string outcome)
    {
        if (s_currentAudit != null)
        {
            s_currentAudit.Frame = outcome;
        }
    }

    /// <summary>The host wall, its height range and the height range of the cut profile.</summary>
    public static void NoteHost(Wall hostWall, IReadOnlyList<Vector3> cutProfile)
    {
        OpeningAudit audit = s_currentAudit;

        if (audit == null || hostWall == null)
        {
            return;
        }

        Safe(() =>
        {
            audit.HostWallId = hostWall.Id.Value;

            (double zLow, double zHigh) z = TryGetZRange(hostWall);
            if (!double.IsNaN(z.zLow))
            {
                audit.HostWallZ = z;
            }

            if (cutProfile is { Count: > 0 })
            {
                audit.CutZ = (cutProfile.Min(p => p.Z), cutProfile.Max(p => p.Z));
            }
        });
    }

    /// <summary>An opening that is not placed at all (empty geometry, nothing to host).</summary>
    public static void NoteSkipped(OpeningAudit audit, string note)
    {
        audit.Outcome = "skipped";
        audit.Note = note;
        s_openingsSkipped++;
    }

    /// <summary>A wall hosting was expected but a freeform instance was placed instead.</summary>
    public static void NoteFallback(OpeningAudit audit, string note)
    {
        audit.Outcome = "freeform-after-failed-hosting";
        audit.Note = note;
        s_openingsFallback++;
    }

    /// <summary>An opening that is placed nowhere in the host.</summary>
    public static void NoteLost(OpeningAudit audit, string note = null)
    {
        audit.Outcome = "lost";

        if (note != null)
        {
            audit.Note = note;
        }

        s_openingsLost++;
    }

    /// <summary>
    ///     Record a placement that threw, without overwriting a decision that was
    ///     already reached (a throw after the opening was accepted is still "hosted").
    /// </summary>
    public static void NoteLostByException(OpeningAudit audit, Exception exception)
    {
        Safe(() =>
        {
            // A throw after a decision was recorded keeps that decision: "hosted", "lost" and
            // "skipped" are final. Only an undecided or fallback outcome is turned into "lost".
            if (audit.Outcome is "hosted" or "lost" or "skipped")
            {
                return;
            }

            // NoteLost increments s_openingsLost, so this path is counted exactly once per audit
            // because the guard above returns when the outcome is already "lost".
            NoteLost(audit, "the placement threw " + exception.GetType().Name + ": " + exception.Message);
        });
    }

    /// <summary>Summary line: counts per outcome, then a few worst-case lines.</summary>
    public static void LogAuditSummary(string phase)
    {
        Safe(() =>
        {
            IEnumerable<string> byOutcome = s_audits
                .GroupBy(a => a.Outcome)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"{g.Key}={g.Count()}");

            // Only audits with a measured placement error enter the statistics; worstFt is 0 when
            // none do, which prints "max=0.0mm" rather than failing on Max of an empty list.
            List<OpeningAudit> hosted = s_audits.Where(a => a.PlacementErrorFt != null).ToList();
            List<OpeningAudit> beyondTolerance =
                hosted.Where(a => a.PlacementErrorFt.Value > AuditToleranceFt).ToList();
            // Errors are stored in feet and shown in millimetres: 0.0164 ft × 304.8 = 5.0 mm, the
            // tolerance printed as "above 5mm".
            double worstFt = hosted.Count == 0 ? 0.0 : hosted.Max(a => a.PlacementErrorFt.Value);

            Log.Info(
                Inv($"[AUDIT] Openings [{phase}]: total={s_audits.Count} {string.Join(" ", byOutcome)}; ") +
                Inv($"placement error measured on {hosted.Count}: max={worstFt * FeetToMm:F1}mm, ") +
                Inv($"above {AuditToleranceFt * FeetToMm:F0}mm={beyondTolerance.Count}"));

            List<string> framed = s_audits
                .Where(a => !string.IsNullOrEmpty(a.Frame))
                .GroupBy(a => a.Frame, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"{g.Key}={g.Count()}")
                .ToList();

            if (framed.Count > 0)
            {
                Log.Info("[AUDIT] Hosted instances' axes against their walls [" + phase + "]: " +
                         string.Join(" ", framed));
            }

            // The sills the hosted Window instances were placed at.
            List<OpeningAudit> sillAudits = s_audits
                .Where(a => a.Sill != null && a.Outcome == "hosted")
                .ToList();

            if (sillAudits.Count > 0)
            {
                int fromSill = sillAudits.Count(a => a.Sill.Source == SillHeightSource.Property);

                Log.Info(
                    $"[SILL] Hosted window sill heights [{phase}]: {fromSill} of {sillAudits.Count} taken " +
                    $"from the source's Sill Height, {sillAudits.Count - fromSill} from the geometry " +
                    $"(no usable Sill Height on the source window)");
            }

            // At most AuditWorstLogged lines, largest error first, drawn only from those above
            // tolerance.
            foreach (OpeningAudit worst in beyondTolerance
                         .OrderByDescending(a => a.PlacementErrorFt.Value)
                         .Take(AuditWorstLogged))
            {
                Log.Info(
                    Inv($"[AUDIT]   worst: {worst.Kind} id={worst.EntityId} name='{worst.Name}' ") +
                    Inv($"errorMm={worst.PlacementErrorFt.Value * FeetToMm:F1} outcome={worst.Outcome}"));
            }

            if (beyondTolerance.Count > 0)
            {
                // Say what is NOT in the error, because "error" otherwise reads as "shape was wrong".
                Log.Info(Inv($"[AUDIT]   placement error = distance between the centre of the placed content (hosted: the solids it draws; freeform: Revit's box) and the centre of the element's extent. The extent includes non-solid parts such as door swing arcs, so a door with an arc can read off by up to the arc's size."));
            }
        });
    }

    // === Placeholder walls: asked for against what Revit made of them ==========

    public static void NoteWallRequested(
        long wallId,
        string entityName,
        XYZ start,
        XYZ end,
        double baseZ,
        double height,
        double thickness)
    {
        // Keyed by wall id, so a second request for the same id replaces the first and the audit
        // compares against the latest ask.
        s_requestedWalls[wallId] = new RequestedWall(wallId, entityName, start, end, baseZ, height, thickness);
    }

    /// <summary>
    ///     Compare every wall this import created with what it was asked to be, and log the
    ///     ones whose ends Revit moved.
    /// </summary>
    public static void LogWallAudit(Document document, string phase)
    {
        Safe(() =>
        {
            int movedCount = 0;
            double largestMoveFt = 0.0;

            foreach (RequestedWall request in s_requestedWalls.Values.OrderBy(r => r.Id))
            {
                Wall wall = document.GetElement(new ElementId(request.Id)) as Wall;

                // A requested wall that Revit deleted or merged is reported but not counted as
                // moved, and the summary total still includes it.
                if (wall == null || !wall.IsValidObject)
                {
                    Log.Info($"[WALL] id={request.Id} entity='{request.EntityName}' is no longer in the document");
                    continue;
                }

                (XYZ Start, XYZ End)? axis = TryGetAxis(wall);
                (double Low, double High) z = TryGetZRange(wall);
                // PlanDistance ignores Z, so a wall Revit only raised or lowered is not reported
                // as moved here; its base and top appear only on the line of a wall moved in plan.
                double startMoved = axis == null ? double.NaN : PlanDistance(axis.Value.Start, request.Start);
                double endMoved = axis == null ? double.NaN : PlanDistance(axis.Value.End, request.End);
                double moved = Math.Max(
                    double.IsNaN(startMoved) ? 0.0 : startMoved,
                    double.IsNaN(endMoved) ? 0.0 : endMoved);

                // 0.001 ft is about 0.3 mm; ends moved less than that are treated as unmoved. A
                // wall whose axis cannot be read counts as moved by 0 because NaN distances are
                // taken as 0.
                if (moved > 0.001)
                {
                    movedCount++;
                    largestMoveFt = Math.Max(largestMoveFt, moved);

                    Log.Info(
                        Inv($"[WALL] id={request.Id} entity='{request.EntityName}' base={z.Low:F3} top={z.High:F3} ") +
                        Inv($"baseAsked={request.BaseZ:F3} heightAsked={request.Height:F3} ") +
                        Inv($"widthMm={SafeWidth(wall) * FeetToMm:F0} widthAskedMm={request.Thickness * FeetToMm:F0} ") +
                        Inv($"startMovedMm={startMoved * FeetToMm:F1} endMovedMm={endMoved * FeetToMm:F1}"));
                }
            }

            Log.Info(
                Inv($"[WALL] summary [{phase}]: {s_requestedWalls.Count} wall(s) created by this import, ") +
                Inv($"{movedCount} with an end moved by Revit, largest move {largestMoveFt * FeetToMm:F1}mm"));
        });
    }

    // === Wrappers around the registry probe family ===========================

    public static void LogOpeningLookup(
        string kind,
        string elementName,
        List<Vector3> worldBoundary,
        Vector3 queryCentroid,
        bool matched,
        ElementId matchedWallId,
        IReadOnlyList<WallCandidate> candidates = null)
    {
        Safe(() =>
        {
            s_openingsSeen++;
            if (matched)
            {
                s_openingsMatched++;
            }
            else
            {
                s_openingsUnmatched++;
            }

            // Fewer than 3 points cannot define a polygon, so area and normal are skipped; the
            // seen/matched counters above are still incremented first so every lookup is counted.
            if (worldBoundary == null || worldBoundary.Count < 3)
            {
                string n = worldBoundary == null ? "null" : worldBoundary.Count.ToString();
                Log.Info("  its boundary is unusable: " + n + " point(s)");
                return;
            }

            // A collinear boundary yields XYZ.Zero here, which is stored on the audit as a zero
            // normal rather than failing.
            XYZ n2 = ComputeNewellNormal(worldBoundary);

            if (s_currentAudit != null)
            {
                s_currentAudit.BoundaryAreaFt2 = Geometry3D.PolygonArea3D(worldBoundary);
                s_currentAudit.BoundaryNormal = new Vector3(n2.X, n2.Y, n2.Z);
            }

            if (candidates != null)
            {
                LogMatcherVerdict(worldBoundary, matched, matchedWallId, candidates);
            }
        });
    }

    /// <summary>
    ///     Compare the new host matcher's pick for this opening with the registry's, and log
    ///     it when the two do not agree. When the matcher finds nothing, the nearest wall is
    ///     kept on the current audit instead.
    /// </summary>
    private static void LogMatcherVerdict(
        List<Vector3> worldBoundary, bool matched, ElementId matchedWallId, IReadOnlyList<WallCandidate> candidates)
    {
        // The opening's own axis-aligned extent, when the audit has one.
        IReadOnlyList<Vector3> corners = s_currentAudit?.ExtentCorners;

        // Prefers the audit's axis-aligned extent; otherwise the footprint is built from the
        // boundary, with its centre as the plain average of the points, not the area centroid.
        // Four corners at x = 0, 0, 2, 2 give centre x = 1.
        OpeningFootprint footprint = corners is { Count: > 0 }
            ? OpeningFootprint.FromExtent(corners)
            : new OpeningFootprint(
                new Vector3(worldBoundary.Average(p => p.X), worldBoundary.Average(p => p.Y), worldBoundary.Average(p => p.Z)),
                new Vector3(worldBoundary.Min(p => p.X), worldBoundary.Min(p => p.Y), worldBoundary.Min(p => p.Z)),
                new Vector3(worldBoundary.Max(p => p.X), worldBoundary.Max(p => p.Y), worldBoundary.Max(p => p.Z)));

        HostWallMatch best = HostWallMatcher.FindBest(footprint, candidates);

        // With no host chosen, the nearest wall is kept for the audit line and nothing is logged
        // here.
        if (best == null)
        {
            NearestWall nearest = HostWallMatcher.FindNearest(footprint, candidates);

            if (s_currentAudit != null)
            {
                s_currentAudit.Nearest = nearest;
            }

            return;
        }

        string ourDecisionDescription;
        if (matched)
        {
            // matchedWallId may be null; the null-conditional then yields a null Value, which
            // never equals a wall id, so the result reads as a disagreement.
            ourDecisionDescription = best.Wall.Id == matchedWallId?.Value
                ? "agrees with the registry"
                : $"differs from the registry, which chose wall {matchedWallId}";
        }
        else
        {
            ourDecisionDescription = "registry found nothing (this opening is freeform today)";
        }

        string line =
            $"  matcher: would host in wall {best.Wall.Id} " +
            $"(thickness={best.Wall.Thickness * FeetToMm:F0}mm, lateral={best.Lateral:F4}ft, " +
            $"provenance={best.Wall.HasImporterProvenance}, " +
            $"anchor=({best.Anchor.X:F3},{best.Anchor.Y:F3},{best.Anchor.Z:F3})) — " +
            ourDecisionDescription;

        // Logged only when the matcher does not agree with the registry.
        if (!matched || best.Wall.Id != matchedWallId?.Value)
        {
            Log.Info(line);
        }
    }

    public static void LogRegistryMiss(
        string kind,
        HoleRegistryBase registry,
        Vector3 queryCentroid)
    {
        Safe(() =>
        {
            // An empty registry has no holes to list, so no lookup is made.
            if (registry.HoleCount == 0)
            {
                return;
            }

            var nearest = registry.FindNearestHoles(queryCentroid, MaxNearestHolesLogged).ToList();
        });
    }

    public static void LogDocumentWallInventory(Document document, string phase)
    {
        Safe(() =>
        {
            using var collector = new FilteredElementCollector(document);
            List<Wall> walls = collector.OfClass(typeof(Wall)).Cast<Wall>().ToList();

            int importerCreated = walls.Count(IsMarkedAsImported);
            Log.Info(
                $"Walls in document [{phase}]: {walls.Count} total, " +
                $"{importerCreated} created by a SolreLio import, " +
                $"{walls.Count - importerCreated} pre-existing");
        });
    }

    public static string DescribeWall(Document document, Wall wall)
    {
        try
        {
            WallType wallType = wall.WallType;
            string wallKind = wallType != null ? wallType.Kind.ToString() : "?";
            string wallTypeName = wallType != null ? wallType.Name : "?";
            double width = SafeWidth(wall);
            (double zLow, double zHigh) z = TryGetZRange(wall);

            (XYZ Start, XYZ End)? axis = TryGetAxis(wall);
            string curveText = CurveText(wall);
            string axisText = axis == null
                ? "location=non-linear"
                : $"{curveText}start=({axis.Value.Start.X:F3},{axis.Value.Start.Y:F3},{axis.Value.Start.Z:F3}) " +
                  $"end=({axis.Value.End.X:F3},{axis.Value.End.Y:F3},{axis.Value.End.Z:F3}) " +
                  $"len={axis.Value.Start.DistanceTo(axis.Value.End):F3}ft";

            Level level = document.GetElement(wall.LevelId) as Level;
            // NaN when the wall's level cannot be found, which formats as "NaN" in the line.
            double levelZ = level?.ProjectElevation ?? double.NaN;

            XYZ orientation = TryGetOrientation(wall);
            // GroupId compared against the invalid id, since an ungrouped element reports
            // InvalidElementId rather than null.
            bool inGroup = wall.GroupId is not null && wall.GroupId != ElementId.InvalidElementId;

            string importMarker = ReadImportMarker(wall);

            return
                $"wall {wall.Id} kind={wallKind} type='{wallTypeName}' " +
                $"width={width:F4}ft ({width * FeetToMm:F0}mm) {axisText} " +
                $"z=[{z.zLow:F3},{z.zHigh:F3}] level='{level?.Name ?? "?"}' levelElev={levelZ:F3} " +
                $"orientation=({orientation.X:F3},{orientation.Y:F3},{orientation.Z:F3}) " +
                $"flipped={wall.Flipped} grouped={inGroup} importMarker={importMarker}";
        }
        catch (Exception ex)
        {
            return $"wall could not be described: {ex.Message}";
        }
    }

    public static void LogWallCreated(
        Document document,
        Wall wall,
        WallSegment segment,
        AffineTransform3 placement,
        string wallTypeName,
        (XYZ Start, XYZ End)? requestedEnds = null)
    {
        Safe(() =>
        {
            // The scale of 1.0 keeps domain units unchanged; the ends are compared in Revit feet
            // against the wall's Curve.
            var transform = DomainToRevitMapper.ToTransform(placement, 1.0);
            XYZ revitStart = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.Start));
            XYZ revitEnd = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.End));

            long wallId = wall.Id.Value;

            string marker = ReadImportMarker(wall);
            // Without explicit requested ends the asked ends are the segment mapped through the
            // placement, i.e. the same ends the wall was built from.
            XYZ askedStart = requestedEnds?.Start ?? revitStart;
            XYZ askedEnd = requestedEnds?.End ?? revitEnd;

            NoteWallRequested(
                wallId,
                marker,
                askedStart,
                askedEnd,
                baseZ: WallBase.LowestZ(segment.Start, segment.Height, placement),
                height: segment.Height,
                thickness: segment.Thickness);
        });
    }

    // One opening cut into a wall directly.
    public static void CountOpeningCut()
    {
        s_openingsCut++;
    }

    // === Family-opening placement: the failure Revit reports ==========

    /// <summary>
    ///     Written before an Opening is created: the extent of the host wall the profile is
    ///     to be cut into.
    /// </summary>
    public static void LogFamilyOpeningAttempt(Wall placeholderWall, IReadOnlyList<XYZ> profile)
    {
        Safe(() =>
        {
            if (profile == null || profile.Count < 3)
            {
                return;
            }

            BoundingBoxXYZ hostBox = placeholderWall.get_BoundingBox(null);

            if (hostBox != null)
            {
                Log.Info(
                    $"body x=[{hostBox.Min.X:F3},{hostBox.Max.X:F3}] " +
                    $"y=[{hostBox.Min.Y:F3},{hostBox.Max.Y:F3}] " +
                    $"z=[{hostBox.Min.Z:F3},{hostBox.Max.Z:F3}]");
            }
        });
    }

    public static void LogFamilyOpeningResult(Opening opening)
    {
        Safe(() =>
        {
            if (opening == null)
            {
                Log.Info("  Revit returned no in-family opening");
                return;
            }

            BoundingBoxXYZ bbox = opening.get_BoundingBox(null);

            if (bbox != null)
            {
                Log.Info(
                    $"bbox x=[{bbox.Min.X:F3},{bbox.Max.X:F3}] " +
                    $"y=[{bbox.Min.Y:F3},{bbox.Max.Y:F3}] " +
                    $"z=[{bbox.Min.Z:F3},{bbox.Max.Z:F3}]");
            }
        });
    }

    public static void LogHostedPlacementResult(
        Document document, Wall requestedHost, ElementId instanceId, XYZ requestedLocation)
    {
        Safe(() =>
        {
            s_hostedPlacementsRequested++;

            // Counted as requested before the checks, so requested minus alive is the number of
            // placements that failed or disappeared.
            if (instanceId == null || instanceId == ElementId.InvalidElementId)
            {
                Log.Info(
                    $"Placement failed on wall {requestedHost?.Id} at " +
                    $"({requestedLocation.X:F3},{requestedLocation.Y:F3},{requestedLocation.Z:F3})");
                return;
            }

            // If this comes back null and yet no exception was thrown, the instance was
            // removed again before the transaction ended.
            if (document.GetElement(instanceId) is not FamilyInstance created)
            {
                Log.Info(
                    $"Placement {instanceId} was removed by Revit during the transaction " +
                    $"(requested wall {requestedHost?.Id})");
                return;
            }

            s_hostedPlacementsAlive++;
            // Instances not placed by a point have no location to compare; the snap distance is
            // then left unset.
            XYZ actual = (created.Location as LocationPoint)?.Point;

            if (actual != null)
            {
                Log.Info(
                    $"actual=({actual.X:F3},{actual.Y:F3},{actual.Z:F3}) " +
                    $"delta={requestedLocation.DistanceTo(actual):F4}ft");
            }

            if (s_currentAudit != null)
            {
                s_currentAudit.RevitId = instanceId.Value;

                if (actual != null)
                {
                    s_currentAudit.SnapFt = requestedLocation.DistanceTo(actual);
                }

                ReadBackBox(created, s_currentAudit, hosted: true);

                // Only windows get the sill read-back; Kind is compared ordinally against
                // "Window".
                if (s_currentAudit.Kind == "Window")
                {
                    ReadBackSill(created, s_currentAudit);
                }
            }
        });
    }

    /// <summary>
    ///     Confirm that what was asked for is what the instance has, as Revit measures it -
    ///     the Sill Height parameter of a placed window, in particular. The placement itself is
    ///     by location, not by that parameter; this confirms Revit has not altered the value.
    /// </summary>
    private static void ReadBackSill(FamilyInstance instance, OpeningAudit audit)
    {
        Parameter parameter = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);

        // Older or non-window families may lack the parameter or store it as another type; the
        // read-back is then skipped silently.
        if (parameter == null || parameter.StorageType != StorageType.Double)
        {
            return;
        }

        double revitFt = parameter.AsDouble();
        audit.SillRevitFt = revitFt;

        // Only warns when an expected sill was recorded; the value read back is stored either way.
        if (audit.SillExpectedFt is { } expectedFt && Math.Abs(revitFt - expectedFt) > SillToleranceFt)
        {
            // A mismatch here means the placement Z is no longer the opening's lower
            // boundary on screen, even though the solids are right.
            Log.Warning(Inv($"[SILL] Window '{audit.Name}': Revit reports a Sill Height of {revitFt * FeetToMm:F0}mm, but {expectedFt * FeetToMm:F0}mm was asked for"));
        }
    }

    /// <summary>
    ///     A freeform placement has no solids to draw, so Revit's own bounding box of the
    ///     placed instance is the audit's reading of it. Without a current audit this is a no-op.
    /// </summary>
    public static void RecordFreeformPlacement(Document document, ElementId instanceId)
    {
        Safe(() =>
        {
            if (s_currentAudit == null || instanceId == null || instanceId == ElementId.InvalidElementId)
            {
                return;
            }

            if (document.GetElement(instanceId) is not FamilyInstance created)
            {
                return;
            }

            s_currentAudit.RevitId = instanceId.Value;
            ReadBackBox(created, s_currentAudit, hosted: false);
        });
    }

    /// <summary>
    ///     Compare the placed content (hosted: the solids it draws; freeform: Revit's box) with
    ///     the element's extent, and record the centre and size differences on the audit.
    /// </summary>
    private static void ReadBackBox(FamilyInstance instance, OpeningAudit audit, bool hosted)
    {
        if (audit.Extent is not { } extent)
        {
            return;
        }

        BoundingBoxXYZ box = instance.get_BoundingBox(null);
        (XYZ Min, XYZ Max)? placed = null;

        // A hosted instance is measured by the solids it draws, a freeform one by Revit's box; a
        // hosted instance that draws no solid leaves both errors unset.
        if (hosted)
        {
            (XYZ Min, XYZ Max, int Solids)? drawn = DrawnSolids(instance);
            if (drawn != null)
            {
                placed = (drawn.Value.Min, drawn.Value.Max);
            }
        }
        else if (box != null)
        {
            placed = (box.Min, box.Max);
        }

        if (placed is not { } content)
        {
            return;
        }

        Vector3 extentMin = extent.Item1;
        Vector3 extentMax = extent.Item2;

        var placedCentre = new XYZ(
            (content.Min.X + content.Max.X) / 2.0,
            (content.Min.Y + content.Max.Y) / 2.0,
            (content.Min.Z + content.Max.Z) / 2.0);
        // The expected centre is lifted by SillShiftFt when one was recorded, so a window
        // deliberately placed at its sill is not counted as off by that shift.
        var expectedCentre = new XYZ(
            (extentMin.X + extentMax.X) / 2.0,
            (extentMin.Y + extentMax.Y) / 2.0,
            (extentMin.Z + extentMax.Z) / 2.0 + audit.SillShiftFt.GetValueOrDefault());

        audit.CentreErrorFt = placedCentre.DistanceTo(expectedCentre);
        // The size error is the largest per-axis difference in extent, not a diagonal: a width off
        // by 2 mm and height by 5 mm give 5 mm.
        audit.SizeErrorFt = Math.Max(
            Math.Abs(content.Max.X - content.Min.X - (extentMax.X - extentMin.X)),
            Math.Max(
                Math.Abs(content.Max.Y - content.Min.Y - (extentMax.Y - extentMin.Y)),
                Math.Abs(content.Max.Z - content.Min.Z - (extentMax.Z - extentMin.Z))));
    }

    /// <summary>
    ///     World-space extent of the solids a placed instance draws, with their count.
    ///     Null when it draws none.
    /// </summary>
    private static (XYZ Min, XYZ Max, int Solids)? DrawnSolids(FamilyInstance instance)
    {
        GeometryElement geometry = instance.get_Geometry(new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Medium
        });

        if (geometry == null)
        {
            return null;
        }

        // Seeded at the extreme values so the first point sets both bounds; if no solid is found
        // the count stays 0 and the unused seeds are never returned.
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double minZ = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        double maxZ = double.MinValue;
        int solids = 0;

        AccumulateSolidBounds(
            geometry,
            Transform.Identity,
            ref solids, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);

        return solids != 0
            ? (new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ), solids)
            : null;
    }

    // === Small helpers =================================================

    /// <summary>
    ///     Plan-plane distance, in feet, between where the import asked a wall to stand and
    ///     where its final Curve is.
    /// </summary>
    private static double PlanDistance(XYZ a, XYZ b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    ///     Fold one instance's visible solids into the running extent.
    ///     Symbol geometry is in Family coordinates; walking an instance transform keeps
    ///     nested instances in the same world space as the host's solids.
    /// </summary>
    private static void AccumulateSolidBounds(
        GeometryElement elements,
        Transform toProject,
        ref int solids,
        ref double minX,
        ref double minY,
        ref double minZ,
        ref double maxX,
        ref double maxY,
        ref double maxZ)
    {
        foreach (GeometryObject geometry in elements)
        {
            if (geometry is not Solid solid)
            {
                if (geometry is GeometryInstance instance)
                {
                    // Transforms compose outer-to-inner, so points of a nested instance land in
                    // the same project space as the outer instance's own solids.
                    AccumulateSolidBounds(
                        instance.GetSymbolGeometry(),
                        toProject.Multiply(instance.Transform),
                        ref solids, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                }

                continue;
            }

            // Faceless or zero-volume solids are skipped; the negated comparison also drops a NaN
            // volume.
            if (solid.Faces.Size <= 0 || !(solid.Volume > 0.0))
            {
                continue;
            }

            solids++;

            foreach (object edgeObject in solid.Edges)
            {
                // Edge tessellation is used instead of the solid's own box so curved edges
                // contribute their bulge, at the tessellation's resolution.
                foreach (XYZ point in ((Edge)edgeObject).Tessellate())
                {
                    XYZ world = toProject.OfPoint(point);
                    minX = Math.Min(minX, world.X);
                    minY = Math.Min(minY, world.Y);
                    minZ = Math.Min(minZ, world.Z);
                    maxX = Math.Max(maxX, world.X);
                    maxY = Math.Max(maxY, world.Y);
                    maxZ = Math.Max(maxZ, world.Z);
                }
            }
        }
    }

    private static string DescribeBox(BoundingBoxXYZ box)
    {
        return box != null ? DescribeBox(box.Min, box.Max) : "none";
    }

    private static string DescribeBox(XYZ min, XYZ max)
    {
        return Inv(
            $"x=[{min.X:F3},{max.X:F3}] y=[{min.Y:F3},{max.Y:F3}] z=[{min.Z:F3},{max.Z:F3}]");
    }

    private static bool IsMarkedAsImported(Wall wall)
    {
        // Single implementation: see DocumentWallLookup.HasImporterProvenance for the rules.
        return DocumentWallLookup.HasImporterProvenance(wall);
    }

    private static string ReadImportMarker(Wall wall)
    {
        // Returns the first product-information parameter with a non-empty string value, in the
        // order the list gives them.
        foreach (string name in EntityProductInformationParameters.All)
        {
            Parameter parameter = wall.LookupParameter(name);
            string value = parameter != null && parameter.StorageType == StorageType.String
                ? parameter.AsString()
                : null;
            if (!string.IsNullOrEmpty(value))
            {
                return $"{name}='{value}'";
            }
        }

        return "(none)";
    }

    private static (XYZ Start, XYZ End)? TryGetAxis(Wall wall)
    {
        Curve curve = (wall.Location as LocationCurve)?.Curve;

        // Unbound curves such as full circles have no end points, so they give null and the caller
        // treats the wall as having no axis.
        return curve is { IsBound: true } ? (curve.GetEndPoint(0), curve.GetEndPoint(1)) : null;
    }

    private static string CurveText(Wall wall)
    {
        Arc arc = WallLocationCurve.ReadArc(wall);
        if (arc != null)
        {
            return Inv($"curve=Arc radius={arc.Radius:F3}ft arcLen={arc.Length:F3}ft ");
        }

        Curve curve = (wall.Location as LocationCurve)?.Curve;
        return curve is { IsBound: true } and not Line
            ? Inv($"curve={curve.GetType().Name} ")
            : string.Empty;
    }

    private static (double Low, double High) TryGetZRange(Wall wall)
    {
        BoundingBoxXYZ box = wall.get_BoundingBox(null);

        // NaN marks a wall with no bounding box; NoteHost keeps the audit's previous value in that
        // case.
        return box != null ? (box.Min.Z, box.Max.Z) : (double.NaN, double.NaN);
    }

    private static XYZ TryGetOrientation(Wall wall)
    {
        try
        {
            // Orientation can throw for some walls; X is used as a neutral value so the
            // description still completes.
            return wall.Orientation ?? XYZ.BasisX;
        }
        catch
        {
            return XYZ.BasisX;
        }
    }

    private static double SafeWidth(Wall wall)
    {
        try
        {
            return wall.Width;
        }
        catch
        {
            return double.NaN;
        }
    }

    // Unit vector perpendicular to the winding of a polygon (Newell's method).
    private static XYZ ComputeNewellNormal(List<Vector3> boundary)
    {
        double nx = 0;
        double ny = 0;
        double nz = 0;

        for (int i = 0; i < boundary.Count; i++)
        {
            Vector3 boundaryI = boundary[i];
            // The modulo wraps the last point back to the first so the closing edge is included.
            Vector3 boundaryNext = boundary[(i + 1) % boundary.Count];

            // Newell sums over edges; for a planar polygon the vector's length is twice the area.
            // A unit square in XY gives (0, 0, 2) before normalising.
            nx += (boundaryI.Y - boundaryNext.Y) * (boundaryI.Z + boundaryNext.Z);
            ny += (boundaryI.Z - boundaryNext.Z) * (boundaryI.X + boundaryNext.X);
            nz += (boundaryI.X - boundaryNext.X) * (boundaryI.Y + boundaryNext.Y);
        }

        var normal = new XYZ(nx, ny, nz);
        double length = normal.GetLength();

        // Degenerate boundary (all collinear). Callers fall back when we return Zero.
        return length < 1e-12 ? XYZ.Zero : normal.Normalize();
    }

    private static string Inv(FormattableString text)
    {
        // Formats with the invariant culture, so the decimal separator in a log line
        // does not depend on the user's locale.
        return FormattableString.Invariant(text);
    }

    private static string Shorten(string hash)
    {
        // Hashes over 8 characters are cut to their first 8 plus "...".
        return string.IsNullOrEmpty(hash)
            ? "?"
            : hash.Length <= 8 ? hash : hash.Substring(0, 8) + "...";
    }

    /// <summary>
    /// Runs a diagnostic step and swallows any exception it throws, so a failing read-back or log
    /// line never reaches the import. Only Exception.Message is logged, not the stack.
    /// </summary>
    private static void Safe(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Last-resort guard: a diagnostic must never change the outcome of the
            // import it is observing. Deliberately not Log.Error - this is not an
            // error the caller can act on.
            Log.Warning("An import diagnostic failed and was skipped: " + ex.Message);
        }
    }
}
