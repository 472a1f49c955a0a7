using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>Finds the walls that host openings, judges holes as doorways and plans the cuts
/// openings make in walls.</summary>
public static class HostWallMatcher
{
    /// <summary>
    /// Lengths throughout are in feet, and each tolerance below is a whole number of millimetres
    /// divided by this.
    /// </summary>
    private const double MillimetresPerFoot = 304.8;
    
    /// <summary>
    /// 16 mm in feet. This is the extra lateral reach allowed beyond half a wall's thickness.
    /// </summary>
    public const double BandSlack = 0.05249343832020997;

    /// <summary>
    /// 10 mm in feet. This is how far a thick opening must cross into a wall's body.
    /// </summary>
    public const double MinBodyPenetration = 0.03280839895013123;

    /// <summary>
    /// 1000 mm in feet. Walls thicker than this never host an opening.
    /// </summary>
    public const double MaxHostThickness = 3.2808398950131235;

    private const double MinWallLength = 1e-9;
    
    private const double SpanTolerance = 1e-6;
    
    private const double LateralTolerance = 1e-6;

    /// <summary>
    /// This is compared against the cross product of two unit directions, which is the sine of the
    /// angle between them, so its sign does not matter.
    /// </summary>
    private const double ParallelTolerance = 0.0872;
    
    /// <summary>
    /// 1 mm in feet. This is the smallest width, height or lengthwise reach that still counts as an
    /// opening.
    /// </summary>
    private const double MinOpeningExtent = 0.0032808398950131233;
    
    /// <summary>
    /// Openings stay this far clear of each wall end. It is halved on walls shorter than twice
    /// this.
    /// </summary>
    private const double EndInset = 0.01;

    private const double PairingSlack = 0.5;

    /// <summary>
    /// 300 mm to 4000 mm in feet bounds a doorway's plan width.
    /// </summary>
    private const double MinDoorwayWidth = 0.9842519685039369;
    
    private const double MaxDoorwayWidth = 13.123359580052494;

    /// <summary>
    /// 1500 mm in feet. A hole shorter than this is not judged a doorway.
    /// </summary>
    private const double MinCredibleDoorwayHeight = 4.921259842519685;
    
    /// <summary>
    /// 50 mm in feet. This is the allowed gap between a doorway's sill and the wall's base.
    /// </summary>
    private const double DoorwayBaseTolerance = 0.16404199475065617;
    
    private const double PairingHeight = 3.0;

    /// <summary>The largest gap that still counts as a hosted opening reaching a hole.</summary>
    private const double HostedOpeningCoverTolerance = 5.0 / 100.0;

    /// <summary>Finds the host for an opening among the walls that can take it: walls with importer
    /// provenance first, then the thickest, then the nearest to its centre plane, then the highest id.</summary>
    public static HostWallMatch FindBest(OpeningFootprint opening, IReadOnlyList<WallCandidate> candidates)
    {
        // Only walls that Evaluate accepts are ranked. Each match keeps its anchor and its
        // distance from the centre plane for the tie-breaks.
        List<HostWallMatch> matches = new List<HostWallMatch>();
        
        foreach (WallCandidate wall in candidates)
            if (Evaluate(opening, wall) is null)
                matches.Add(new HostWallMatch(wall, ComputeAnchor(opening, wall), Lateral(opening, wall)));
        
        // Returns null when no wall can take the opening.
        if (matches.Count == 0) return null;

        // Walls with importer provenance win outright. The other walls are ranked only when none
        // of the matches has provenance.
        List<HostWallMatch> imported = matches.Where(m => m.Wall.HasImporterProvenance).ToList();
        
        // Thickest first, then nearest, then highest id. The last key makes the pick deterministic
        // among equal walls.
        return (imported.Count > 0 ? imported : matches)
            .OrderByDescending(m => m.Wall.Thickness)
            .ThenBy(m => m.Lateral)
            .ThenByDescending(m => m.Wall.Id)
            .First();
    }
    
    /// <summary>Rectangle in the wall's plane with the element's width and height, centred on the anchor
    /// and clipped to the wall's heights. Null when the element or the clipped rectangle is too small.</summary>
    public static List<Vector3> BuildOpeningProfile(WallCandidate wall, IReadOnlyList<Vector3> elementPoints, Vector3 anchor)
    {
        if (elementPoints == null || elementPoints.Count == 0) return null;
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;

        // A zero-length wall has no direction, so the division below would yield NaN.
        if (length < MinWallLength) return null;
       
        Vector3 direction = span / length;
       
        List<double> along = elementPoints.Select(p => (p - wall.Start).Dot(direction)).ToList();
        
        // Width is measured along this wall only. A point offset across the wall does not widen
        // the opening.
        double width = along.Max() - along.Min();
        
        double height = elementPoints.Max(p => p.Z) - elementPoints.Min(p => p.Z);

        if (width < MinOpeningExtent || height < MinOpeningExtent) return null;

        double centre = (anchor - wall.Start).Dot(direction);

        double left = centre - width / 2.0;
       
        double right = centre + width / 2.0;

        // The rectangle keeps the element's size but is centred on the anchor. Its height is then
        // clipped to the wall, so it can come out shorter than the element.
        double bottom = Math.Max(anchor.Z - height / 2.0, wall.ZMin);
      
        double top = Math.Min(anchor.Z + height / 2.0, wall.ZMax);
       
        // Clipping can leave nothing when the anchor sits near or beyond the wall's top or bottom.
        if (top - bottom < MinOpeningExtent) return null;
        
        Vector3 At(double lengthwise, double z)
        {
            Vector3 point = wall.Start + direction * lengthwise;
           
            return new Vector3(point.X, point.Y, z);
        }

        // Corners run bottom-left, bottom-right, top-right, top-left along the wall direction.
        return [
            At(left, bottom),
            At(right, bottom),
            At(right, top),
            At(left, top)
        ];
    }

    /// <summary>Whether a hole is the kind of opening a door sits in, as opposed to a window or a
    /// ceiling or just a shape that closed wrong.</summary>
    public static bool IsPlausibleDoorwayWidth(double holeWidth)
    {
        return holeWidth >= MinDoorwayWidth && holeWidth <= MaxDoorwayWidth;
    }

    /// <summary>How close the nearest <paramref name="placements">placed element</paramref> stands
    /// to the middle of a horizontal cross-section: distance along the ground plane only, since
    /// a door's placement point sits above its opening while the cross-section's centroid sits
    /// at half its height, and the two never line up vertically. Infinity when no placement is
    /// within a level.</summary>
    public static double DistanceToNearestPlacement(Vector3 holeCentroid, IReadOnlyList<Vector3> placements)
    {
        double nearest = double.PositiveInfinity;

        foreach (Vector3 placement in placements)
        {
            // Placements more than 3 feet above or below the hole's centroid are taken to be on
            // another level and are ignored.
            if (Math.Abs(placement.Z - holeCentroid.Z) > 3.0) continue;

            double dx = placement.X - holeCentroid.X;

            double dy = placement.Y - holeCentroid.Y;

            // Only plan distance counts. For example, a placement 2 feet along X and 1.5 feet
            // along Y is 2.5 feet away, whatever its height.
            nearest = Math.Min(nearest, Math.Sqrt((dx * dx) + (dy * dy)));
        }

        return nearest;
    }

    /// <summary>Whether a door has been built for this hole. Placements have no parameter saying
    /// which host they belong to, so the test is spatial: the hole has a doorway's width and the
    /// nearest placement stands within half that width plus a slack of its middle.</summary>
    public static bool IsServedByAPlacement(Vector3 holeCentroid, double holeWidth, IReadOnlyList<Vector3> placements)
    {
        // The width gate comes first, so a window-sized or floor-sized hole is never paired with a
        // nearby door.
        return IsPlausibleDoorwayWidth(holeWidth) &&
               DistanceToNearestPlacement(holeCentroid, placements) <= holeWidth / 2.0 + PairingSlack;
    }

    /// <summary>Width of a hole in plan: the diagonal of its plan bounding rectangle.</summary>
    public static double PlanWidth(IReadOnlyList<Vector3> boundary)
    {
        if (boundary == null || boundary.Count == 0) return 0;

        double dx = boundary.Max(p => p.X) - boundary.Min(p => p.X);

        double dy = boundary.Max(p => p.Y) - boundary.Min(p => p.Y);

        // The diagonal is used so that a wall running at an angle still gives its full width. A 3
        // by 4 foot box gives 5 feet. Height never contributes.
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>Why a hole in that wall is not a doorway for it, or nothing if it could be: doorway
    /// width, height starting at the base reaching head height, base at the wall's base, and
    /// spanning the wall along its length within the band.</summary>
    public static DoorwayRejection? EvaluateDoorway(
        WallCandidate wall,
        IReadOnlyList<Vector3> boundary
    )
    {
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;
       
        Vector3 direction = span / length;

        // Fewer than three points cannot bound a hole.
        if (boundary.Count < 3 || length < MinWallLength) return DoorwayRejection.Degenerate;
        
        if (!IsPlausibleDoorwayWidth(PlanWidth(boundary))) return DoorwayRejection.NotDoorwayWidth;
        
        (double lowest, double highest) = SpanOfHeights(boundary);
        
        // The checks run cheapest first, and the first failure is the reason reported.
        if (highest - lowest < MinCredibleDoorwayHeight) return DoorwayRejection.TooLow;
        
        if (Math.Abs(lowest - wall.ZMin) > DoorwayBaseTolerance) return DoorwayRejection.NotAtTheBase;

        (double nearEnd, double farEnd) = SpanAlong(boundary, wall.Start, direction);
      
        (double low, double high) = BandAlong(length);
       
        // The hole must lie wholly inside the band kept clear of the wall ends.
        if (nearEnd < low || farEnd > high) return DoorwayRejection.OutsideWallLength;

        return null;
    }

    /// <summary>Judges a hole in a wall: opened at creation, opened by a
    /// <paramref name="hostedOpeningsOnWall">hosted opening</paramref>, cut by a door among the
    /// <paramref name="placements">placements</paramref>, cut with no door at all, or not a doorway
    /// and the reason it does not qualify.</summary>
    public static DoorHoleVerdict JudgeDoorHole(
        WallCandidate wall,
        bool wallOpenedAtCreation,
        IReadOnlyList<Vector3> boundary,
        Vector3 centroid,
        IEnumerable<OpeningFootprint> hostedOpeningsOnWall,
        IReadOnlyList<Vector3> placements
    )
    {
        // The order matters. Creation and hosted-family openings are claimed before any door
        // pairing, so a hosted window is never reported as a door hole.
        if (wallOpenedAtCreation) return new DoorHoleVerdict(DoorHoleOutcome.OpenedAtCreation);

        if (wall != null && OverlapsHostedOpening(boundary, wall, hostedOpeningsOnWall))
            return new DoorHoleVerdict(DoorHoleOutcome.OpenedByAHostedFamily);

        // A door can serve the hole even when no wall is known. That is why this check comes
        // before the null-wall rejection.
        if (IsServedByAPlacement(centroid, PlanWidth(boundary), placements))
            return new DoorHoleVerdict(DoorHoleOutcome.CutWithADoor);

        // When no wall is given, an unserved hole is always reported as degenerate.
        DoorwayRejection? rejection = wall == null ? DoorwayRejection.Degenerate : EvaluateDoorway(wall, boundary);

        return rejection is { } reason
            ? new DoorHoleVerdict(DoorHoleOutcome.NotADoorway, reason)
            : new DoorHoleVerdict(DoorHoleOutcome.CutWithNoDoor);
    }

    /// <summary>Whether a hole's centroid falls within a
    /// <paramref name="openingsOnWall">hosted opening's footprint</paramref> laid along that wall,
    /// lengthwise and vertically, within the tolerance.</summary>
    public static bool IsOpenedByHostedOpening(
        Vector3 holeCentroid,
        WallCandidate wall,
        IEnumerable<OpeningFootprint> openingsOnWall
    )
    {
        // The centroid is treated as a one-point boundary, so the same overlap test applies.
        return OverlapsHostedOpening([ holeCentroid ], wall, openingsOnWall);
    }

    /// <summary>Whether a hole is the opening that a hosted family
    /// <paramref name="openingsOnWall">started on this wall</paramref>: its footprint overlaps the
    /// hole both along the wall and in height, within the tolerance.</summary>
    ///
    /// <param name="holeBoundary">The hole's boundary points.</param>
    /// <param name="wall">The wall.</param>
    /// <param name="openingsOnWall">Hosted-opening footprints laid along the wall.</param>
    public static bool OverlapsHostedOpening(
        IReadOnlyList<Vector3> holeBoundary,
        WallCandidate wall,
        IEnumerable<OpeningFootprint> openingsOnWall
    )
    {
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;
        
        if (holeBoundary.Count == 0 || length < MinWallLength) return false;

        Vector3 direction = span / length;

        List<double> holeAlong = holeBoundary
            .Select(p => (p - wall.Start).Dot(direction))
            .ToList();

        double holeMinAlong = holeAlong.Min();
        
        double holeMaxAlong = holeAlong.Max();

        double holeMinZ = holeBoundary.Min(p => p.Z);
        
        double holeMaxZ = holeBoundary.Max(p => p.Z);

        foreach (OpeningFootprint opening in openingsOnWall)
        {
            // Without corners, the footprint's min and max stand in as two opposite corners.
            IReadOnlyList<Vector3> corners = opening.Corners is { Count: > 0 } ? opening.Corners : [opening.Min, opening.Max];
            
            List<double> along = corners.Select(p => (p - wall.Start).Dot(direction)).ToList();

            // Intervals meet when each one reaches the other's near end. The tolerance lets a 5
            // hundredths gap still count as touching.
            bool runsTheLengthOfTheHole =
                holeMaxAlong >= along.Min() - HostedOpeningCoverTolerance
                && holeMinAlong <= along.Max() + HostedOpeningCoverTolerance;
            
            bool reachesTheWholeHole =
                holeMaxZ >= corners.Min(p => p.Z) - HostedOpeningCoverTolerance
                && holeMinZ <= corners.Max(p => p.Z) + HostedOpeningCoverTolerance;
            
            // The first footprint that meets the hole in both directions settles it.
            if (runsTheLengthOfTheHole && reachesTheWholeHole) return true;
        }

        return false;
    }

    /// <summary>Clamps a set of lengthwise positions together, so a profile keeps its shape and only
    /// slides back onto the wall. Null when no position stands inside the band or the clamped points
    /// no longer span enough across the length to describe the opening.</summary>
    public static IReadOnlyList<double> ClampAlongWall(
        IReadOnlyList<double> alongValues,
        double wallLength
    )
    {
        if (alongValues.Count == 0) return null;

        (double low, double high) = BandAlong(wallLength);

        // This is the length the positions keep inside the band. For example, on a 10-foot wall
        // positions from -2 to 0.005 keep none and give null.
        double inBand = Math.Min(alongValues.Max(), high) - Math.Max(alongValues.Min(), low);

        if (inBand < MinOpeningExtent) return null;

        // Every position is clamped independently. Positions beyond an end collapse onto that end
        // of the band.
        return alongValues.Select(along => Math.Clamp(along, low, high)).ToList();
    }

    /// <summary>Clamps one lengthwise position into the wall's band.</summary>
    public static double ClampIntoWall(double along, double wallLength)
    {
        (double low, double high) = BandAlong(wallLength);

        return Math.Clamp(along, low, high);
    }

    /// <summary>The lengthwise band of a wall kept <see cref="EndInset"/> clear of each end, or from
    /// the middle when the wall is too short for that.</summary>
    private static (double Low, double High) BandAlong(double wallLength)
    {
        // On a wall shorter than two insets both bounds meet at the middle, so the band is a
        // single point.
        double inset = Math.Min(EndInset, wallLength / 2.0);

        // Max keeps high no lower than low, so Math.Clamp never receives an inverted range.
        return (inset, Math.Max(inset, wallLength - EndInset));
    }
    
    /// <summary>Anchor for a hole: the middle of the element's lengthwise and vertical extents when the
    /// element overlaps the hole, else the hole's centroid projected onto the wall's centre-plane.</summary>
    public static Vector3 ChooseAnchor(WallCandidate wall, IReadOnlyList<Vector3> boundary, IReadOnlyList<Vector3> elementPoints)
    {
        Vector3 centroid = Average(boundary);
        
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;
        
        // Without usable element points or wall length, the hole's own centroid is used instead.
        if (elementPoints == null || elementPoints.Count == 0 || boundary.Count == 0 || length < MinWallLength)
            return ProjectOntoCentrePlane(wall, centroid);
        
        Vector3 direction = span / length;
        
        (double elementLow, double elementHigh) = SpanAlong(elementPoints, wall.Start, direction);
       
        (double elementLowest, double elementHighest) = SpanOfHeights(elementPoints);
        
        // If the element misses the hole along the wall or in height, it is taken to belong
        // elsewhere and the hole's centroid wins.
        if (!Overlap((elementLow, elementHigh), SpanAlong(boundary, wall.Start, direction)) ||
            !Overlap((elementLowest, elementHighest), SpanOfHeights(boundary)))
            return ProjectOntoCentrePlane(wall, centroid);
        
        double middle = (elementLow + elementHigh) / 2.0;
        
        Vector3 inPlan = wall.Start + direction * middle;
        
        // The anchor lies on the wall line in plan, at the middle of the element's heights.
        return new Vector3(inPlan.X, inPlan.Y, (elementLowest + elementHighest) / 2.0);
    }
    
    /// <summary>For <paramref name="opening">a profile hole</paramref> cut into a host wall, plans the
    /// same cut in each other wall that runs alongside the host and can take the opening.</summary>
    /// 
    /// <param name="opening">The opening whose corners trace the profile.</param>
    /// 
    /// <param name="host">The wall that hosts the opening.</param>
    /// 
    /// <param name="candidates">Every wall the hole can be cut into.</param>
    public static IReadOnlyList<SiblingCut> PlanSiblingCuts(
        OpeningFootprint opening,
        WallCandidate host,
        IReadOnlyList<WallCandidate> candidates
    )
    {
        List<SiblingCut> cuts = new List<SiblingCut>();

        IReadOnlyList<Vector3> polygon = opening.Corners;
        if (polygon is not { Count: > 0 }) return cuts;

        Vector3 hostSpan = host.End - host.Start;
        
        double hostLength = hostSpan.Length;
        
        if (hostLength < MinWallLength) return cuts;
        
        Vector3 hostDirection = hostSpan / hostLength;
        // This is the host direction turned a quarter turn anticlockwise, which gives the plan
        // normal.
        Vector3 hostNormal = new Vector3(-hostDirection.Y, hostDirection.X, 0.0);

        // The host itself is excluded. Ordering by id makes the list of cuts repeatable.
        foreach (WallCandidate wall in candidates
                     .Where(w => w.Id != host.Id && IsBesideHost(host, hostDirection, hostNormal, w))
                     .OrderBy(w => w.Id))
        {
            // A sibling must pass the same host test as the host did.
            if (Evaluate(opening, wall) is not null) continue;
            
            SiblingCut cut = CutOf(wall, polygon);
            
            if (cut != null) cuts.Add(cut);
        }

        return cuts;
    }

    /// <summary>Whether a wall runs parallel to the host, within <see cref="ParallelTolerance"/>, and
    /// stands close enough alongside it that their half thicknesses plus slack meet.</summary>
    private static bool IsBesideHost(
        WallCandidate host,
        Vector3 hostDirection,
        Vector3 hostNormal,
        WallCandidate wall
    )
    {
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;
        
        if (length < MinWallLength) return false;

        Vector3 direction = span / length;

        // Parallel and antiparallel walls both pass, since only the size of the cross product is
        // checked.
        if (Math.Abs((hostDirection.X * direction.Y) - (hostDirection.Y * direction.X)) > ParallelTolerance)
            return false;

        // Distance is measured from the sibling's start to the host's line, so a sibling offset
        // far along the host still passes if it lies beside the line.
        double lateral = Math.Abs((wall.Start - host.Start).Dot(hostNormal));
        
        // For example, two 0.5-foot walls count as alongside when within 0.5 + 0.0525 feet of each
        // other.
        return lateral <= (host.Thickness / 2.0) + (wall.Thickness / 2.0) + BandSlack;
    }

    /// <summary>The cut <paramref name="elementPoints">the profile traced</paramref> makes in a given
    /// wall: its lengthwise reach clamped into the wall and its heights clipped to the wall's. Nothing
    /// when the profile misses the wall or the cut would take out the whole wall.</summary>
    private static SiblingCut CutOf(WallCandidate wall, IReadOnlyList<Vector3> elementPoints)
    {
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;
       
        Vector3 Direction = span / length;

        Vector3 At(double distance, double z)
        {
            Vector3 point = wall.Start + Direction * distance;
           
            return new Vector3(point.X, point.Y, z);
        }

        (double elementLow, double elementHigh) = SpanAlong(elementPoints, wall.Start, Direction);
       
        // Only the two lengthwise extremes are clamped, so the cut is a rectangle between them.
        IReadOnlyList<double> along = ClampAlongWall([elementLow, elementHigh], length);
        if (along is null) return null;

        (double elementLowest, double elementHighest) = SpanOfHeights(elementPoints);
       
        double bottom = Math.Max(elementLowest, wall.ZMin);
       
        double top = Math.Min(elementHighest, wall.ZMax);
        if (top - bottom < MinOpeningExtent) return null;

        double low = along.Min();
        
        double high = along.Max();

        (double wallLow, double wallHigh) = BandAlong(length);
      
        // These flags are true when the cut is narrower or shorter than the whole wall.
        bool missesTheWallHorizontally = high - low < (wallHigh - wallLow) - LateralTolerance;
         
        bool missesTheWallsHeight = top - bottom < wall.ZMax - wall.ZMin - LateralTolerance;
     
        // A cut only survives when it leaves some wall standing, either along the length or in
        // height. A cut spanning the full band and the full height returns null.
        return !missesTheWallHorizontally && !missesTheWallsHeight ? null : new SiblingCut(wall, At(low, bottom), At(high, top));
    }

    /// <summary>Mean of the points, independent of their order.</summary>
    private static Vector3 Average(IReadOnlyList<Vector3> points)
    {
        // An empty set yields the origin rather than throwing.
        if (points.Count == 0) return new Vector3(0.0, 0.0, 0.0);
        
        return new Vector3(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
    }

    /// <summary>Lengthwise interval the points reach along <paramref name="direction"/>, from
    /// <paramref name="origin"/>.</summary>
    private static (double Low, double High) SpanAlong(IReadOnlyList<Vector3> points, Vector3 origin, Vector3 direction)
    {
        List<double> along = points.Select(p => (p - origin).Dot(direction)).ToList();
        
        return (along.Min(), along.Max());
    }

    /// <summary>Vertical interval the points occupy.</summary>
    private static (double Low, double High) SpanOfHeights(IReadOnlyList<Vector3> points)
    {
        return (points.Min(p => p.Z), points.Max(p => p.Z));
    }

    /// <summary>Whether two intervals meet.</summary>
    private static bool Overlap((double Low, double High) first, (double Low, double High) second)
    {
        // Intervals that touch at one point count as meeting.
        return Math.Min(first.High, second.High) >= Math.Max(first.Low, second.Low);
    }

    /// <summary>Reports why a <paramref name="wall">wall</paramref> does or does not take this opening and by
    /// how much it falls short on each axis, reusing the same frame <see cref="Evaluate" /> judges, so what it
    /// reports and what it decides cannot drift.</summary>
    public static HostDiagnosis Diagnose(OpeningFootprint opening, WallCandidate wall)
    {
        HostRejection? reason = Evaluate(opening, wall);
        
        double length = (wall.End - wall.Start).Length;
        
        // Degenerate walls report infinite gaps, so FindNearest can never favour them.
        if (length < MinWallLength || wall.Thickness <= 0)
            return new HostDiagnosis(reason, double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);

        var (alongMin, alongMax, lateralMin, lateralMax) = FrameOf(opening, wall, length);

        double lateralGap = LateralShortfall(lateralMin, lateralMax, wall.Thickness);
        double spanGap = SpanShortfall(alongMin, alongMax, length);

        return new HostDiagnosis(reason, lateralGap, spanGap, VerticalShortfall(opening, wall));
    }

    /// <summary>The near-miss among candidates, comparing shortfalls measured on the same frame. Degenerate
    /// and too thick walls are skipped; a lateral miss is weighted three times.</summary>
    public static NearestWall FindNearest(
        OpeningFootprint opening,
        IReadOnlyList<WallCandidate> candidates)
    {
        NearestWall best = null;
        double bestScore = double.MaxValue;

        foreach (WallCandidate wall in candidates)
        {
            HostDiagnosis diagnosis = Diagnose(opening, wall);
            
            if (diagnosis.Reason is HostRejection.Degenerate or HostRejection.TooThick) continue;

            // A lateral miss counts three times, so a wall slightly too far sideways loses to one
            // that is slightly too short.
            double score = (diagnosis.LateralGap * 3.0) + diagnosis.SpanGap + diagnosis.VerticalGap;
            
            // Ties keep the earlier candidate.
            if (score >= bestScore) continue;
            
            bestScore = score;
            best = new NearestWall(wall, diagnosis);
        }
        
        return best;
    }

    /// <summary>Lengthwise and lateral extents of the opening in plan, measured from
    /// <paramref name="wall">the wall's</paramref> start. Uses the opening's corners; falls back
    /// to the centroid for an opening without them.</summary>
    private static (double AlongMin, double AlongMax, double LateralMin, double LateralMax) FrameOf(
        OpeningFootprint opening, WallCandidate wall, double length)
    {
        Vector3 direction = (wall.End - wall.Start) / length;
        Vector3 normal = LateralAxis(wall);

        // Only X and Y feed this frame. Heights are judged separately by VerticalShortfall.
        double alongMin = double.MaxValue, alongMax = double.MinValue;
        double lateralMin = double.MaxValue, lateralMax = double.MinValue;

        void Take(double x, double y)
        {
            double dx = x - wall.Start.X;
            double dy = y - wall.Start.Y;

            double along = (dx * direction.X) + (dy * direction.Y);
            double lateral = (dx * normal.X) + (dy * normal.Y);

            alongMin = Math.Min(alongMin, along);
            alongMax = Math.Max(alongMax, along);
            lateralMin = Math.Min(lateralMin, lateral);
            lateralMax = Math.Max(lateralMax, lateral);
        }

        // Exact footprint when the importer gave one; centroid-only otherwise.
        IReadOnlyList<Vector3> polygon = opening.Corners;
        if (polygon is not null && polygon.Count > 0)
            foreach (Vector3 p in polygon) Take(p.X, p.Y);
        else
            Take(opening.Centroid.X, opening.Centroid.Y);

        return (alongMin, alongMax, lateralMin, lateralMax);
    }

    /// <summary>
    /// Returns null when the wall can take the opening, otherwise the first reason it cannot.
    /// Thickness is checked before any position.
    /// </summary>
    public static HostRejection? Evaluate(OpeningFootprint opening, WallCandidate wall)
    {
        Vector3 span = wall.End - wall.Start;
        
        double length = span.Length;
        
        if (length < MinWallLength || wall.Thickness <= 0) return HostRejection.Degenerate;
        
        if (wall.Thickness > MaxHostThickness) return HostRejection.TooThick;

        // Openings without extent are tested by their centroid only. Openings with extent are
        // tested by their corner frame.
        if (!opening.IsElementExtent) return EvaluateFace(opening, wall, span, length);
        
        return EvaluateExtent(opening, wall, length);
    }

    /// <summary>How far a lateral span falls short of standing across a wall of the given thickness.
    /// A span thinner than <see cref="MinOpeningExtent"/> only has to lie within half the thickness plus
    /// slack of the centre plane; a thicker one has to cross the wall's body by
    /// <see cref="MinBodyPenetration"/>, or by its own extent or the thickness when less.</summary>
    private static double LateralShortfall(double lateralMin, double lateralMax, double thickness)
    {
        double centre = thickness / 2.0;
        double span = lateralMax - lateralMin;
        
        // An opening this thin in the lateral direction behaves like a single plane. It only needs
        // to lie within reach of the centre plane, on either side.
        if (span < MinOpeningExtent)
        {
            double reach = centre + BandSlack;
            
            return Math.Max(0.0, Math.Max(lateralMin - reach, -reach - lateralMax));
        }

        // This is how much of the opening lies inside the wall body, which runs from minus half
        // the thickness to plus half the thickness.
        double across = Math.Min(lateralMax, centre) - Math.Max(lateralMin, -centre);
        // The requirement drops for thin openings or thin walls. For example, a 5 mm span needs
        // only 5 mm of penetration, not 10 mm.
        double needed = Math.Min(MinBodyPenetration, Math.Min(span, thickness));
       
        return Math.Max(0.0, needed - across);
    }

    /// <summary>A wall takes an opening with extent when it falls short on no axis.</summary>
    private static HostRejection? EvaluateExtent(OpeningFootprint opening, WallCandidate wall, double length)
    {
        var (alongMin, alongMax, lateralMin, lateralMax) = FrameOf(opening, wall, length);

        if (LateralShortfall(lateralMin, lateralMax, wall.Thickness) > LateralTolerance) return HostRejection.OutsideBand;
        
        if (SpanShortfall(alongMin, alongMax, length) > LateralTolerance) return HostRejection.OutsideSpan;

        if (VerticalShortfall(opening, wall) > 0) return HostRejection.NoVerticalOverlap;

        return null;
    }

    /// <summary>How far the opening's lengthwise reach within the wall falls short of
    /// <see cref="MinOpeningExtent"/>, or of its own extent when that is less.</summary>
    private static double SpanShortfall(double alongMin, double alongMax, double length)
    {
        double span = alongMax - alongMin;
        // The reach is clipped to the wall, from 0 to its length.
        double reach = Math.Min(alongMax, length) - Math.Max(alongMin, 0.0);
       
        // For example, an opening 0.002 feet wide needs only 0.002 feet inside the wall, not the
        // full 0.00328.
        return Math.Max(0.0, Math.Min(MinOpeningExtent, span) - reach);
    }

    private static double VerticalShortfall(OpeningFootprint opening, WallCandidate wall)
    {
        double verticalExtent = opening.Max.Z - opening.Min.Z;
        
        double overlap = Math.Min(opening.Max.Z, wall.ZMax) - Math.Max(opening.Min.Z, wall.ZMin);
        
        // Only element extents at least 1 mm tall need a real overlap. Other openings pass as soon
        // as their heights touch the wall's.
        double needed = opening.IsElementExtent && verticalExtent >= MinOpeningExtent ? MinOpeningExtent : 0.0;
        
        return Math.Max(0.0, needed - overlap);
    }
    
    /// <summary>For an opening without <see cref="OpeningFootprint.IsElementExtent">extent</see>: its centroid
    /// must lie within half the wall's thickness plus slack of the centre plane and lengthwise within the wall,
    /// and its heights must meet the wall's.</summary>
    private static HostRejection? EvaluateFace(
        OpeningFootprint opening,
        WallCandidate wall,
        Vector3 axis,
        double length
    )
    {
        if (Lateral(opening, wall) > (wall.Thickness / 2.0) + BandSlack) return HostRejection.OutsideBand;

        double along = (opening.Centroid - wall.Start).Dot(axis / length);
        
        // The centroid may sit up to the tolerance past either wall end.
        if (along < -LateralTolerance || along > length + LateralTolerance) return HostRejection.OutsideSpan;

        double overlap = Math.Min(opening.Max.Z, wall.ZMax) - Math.Max(opening.Min.Z, wall.ZMin);
        
        // Heights that just touch count as meeting.
        if (overlap < 0)  return HostRejection.NoVerticalOverlap;

        return null;
    }
    
    /// <summary>Centroid is fixed on the wall's centre-plane.</summary>
    private static Vector3 ComputeAnchor(OpeningFootprint opening, WallCandidate wall)
    {
        return ProjectOntoCentrePlane(wall, opening.Centroid);
    }
    
    /// <summary>Moves a point onto the wall's centre-plane, keeping its Z and its lengthwise position.</summary>
    private static Vector3 ProjectOntoCentrePlane(WallCandidate wall, Vector3 point)
    {
        Vector3 axis = LateralAxis(wall);
       
        double lateral = (point - wall.Start).Dot(axis);
        
        // Removing only the normal component keeps Z, since the axis has no Z part.
        return point - (axis * lateral);
    }
    
    /// <summary>Absolute distance from the wall's centre-line plane.</summary>
    private static double Lateral(OpeningFootprint opening, WallCandidate wall)
    {
        Vector3 axis = LateralAxis(wall);
        return Math.Abs((opening.Centroid - wall.Start).Dot(axis));
    }

    /// <summary>Horizontal unit vector perpendicular to wall.</summary>
    private static Vector3 LateralAxis(WallCandidate wall)
    {
        Vector3 span = wall.End - wall.Start;
        
        Vector3 lateralAxis = new Vector3(-span.Y, span.X, 0.0);
        
        double lateralLength = lateralAxis.Length;
        
        // A wall with no plan length gets a zero axis, so every lateral distance comes out as 0.
        return lateralLength < MinWallLength ? new Vector3(0.0, 0.0, 0.0) : lateralAxis / lateralLength;
    }
};
