// WallProcessor.cs
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Face = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    public class WallProcessor
    {
        /// <summary>
        /// How far apart two collinear wall pieces can sit and still be merged,
        /// as a multiple of the thicker piece.
        /// </summary>
        internal const double MERGE_GAP_TOLERANCE_FACTOR = 2.5;

        /// <summary>
        /// Centerlines shorter than this are not treated as walls.
        /// </summary>
        private const double MIN_SEGMENT_LENGTH = 0.1;

        /// <summary>
        /// A centerline whose thickness exceeds this many times its length is not a wall.
        /// </summary>
        private const double MAX_ASPECT_RATIO = 3.0;

        /// <summary>
        /// A wall this short or shorter is not a wall.
        /// </summary>
        internal const double MIN_WALL_HEIGHT = 1e-6;

        /// <summary>
        /// The thickness, in feet (1 m), above which a strip is reported when walls are
        /// read from a plan.
        /// </summary>
        private const double THICK_WALL_FEET = 3.2808399;

        /// <summary>
        /// How close a point has to be to another to count as the same point.
        /// </summary>
        private const double PIN_TOLERANCE = 0.01;

        /// <summary>
        /// The smallest gap that counts as a gap.
        /// </summary>
        private const double MIN_COUNTED_GAP = 1e-3;

        /// <summary>
        /// The skew applied when deciding which side of a piece a point lies on.
        /// </summary>
        private const double ORIENTATION_SKEW = 0.1;

        /// <summary>
        /// The default tolerance for pairing a hole with its counterpart on the other
        /// side of a wall.
        /// </summary>
        public const double DefaultHolePairingTolerance = 0.1;

        public static List<WallSegment> ExtractWallProperties(List<Face> faces)
        {
            var segments = ExtractWallSegments(faces);

            return MapHolesToWallSegments(segments, faces, DefaultHolePairingTolerance);
        }

        public static List<WallSegment> ExtractWallSegments(List<Face> faces)
        {
            var result = new List<WallSegment>();
            int groupIndex = 0;

            // Group all faces that are connected together
            var faceGroups = FaceUtils.GroupConnectedFacesForWalls(faces);

            // Process each group independently
            foreach (var faceGroup in faceGroups)
            {
                groupIndex++;

                var segments = ExtractGroupSegments(faceGroup, groupIndex);
                AddWithoutContained(result, segments);
            }

            return result;
        }

        /// <summary>
        /// Extracts wall segments from the plan of the given solid faces, reading the
        /// openings from <paramref name="faces"/>.
        /// </summary>
        public static List<WallSegment> ExtractWallSegments(
            List<Face> faces,
            IReadOnlyList<Face> solidFaces)
        {
            return ExtractWallSegments(faces, solidFaces, faces, WallBandExtractor.Extract);
        }

        /// <summary>
        /// Same as the two-argument overload, with the faces carrying the openings given explicitly.
        /// </summary>
        public static List<WallSegment> ExtractWallSegments(
            List<Face> faces,
            IReadOnlyList<Face> solidFaces,
            List<Face> holeFaces)
        {
            return ExtractWallSegments(faces, solidFaces, holeFaces, WallBandExtractor.Extract);
        }

        /// <summary>
        /// Same as the two-argument overload, with the band extraction given explicitly.
        /// </summary>
        internal static List<WallSegment> ExtractWallSegments(
            List<Face> faces,
            IReadOnlyList<Face> solidFaces,
            Func<WallPlanRegion, WallBandExtractor.Result> extractBands)
        {
            return ExtractWallSegments(faces, solidFaces, faces, extractBands);
        }

        /// <summary>
        /// Extracts wall segments from the plan of the solid faces. Curved bands are read
        /// first, then the straight strips; groups of faces that no wall of the plan
        /// stands on are read group by group as before.
        /// </summary>
        /// <param name="faces">The faces grouped for the per-group reading.</param>
        /// <param name="solidFaces">The faces the plan region is built from.</param>
        /// <param name="holeFaces">The faces whose openings decide whether curved bands are kept.</param>
        /// <param name="extractBands">Reads the curved bands out of the plan region.</param>
        internal static List<WallSegment> ExtractWallSegments(
            List<Face> faces,
            IReadOnlyList<Face> solidFaces,
            List<Face>? holeFaces,
            Func<WallPlanRegion, WallBandExtractor.Result> extractBands)
        {
            // Without a plan region the per-group reading is the whole result.
            var region = WallPlanRegion.Create(solidFaces);
            if (region == null)
            {
                return ExtractWallSegments(faces);
            }

            // Read the arcs out of the bands before the strips are taken, so that a
            // piece of an arc is not added a second time as a straight strip
            var curved = TakeCurvedBands(extractBands(region), holeFaces, solidFaces.Count);
            var strips = ExtractStripSegments(region, solidFaces.Count,
                curved?.ConsumedRuns, curved?.Pins);
            var planned = new List<WallSegment>();
            if (curved != null)
            {
                planned.AddRange(curved.Arcs.Select(arc => MarkWhenNotLevel(region, arc)));
                planned.AddRange(curved.Lines);
            }
            planned.AddRange(strips);
            // Plan walls go in first, so AddWithoutContained weighs per-group walls against them
            // and can drop a per-group wall that lies inside one.
            var result = new List<WallSegment>(planned);
            var groups = FaceUtils.GroupConnectedFacesForWalls(faces);
            int groupIndex = 0;
            foreach (var group in groups)
            {
                groupIndex++;

                // A group with any non-vertical face counts as having caps. It is read per group
                // only if it also has vertical faces and no plan wall's midpoint lies on its caps.
                if (group.Any(f => !FaceUtils.IsVerticalFace(f, 0.1)))
                {
                    // A group with caps that no wall of the plan stands on is read as before
                    if (group.Any(f => FaceUtils.IsVerticalFace(f, 0.1)) && !HasWallOver(group, planned))
                    {
                        var segments = ExtractGroupSegments(group, groupIndex);
                        Log.Info($"[WALL] group {groupIndex}: no wall of the plan stands on it, read as before: {segments.Count} wall(s)");
                        AddWithoutContained(result, segments);
                    }
                }
                else
                {
                    // A group of vertical faces only: faces on the plan boundary are already
                    // covered by the strips, so only the inner faces are read again.
                    var innerFaces = group.Where(f => !region.IsBoundaryFace(f)).ToList();
                    if (innerFaces.Count != 0)
                    {
                        AddWithoutContained(result, ExtractGroupSegments(innerFaces, groupIndex));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Whether the midpoint of any of the walls lies on one of the group's
        /// non-vertical faces, seen in plan.
        /// </summary>
        private static bool HasWallOver(List<Face> faceGroup, List<WallSegment> walls)
        {
            if (walls.Count == 0)
            {
                return false;
            }

            foreach (var cap in faceGroup.Where(f => !FaceUtils.IsVerticalFace(f, 0.1)))
            {
                var outline = cap.Vertices.Select(v => new Vector2(v.X, v.Y)).ToList();
                var holes = cap.Holes
                    .Select(h => h.Vertices.Select(v => new Vector2(v.X, v.Y)).ToList())
                    .ToList();

                foreach (var wall in walls)
                {
                    // An arc is tested at its mid arc point, because the chord midpoint can lie
                    // outside the material.
                    var midPoint = wall.ArcMidPoint.HasValue
                        ? new Vector2(wall.ArcMidPoint.Value.X, wall.ArcMidPoint.Value.Y)
                        : new Vector2((wall.Start.X + wall.End.X) / 2d, (wall.Start.Y + wall.End.Y) / 2d);

                    if (Geometry2D.IsPointInPolygon(midPoint, outline)
                        && !Geometry2D.IsPointInAnyHole(midPoint, holes))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the arcs out of whatever a band extraction found. Bands are kept
        /// straight when the faces carry openings.
        /// </summary>
        private static WallBandSegments.Plan? TakeCurvedBands(WallBandExtractor.Result extracted,
            List<Face>? holeFaces, int faceCount)
        {
            // Zero chains means the plan had nothing to read; that case is not logged.
            if (extracted.Chains == 0)
            {
                return null;
            }

            var bands = extracted.Bands;
            if (bands.Count == 0)
            {
                Log.Info(WallBandSegments.DescribePlan(faceCount, extracted, null, 0));
                return null;
            }

            WallBandSegments.Plan? plan;
            // When any vertical face carries an opening, every band is kept straight. Openings are
            // only assigned to straight segments (AssignToClosestSegments skips arcs).
            if (CarriesOpenings(holeFaces))
            {
                Log.Warning(WallBandSegments.DescribeOpenings(faceCount, bands.Count));
                foreach (var _ in bands)
                {
                    ImportDiagnostics.Current?.RecordCurvedWall(
                        CurvedWallOutcome.KeptStraight);
                }
                Log.Info(WallBandSegments.DescribePlan(faceCount, extracted, null, bands.Count));
                return null;
            }

            plan = WallBandSegments.Convert(bands);
            foreach (var infeasible in plan.Infeasible)
            {
                Log.Warning(WallBandSegments.DescribeInfeasible(infeasible));
                ImportDiagnostics.Current?.RecordCurvedWall(
                    CurvedWallOutcome.KeptStraight);
            }
            Log.Info(WallBandSegments.DescribePlan(faceCount, extracted, plan, 0));
            // Nothing was kept: leave everything to the strips
            if (plan.BandsKept <= 0)
            {
                return null;
            }
            return plan;
        }

        /// <summary>
        /// Samples the head and foot levels of the plan along an arc and marks the arc
        /// when either rises or falls by more than a small tolerance.
        /// </summary>
        private static WallSegment MarkWhenNotLevel(
            WallPlanRegion region, WallSegment arc)
        {
            static Vector2 Plan(Vector3 s) => new(s.X, s.Y);
            // An arc without a midpoint, or whose three points do not fit a circle, is returned
            // unmarked.
            if (!arc.ArcMidPoint.HasValue
                || !ArcMath.TryGetArc(
                    Plan(arc.Start), Plan(arc.ArcMidPoint.Value), Plan(arc.End),
                    out var center, out double radius,
                    out double start, out double sweep))
            {
                return arc;
            }

            // The length along the arc
            double level = radius * System.Math.Abs(sweep);
            if (level <= 0)
            {
                return arc;
            }
            const double riseTolerance = 0.05;

            // Keep the samples away from the arc's ends
            double halo = Math.Min(1.5 * arc.Thickness, level / 4);

            double usable = level - 2 * halo;
            // About one sample every 0.5 ft, clamped to 3..64. E.g. 1.1 usable gives ceil(2.2) + 1
            // = 4 samples.
            int count = Math.Clamp((int)Math.Ceiling(usable / 0.5) + 1, 3, 64);
            double head = double.MaxValue, headMax = double.MinValue;
            double foot = double.MaxValue, footMax = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                var p = ArcMath.PointOnCircle(
                    center, radius, start + sweep * (halo + usable * i / (count - 1)) / level);

                if (region.TryGetHeadAt(p, out double h))
                {
                    head = Math.Min(head, h);
                    headMax = Math.Max(headMax, h);
                }

                if (region.TryGetFootAt(p, out double f))
                {
                    foot = Math.Min(foot, f);
                    footMax = Math.Max(footMax, f);
                }
            }

            // Not marked when no sample hit the head or the foot, or when both ranges stay within
            // 0.05. A head found with no foot leaves foot at MaxValue and footMax at MinValue, and
            // their difference is negative.
            return head == double.MaxValue
                   && foot == double.MaxValue
                   || headMax - head <= riseTolerance
                   && footMax - foot <= riseTolerance
                ? arc
                : arc with
                {
                    HeadOrFootNotLevel = true
                };
        }

        /// <summary>
        /// Whether the vertical faces carry any window or door opening.
        /// </summary>
        internal static bool CarriesOpenings(List<Face>? faces)
        {
            // Null faces fail here on Where; callers must pass a list.
            var (winHoles, doorHoles) = ExtractWallHole(
                faces!.Where(f => FaceUtils.IsVerticalFace(f, 0.1)).ToList());
            // A door found only by its stepped outline (ExtractDoorHole) also counts as an
            // opening.
            return winHoles.Count > 0 || doorHoles.Count > 0
                   || ExtractDoorHole(FaceUtils.GetVerticalFaces(faces, 0.1, MIN_WALL_HEIGHT)).Count > 0;
        }

        public static List<WallSegment> ExtractWallProperties(List<Face> faces, IReadOnlyList<Face> solidFaces, double holePairingTolerance = DefaultHolePairingTolerance)
        {
            var segments = ExtractWallSegments(faces, solidFaces);
            var returnableSegments = MapHolesToWallSegments(segments, faces, holePairingTolerance);

            return returnableSegments;
        }

        /// <summary>
        /// Transforms a group of faces into wall segments, leaving out the faces that
        /// touch a face carrying openings.
        /// </summary>
        private static List<WallSegment> ExtractGroupSegments(List<Face> faceGroup, int groupIndex)
        {
            // Split the group into main faces and hole faces
            var mainFaces = faceGroup.Where(f => f.Holes != null && f.Holes.Count > 0).ToList();
            var holeFaces = new List<Face>();

            foreach (var face in faceGroup)
            {
                bool isHoleMerged = false;

                // Check whether this face touches a face with openings.
                foreach (var mainFace in mainFaces)
                {
                    if (face != mainFace && FaceUtils.IsFaceTouchingSurface(face, mainFace))
                    {
                        isHoleMerged = true;
                        break;
                    }
                }

                if (!isHoleMerged)
                {
                    holeFaces.Add(face);
                }
            }

            List<WallSegment> result = ExtractWallSegment(holeFaces);

            return result;
        }

        /// <summary>
        /// Adds ONLY those elements from WallSegments that do not cause containment issues.
        /// A wall segment is rejected only if it is strictly contained within an existing wall.
        /// If an existing wall is strictly contained within a new segment, the existing wall is replaced.
        /// </summary>
        internal static void AddWithoutContained(List<WallSegment> segments, List<WallSegment> wallSegments)
        {
            var approvedWalls = new List<WallSegment>();
            var indicesToDelete = new List<int>();

            foreach (var wall in wallSegments)
            {
                bool isNewWallApproved = true;

                // The new wall is compared only with walls already in the list, not with the
                // others in this batch, so two new walls that contain each other are both added.
                for (int i = 0; i < segments.Count; i++)
                {
                    var existingWall = segments[i];
                    var relationship = GetSegmentRelationship(wall, existingWall);

                    if (relationship == SegmentRelationship.NewInsideExisting)
                    {
                        // The new wall is strictly contained inside an existing one -> Reject
                        isNewWallApproved = false;
                        break;
                    }
                    else if (relationship == SegmentRelationship.ExistingInsideNew)
                    {
                        // The new wall strictly contains an existing one -> Keep both, but mark the existing for deletion
                        indicesToDelete.Add(i);
                    }
                }

                if (isNewWallApproved)
                {
                    approvedWalls.Add(wall);
                }
            }

            // Delete completely contained existing walls from the primary list
            foreach (var i in indicesToDelete.Distinct().OrderByDescending(i => i))
            {
                segments.RemoveAt(i);
            }

            // Add the newly approved walls to the main list
            segments.AddRange(approvedWalls);
        }

        /// <summary>
        /// Extracts the wall strips of the plan, merges and stitches them, and turns
        /// them into wall segments with their head and foot profiles.
        /// </summary>
        private static List<WallSegment> ExtractStripSegments(
            WallPlanRegion? region,
            int faceCount,
            IReadOnlySet<int>? consumedRuns = null,
            IReadOnlyList<Vector2>? pins = null)
        {
            // Consumed runs are the boundary runs the curved bands have taken, so the strips do
            // not read them again.
            var stitched = WallStripExtractor.Extract(region, consumedRuns);

            var pieces = StitchSegments(
                MergeCollinearSegments(stitched.Strips, pins, isMaterialAt: region!.Contains),
                pins);

            var result = new List<WallSegment>();
            foreach (var seg in pieces)
            {
                double height = seg.MaxZ - seg.MinZ;
                // A piece with no height (or an unknown one) is no wall
                if (!(height > MIN_WALL_HEIGHT))
                {
                    continue;
                }

                // Thickness is floored at 0.1 ft here, the same as the footprint path.
                double thickness = seg.Thickness < 0.1 ? 0.1 : seg.Thickness;

                result.Add(new WallSegment(
                    new Vector3(seg.Start.X, seg.Start.Y, seg.MinZ),
                    new Vector3(seg.End.X, seg.End.Y, seg.MinZ),
                    thickness,
                    height,
                    seg.MinZ)
                {
                    HeadSamples = WallHeadProfile.Read(region!, seg.Start, seg.End, thickness),
                    FootSamples = WallHeadProfile.ReadFoot(region!, seg.Start, seg.End, thickness),
                    GapsFilled = seg.GapsFilled,
                    GapsLeftOpen = seg.GapsLeftOpen
                });
            }

            int overThick = result.Count(s => s.Thickness > THICK_WALL_FEET);
            if (stitched.RejectedCrossing + stitched.RejectedVoid > 0 || overThick > 0)
            {
                Log.Info($"[WALL] plan of {faceCount} face(s): {region!.Runs.Count} boundary runs, "
                    + $"{stitched.Candidates} pairs looked at, {stitched.RejectedCrossing} turned down "
                    + $"across a room or a gap, {stitched.RejectedVoid} turned down over a void, "
                    + $"{stitched.Strips.Count} strips, {result.Count} walls, {overThick} thicker than 1 m");
            }
            return result;
        }
        
        /// <summary>
        /// Maps hole faces onto the nearest wall segments.
        /// It preserves the complete wall segment property.
        /// </summary>
        public static List<WallSegment> MapHolesToWallSegments(
            List<WallSegment> segments,
            List<Face> holeFaces, double holePairingTolerance = DefaultHolePairingTolerance)
        {
            // Returns the input list itself (not a copy) when there is nothing to map.
            if (segments.Count == 0 || holeFaces.Count == 0)
                return segments;

            // Extract and classify the hole faces
            var (windowHoles, doorHoles) = ExtractWallHole(holeFaces);

            // Pair up both sides of each opening: the two sides are what place it
            // across the wall's thickness.
            var pairedWindowHoles = GroupHolesIntoCompleteAndPartial(windowHoles, holePairingTolerance).PairedHole;
            var pairedDoorHoles = GroupHolesIntoCompleteAndPartial(doorHoles, holePairingTolerance).PairedHole;
            var extractedDoorHoles = ExtractDoorHole(FaceUtils.GetVerticalFaces(holeFaces, 0.1, MIN_WALL_HEIGHT));
            // Paired face holes come first. Stepped-outline doors are added only when no door
            // already sits within MIN_COUNTED_GAP of them.
            var fallbackDoorHoles = MergeUniqueDoorHoles(pairedDoorHoles, extractedDoorHoles);
            
            // Prepare lists to hold assignments for each wall segment
            var windowHoleLists = segments.Select(s => s.Holes != null ? new List<WallHole>(s.Holes) : new List<WallHole>()).ToList();
            var doorHoleLists = segments.Select(s => s.DoorHoles != null ? new List<WallHole>(s.DoorHoles) : new List<WallHole>()).ToList();

            var unmatchedWindow = AssignToClosestSegments(pairedWindowHoles, segments, windowHoleLists);
            var unmatchedDoors  = AssignToClosestSegments(fallbackDoorHoles, segments, doorHoleLists);

            // A hole with no wall to mount to is reported, with where it is.
            if (unmatchedWindow.Count + unmatchedDoors.Count > 0)
            {
                Log.Info(
                    $"[WALL] {unmatchedWindow.Count} window and {unmatchedDoors.Count} door opening(s) "
                    + "are on no wall segment and are left out: "
                    + string.Join("; ", unmatchedWindow.Concat(unmatchedDoors).Take(5).Select(DescribeHole)));
            }

            // Create the final list while preserving all original wall properties
            var resultSegments = new List<WallSegment>(segments.Count);
            
            for (int i = 0; i < segments.Count; i++)
            {
                var currentHoles = windowHoleLists[i];
                var currentDoorHoles = doorHoleLists[i];

                var mappedSegment = currentHoles.Count > 0 || currentDoorHoles.Count > 0
                    ? segments[i] with 
                    { 
                        Holes = currentHoles.Count > 0 ? currentHoles : null,
                        DoorHoles = currentDoorHoles.Count > 0 ? currentDoorHoles : null
                    }
                    : segments[i];

                resultSegments.Add(mappedSegment);
            }

            return resultSegments;
        }
        
        // --- Required extensions and private methods ---

        /// <summary>
        /// Assigns each hole to the closest matching wall segment. Holes that no wall
        /// answers for are returned to the caller.
        /// </summary>
        private static List<WallHole> AssignToClosestSegments(
            List<WallHole> holes,
            List<WallSegment> segments,
            List<List<WallHole>> holesOfSegment)
        {
            var unmatched = new List<WallHole>();
            foreach (var hole in holes)
            {
                // Partial holes (no back side) are never assigned or reported.
                if (hole.BackCentroid == null)
                {
                    continue;
                }

                var holeMidpoint = GetHoleMidpointCentroid(hole);

                int bestIndex = -1;
                double bestDistance = double.MaxValue;
                bool anyWallLay = false;

                for (int i = 0; i < segments.Count; i++)
                {
                    if (segments[i].IsArc)
                    {
                        continue;
                    }

                    var offset = HoleOffsetFromWall(holeMidpoint, segments[i].Start,
                        segments[i].End, segments[i].Thickness);
                    if (offset == null)
                    {
                        continue;
                    }
                    anyWallLay = true;

                    // An equivalent hole already on this segment removes the segment from the
                    // choice, but the hole still counts as lying on a wall.
                    if (holesOfSegment[i].Any(existing => AreHolesEquivalent(existing, hole)))
                    {
                        continue;
                    }

                    // Strictly less: on a tie the segment already chosen keeps it
                    if (offset < bestDistance)
                    {
                        bestDistance = offset.Value;
                        bestIndex = i;
                    }
                }

                if (bestIndex >= 0)
                {
                    holesOfSegment[bestIndex].Add(hole);
                }
                else if (!anyWallLay)
                {
                    unmatched.Add(hole);
                }
            }

            return unmatched;
        }

        /// <summary>
        /// The location of an opening for a report line.
        /// </summary>
        private static string DescribeHole(WallHole hole)
        {
            var p = GetHoleMidpointCentroid(hole);
            return FormattableString.Invariant($"({p.X:F2}, {p.Y:F2}, {p.Z:F2})");
        }

        public static (List<HoleAssignmentSeed> paired, List<HoleAssignmentSeed> partial) BuildPairedSingleFaceHoles(List<WallSegment> singleFaceSegments)
        {
            if (singleFaceSegments.Count == 0)
                return (new List<HoleAssignmentSeed>(), new List<HoleAssignmentSeed>());

            var windowSeeds = new List<HoleAssignmentSeed>();
            var doorSeeds = new List<HoleAssignmentSeed>();

            foreach (var segment in singleFaceSegments)
            {
                if (segment.Holes != null)
                    windowSeeds.AddRange(segment.Holes.Select(h => new HoleAssignmentSeed(h, segment)));
                if (segment.DoorHoles != null)
                    doorSeeds.AddRange(segment.DoorHoles.Select(h => new HoleAssignmentSeed(h, segment)));
            }

            return (PairSingleFaceHoleSeeds(windowSeeds), PairSingleFaceHoleSeeds(doorSeeds));
        }

        public static List<WallSegment> AssignPairedSingleFaceHoles(
            List<WallSegment> targetSegments,
            List<HoleAssignmentSeed> pairedWindowHoles,
            List<HoleAssignmentSeed> pairedDoorHoles)
        {
            if (targetSegments.Count == 0) return targetSegments;

            // Each segment gets fresh, mutable lists so seeds can be added; empty lists go back to
            // null afterwards.
            var result = targetSegments.Select(s => s with
            {
                Holes = s.Holes != null ? new List<WallHole>(s.Holes) : new List<WallHole>(),
                DoorHoles = s.DoorHoles != null ? new List<WallHole>(s.DoorHoles) : new List<WallHole>()
            }).ToList();

            AssignPairedHoleSeedsToSegments(result, pairedWindowHoles, isDoor: false);
            AssignPairedHoleSeedsToSegments(result, pairedDoorHoles, isDoor: true);

            return result.Select(s => s with
            {
                Holes = s.Holes != null && s.Holes.Count > 0 ? s.Holes : null,
                DoorHoles = s.DoorHoles != null && s.DoorHoles.Count > 0 ? s.DoorHoles : null
            }).ToList();
        }

        private static List<WallSegment> ExtractWallSegment(List<Face> faces)
        {
            var segments = new List<WallSegment>();

            // Determining vertical height, Z
            double bottomZ = faces.SelectMany(f => f.Vertices).Min(v => v.Z);
            double topZ = faces.SelectMany(f => f.Vertices).Max(v => v.Z);
            double height = topZ - bottomZ;

            // Faces that are all at one level give no wall.
            if (height <= 0) return segments;

            // Create the footprint
            var footprint = FaceUtils.GetBetterFootPrint(faces, bottomZ, topZ);

            if (footprint != null && footprint.Vertices.Count >= 3)
            {
                // Centerlines of the footprint with their thickness
                var wallSegments2D = GetWallSegments2D(
                    footprint.Vertices,
                    footprint.Holes.Select(h => h.Vertices).ToList()
                );

                foreach (var segment2D in wallSegments2D)
                {
                    // Create a segment using the resulting vertices
                    var s = new Vector3(segment2D.Start.X, segment2D.Start.Y, bottomZ);
                    var e = new Vector3(segment2D.End.X, segment2D.End.Y, bottomZ);
                    // Floor the thickness so a wall never comes out thinner than 0.1 ft
                    var thickness = segment2D.Thickness < 0.1 ? 0.1 : segment2D.Thickness;

                    segments.Add(new WallSegment(s, e, thickness, height, bottomZ)
                    {
                        GapsFilled = segment2D.GapsFilled,
                        GapsLeftOpen = segment2D.GapsLeftOpen
                    });
                }
            }
            else
            {
                // Fallback: The shape is incomplete, select only the edges at the top (Zero Width)
                return FindZeroWidthWallSegments(faces);
            }

            return segments;
        }

        /// <summary>
        /// Identifies door holes by analyzing the vertical short edges of the door openings at the top and bottom faces.
        /// </summary>
        public static List<WallHole> ExtractDoorHole(List<Face> verticalFaces)
        {
            var wallHoles = new List<WallHole>();
            var horizontalHoleDiagnostics = new List<(List<Vector3> Boundary, Vector3 Normal, Vector3 Centroid)>();

            foreach (var face in verticalFaces)
            {
                if (face.Vertices.Count < 3)
                    continue;

                // Z is rounded to 4 decimals so near-equal levels count as one. A face with only
                // two levels (a plain rectangle) has no stepped outline and holds no door.
                var distinctZ = face.Vertices
                    .Select(v => Math.Round(v.Z, 4))
                    .Distinct()
                    .OrderBy(z => z)
                    .ToList();

                if (distinctZ.Count <= 2)
                {
                    continue;
                }

                double bottomLevel = distinctZ[0];
                double topLevel = distinctZ[distinctZ.Count - 1];
                var holeBoundaries = OpenBaseDoorway.Fit(
                    face, ExtractDoorBoundariesFromFace(face, bottomLevel, topLevel));

                foreach (var boundary in holeBoundaries)
                {
                    if (boundary.Count < 3)
                    {
                        continue;
                    }

                    var normal = Geometry3D.ComputePolygonNormal(boundary);
                    normal = NormalizeVector(normal);

                    // Calculate the hole centroid as well
                    var centroid = new Vector3(
                        boundary.Average(v => v.X),
                        boundary.Average(v => v.Y),
                        boundary.Average(v => v.Z));

                    horizontalHoleDiagnostics.Add((boundary, normal, centroid));
                }
            }

            if (horizontalHoleDiagnostics.Count == 0)
            {
                return wallHoles;
            }

            // Pairing holes whose centroids lie along the front side's normal
            var usedDiagnostics = new HashSet<int>();

            for (int i = 0; i < horizontalHoleDiagnostics.Count; i++)
            {
                if (usedDiagnostics.Contains(i))
                    continue;

                var current = horizontalHoleDiagnostics[i];

                int matchIndex = -1;

                for (int j = i + 1; j < horizontalHoleDiagnostics.Count; j++)
                {
                    if (usedDiagnostics.Contains(j))
                        continue;

                    var candidate = horizontalHoleDiagnostics[j];

                    var toCandidate = new Vector3(
                        candidate.Centroid.X - current.Centroid.X,
                        candidate.Centroid.Y - current.Centroid.Y,
                        candidate.Centroid.Z - current.Centroid.Z);
                    double dot = toCandidate.X * current.Normal.X
                                 + toCandidate.Y * current.Normal.Y
                                 + toCandidate.Z * current.Normal.Z;
                    double toCandidateLength = Math.Sqrt(
                        toCandidate.X * toCandidate.X
                        + toCandidate.Y * toCandidate.Y
                        + toCandidate.Z * toCandidate.Z);
                    double normalLength = Math.Sqrt(
                        current.Normal.X * current.Normal.X
                        + current.Normal.Y * current.Normal.Y
                        + current.Normal.Z * current.Normal.Z);

                    // The candidate must lie exactly along this side's normal, within 1e-9: |dot|
                    // equals |v|·|n|. Any skew at all stops them from pairing.
                    if (Math.Abs(Math.Abs(dot) - toCandidateLength * normalLength) <= 1e-9)
                    {
                        matchIndex = j;
                        break;
                    }
                }

                if (matchIndex >= 0)
                {
                    var matchedHoleDiagnostic = horizontalHoleDiagnostics[matchIndex];

                    usedDiagnostics.Add(i);
                    usedDiagnostics.Add(matchIndex);

                    // The front side is the one whose normal points toward the back side
                    var front = current;
                    var back = matchedHoleDiagnostic;
                    var frontToBack = new Vector3(
                        back.Centroid.X - front.Centroid.X,
                        back.Centroid.Y - front.Centroid.Y,
                        back.Centroid.Z - front.Centroid.Z);
                    // The side whose normal points toward the other side becomes the front.
                    if (frontToBack.X * front.Normal.X + frontToBack.Y * front.Normal.Y + frontToBack.Z * front.Normal.Z < 0)
                    {
                        (front, back) = (back, front);
                    }

                    wallHoles.Add(new WallHole(
                        front.Boundary,
                        front.Normal,
                        front.Centroid,
                        back.Boundary,
                        back.Centroid));
                }
                else
                {
                    // Unmatched hole: its own boundary serves as both sides
                    usedDiagnostics.Add(i);

                    wallHoles.Add(new WallHole(
                        current.Boundary,
                        current.Normal,
                        current.Centroid,
                        new List<Vector3>(current.Boundary),
                        current.Centroid));
                }
            }

            return wallHoles;
        }

        /// <summary>
        /// From the vertical face, it extracts the door/window hole part 
        /// into a closed polygon based on the previously found Z levels,
        /// from low to high.
        /// </summary>
        private static List<List<Vector3>> ExtractDoorBoundariesFromFace(Face face, double bottomLevel, double topLevel)
        {
            var doorBoundaries = new List<List<Vector3>>();
            var vertices = face.Vertices;

            if (vertices.Count < 3)
                return doorBoundaries;

            // Top and bottom vertices
            var topVerticesSet = new HashSet<Vector3>(
                vertices.Where(v => Math.Abs(v.Z - topLevel) < PIN_TOLERANCE)
            );
            var bottomVerticesSet = new HashSet<Vector3>(
                vertices.Where(v => Math.Abs(v.Z - bottomLevel) < PIN_TOLERANCE)
            );

            // The vertices between the top and bottom levels border the openings
            var holeVertices = new HashSet<Vector3>(
                vertices.Where(v => !topVerticesSet.Contains(v) && !bottomVerticesSet.Contains(v))
            );

            // Edges touching an opening vertex
            var touchIndices = new List<int>();
            for (int i = 0; i < vertices.Count; i++)
            {
                var current = vertices[i];
                var next = vertices[(i + 1) % vertices.Count];
                bool isCurrentHole = holeVertices.Contains(current);
                bool isNextHole = holeVertices.Contains(next);

                if (isCurrentHole || isNextHole)
                {
                    touchIndices.Add(i);
                }
            }

            // If there are no holes in this face, return it empty
            if (touchIndices.Count == 0)
                return doorBoundaries;

            // From the found adjacent points, extract only consecutive index clusters as closed polygons

            var currentPolygon = new List<Vector3>();
            int? lastIndex = null;

            for (int i = 0; i < touchIndices.Count; i++)
            {
                int idx = touchIndices[i];
                var current = vertices[idx];
                var next = vertices[(idx + 1) % vertices.Count];

                // If the index is not contiguous, close the current cluster and save it
                bool isContiguous = true;
                if (lastIndex != null)
                {
                    // Edge indices that wrap from the last vertex to the first still count as one
                    // run.
                    isContiguous = (idx == lastIndex + 1) || (lastIndex == vertices.Count - 1 && idx == 0);
                    if (!isContiguous && currentPolygon.Count > 0)
                    {
                        if (currentPolygon.Count >= 3)
                            doorBoundaries.Add(new List<Vector3>(currentPolygon));
                        currentPolygon.Clear();
                    }
                }

                // Add both vertices forming the edge to the current polygon
                    if (!currentPolygon.Contains(current))
                        currentPolygon.Add(current);
                    if (!currentPolygon.Contains(next))
                        currentPolygon.Add(next);

                lastIndex = idx;
            }

            // If closed loop point(start-end),merge it into the first cluster
            if (doorBoundaries.Count > 0 && currentPolygon.Count > 0)
            {
                int lastTouchIdx = touchIndices[touchIndices.Count - 1];
                int firstTouchIdx = touchIndices[0];

                bool wrapsAround = (lastTouchIdx == vertices.Count - 1 && firstTouchIdx == 0) || (lastTouchIdx + 1 == firstTouchIdx);

                if (wrapsAround)
                {
                    var firstPolygon = doorBoundaries[0];
                    foreach (var v in currentPolygon)
                    {
                        if (!firstPolygon.Contains(v))
                            firstPolygon.Insert(0, v);
                    }
                }
                else if (currentPolygon.Count >= 3)
                {
                    doorBoundaries.Add(currentPolygon);
                }
            }
            else if (currentPolygon.Count >= 3)
            {
                doorBoundaries.Add(currentPolygon);
            }

            return doorBoundaries;
        }

        private static Vector3 NormalizeVector(Vector3 v)
        {
            double magnitude = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            // A degenerate normal falls back to +Z.
            if (magnitude < 1e-10)
                return new Vector3(0, 0, 1);
            
            return new Vector3(v.X / magnitude, v.Y / magnitude, v.Z / magnitude);
        }
        
        /// <summary>
        /// Splits the holes of the faces into window holes and door holes (those touching
        /// the face boundary), keeping the original faces.
        /// </summary>
        public static (List<FaceHole> windowHoles, List<FaceHole> doorHoles) ExtractWallHole(List<Face> faces)
        {
            var windowHoles = new List<FaceHole>();
            var doorHoles = new List<FaceHole>();

            foreach (var face in faces)
            {
                if (face.Holes != null && face.Holes.Count > 0)
                {
                    foreach (var hole in face.Holes)
                    {
                        var faceHole = new FaceHole(hole.Vertices);

                        // A hole that reaches the face boundary within PIN_TOLERANCE is open at an
                        // edge and is taken as a door.
                        if (Face.IsHoleTouchingFaceBoundary(face, hole, PIN_TOLERANCE))
                        {
                            doorHoles.Add(faceHole);
                        }
                        else
                        {
                            windowHoles.Add(faceHole);
                        }
                    }
                }
            }

            LogHoleList("Window", windowHoles);
            LogHoleList("Door", doorHoles);

            return (windowHoles, doorHoles);
        }

        private static void LogHoleList(string label, List<FaceHole> holes)
        {
            if (holes.Count == 0)
                return;

            for (int i = 0; i < holes.Count; i++)
            {
                _ = holes[i];
            }
        }

        public static List<WallHole> MergeUniqueDoorHoles(
            IEnumerable<WallHole> primary,
            IEnumerable<WallHole> additional)
        {
            var merged = primary.ToList();

            foreach (var hole in additional)
            {
                bool isDuplicate = merged.Any(existing => AreHolesEquivalent(existing, hole));

                if (!isDuplicate)
                {
                    merged.Add(hole);
                }
            }

            return merged;
        }

        /// <summary>
        /// Pairs face holes whose centroids lie along both of their normals into complete
        /// holes; holes left without a partner are returned as partial holes.
        /// </summary>
        /// <param name="faceHoles">The holes to pair.</param>
        /// <param name="parallelTolerance">The largest sine between the connection and each normal.</param>
        /// <returns>The partial holes and the paired holes.</returns>
        public static (List<WallHole> PartialHole, List<WallHole> PairedHole) GroupHolesIntoCompleteAndPartial(List<FaceHole> faceHoles, double parallelTolerance = DefaultHolePairingTolerance)
        {
            var singlePairHoles = new List<WallHole>();
            var MultipairHoles = new List<WallHole>();
            var usedIndices = new bool[faceHoles.Count];

            for (int i = 0; i < faceHoles.Count; i++)
            {
                if (usedIndices[i])
                    continue;

                var current = faceHoles[i];
                bool foundMatch = false;

                // To determine whether the exterior and interior are the same
                for (int j = i + 1; j < faceHoles.Count; j++)
                {
                    if (usedIndices[j])
                        continue;

                    var candidate = faceHoles[j];

                    // The connection between the centroids must run along both normals
                    var connectionVector = new Vector3(
                        candidate.Centroid.X - current.Centroid.X,
                        candidate.Centroid.Y - current.Centroid.Y,
                        candidate.Centroid.Z - current.Centroid.Z
                    );

                    var crossProduct = new Vector3(
                        connectionVector.Y * current.Normal.Z - connectionVector.Z * current.Normal.Y,
                        connectionVector.Z * current.Normal.X - connectionVector.X * current.Normal.Z,
                        connectionVector.X * current.Normal.Y - connectionVector.Y * current.Normal.X
                    );

                    var crossProductNormal = new Vector3(
                        connectionVector.Y * candidate.Normal.Z - connectionVector.Z * candidate.Normal.Y,
                        connectionVector.Z * candidate.Normal.X - connectionVector.X * candidate.Normal.Z,
                        connectionVector.X * candidate.Normal.Y - connectionVector.Y * candidate.Normal.X
                    );

                    double cpLength = Math.Sqrt(
                        crossProduct.X * crossProduct.X + 
                        crossProduct.Y * crossProduct.Y + 
                        crossProduct.Z * crossProduct.Z
                    );
                    double cpNormalLength = Math.Sqrt(
                        crossProductNormal.X * crossProductNormal.X + 
                        crossProductNormal.Y * crossProductNormal.Y + 
                        crossProductNormal.Z * crossProductNormal.Z
                    );
                    double connectionLength = Math.Sqrt(
                        connectionVector.X * connectionVector.X + 
                        connectionVector.Y * connectionVector.Y + 
                        connectionVector.Z * connectionVector.Z
                    );

                    // Centroids that coincide cannot define a direction, so they never pair.
                    if (connectionLength < MIN_WALL_HEIGHT)
                        continue;

                    // |c × n| / |c| is the sine of the angle between the connection and the unit
                    // normal. E.g. a tolerance of 0.1 allows about 5.7 degrees.
                    double cpRatio = cpLength / connectionLength;
                    double cpNormalRatio = cpNormalLength / connectionLength;

                    bool isConnectionParallel = cpRatio < parallelTolerance;
                    bool isConnectionParallelOnNormal = cpNormalRatio < parallelTolerance;

                    if (isConnectionParallel && isConnectionParallelOnNormal)
                    {
                        // Exterior + interior pair = complete hole
                        MultipairHoles.Add(new WallHole(
                            current.Vertices,       // surface
                            current.Normal,         // normal
                            current.Centroid,       // centroid
                            candidate.Vertices,     // back
                            candidate.Centroid      // back centroid
                        ));

                        usedIndices[i] = true;
                        usedIndices[j] = true;
                        foundMatch = true;
                        break;
                    }
                }

                if (!foundMatch)
                {
                    // A hole without a partner is kept as a partial hole
                    singlePairHoles.Add(new WallHole(
                        current.Vertices,
                        current.Normal,
                        current.Centroid,
                        null,
                        null
                    ));
                    usedIndices[i] = true;
                }
            }

            return (singlePairHoles, MultipairHoles);
        }

        /// <summary>
        /// The centroid (midpoint of both sides) of a hole.
        /// Used whenever the hole's actual position in space is needed.
        /// </summary>
        private static Vector3 GetHoleMidpointCentroid(WallHole hole)
        {
            // A hole with no back side falls back to its front centroid.
            Vector3 backCentroid = hole.BackCentroid != null ? hole.BackCentroid.Value : hole.FrontCentroid;

            return new Vector3(
                (hole.FrontCentroid.X + backCentroid.X) * 0.5,
                (hole.FrontCentroid.Y + backCentroid.Y) * 0.5,
                (hole.FrontCentroid.Z + backCentroid.Z) * 0.5);
        }
        
        private static List<HoleAssignmentSeed> PairSingleFaceHoleSeeds(List<HoleAssignmentSeed> candidates)
        {
            if (candidates.Count == 0)
                return new List<HoleAssignmentSeed>();

            // If a complete pair (both faces) is not found, the hole is not assigned to any wall
            var boundedCandidates = candidates
                .Where(c => c.Hole.FrontBoundary.Count >= 3)
                .Select(c => (seed: c, faceHole: new FaceHole(c.Hole.FrontBoundary)))
                .ToList();

            // At least two bounded holes are needed to form a pair.
            if (boundedCandidates.Count < 2)
                return new List<HoleAssignmentSeed>();

            var paired = new List<HoleAssignmentSeed>();
            var used = new bool[boundedCandidates.Count];
            var parallelTolerance = DefaultHolePairingTolerance;

            for (int i = 0; i < boundedCandidates.Count; i++)
            {
                if (used[i])
                    continue;

                var (seedI, faceHoleI) = boundedCandidates[i];

                for (int j = i + 1; j < boundedCandidates.Count; j++)
                {
                    if (used[j])
                        continue;

                    var (seedJ, faceHoleJ) = boundedCandidates[j];

                    if (!AreHoleFacesPairable(faceHoleI, faceHoleJ, parallelTolerance))
                        continue;

                    var combinedHole = new WallHole(
                        seedI.Hole.FrontBoundary,
                        faceHoleI.Normal,
                        faceHoleI.Centroid,
                        seedJ.Hole.FrontBoundary,
                        faceHoleJ.Centroid);

                    paired.Add(new HoleAssignmentSeed(combinedHole, seedI.SourceSegment));
                    used[i] = true;
                    used[j] = true;
                    break;
                }
            }

            return paired;
        }

        private static bool AreHoleFacesPairable(FaceHole hole1, FaceHole hole2, double parallelTolerance)
        {
            var connectionVector = new Vector3(
                hole2.Centroid.X - hole1.Centroid.X,
                hole2.Centroid.Y - hole1.Centroid.Y,
                hole2.Centroid.Z - hole1.Centroid.Z);

            var crossProductFirst = new Vector3(
                connectionVector.Y * hole1.Normal.Z - connectionVector.Z * hole1.Normal.Y,
                connectionVector.Z * hole1.Normal.X - connectionVector.X * hole1.Normal.Z,
                connectionVector.X * hole1.Normal.Y - connectionVector.Y * hole1.Normal.X);

            var crossProductSecond = new Vector3(
                connectionVector.Y * hole2.Normal.Z - connectionVector.Z * hole2.Normal.Y,
                connectionVector.Z * hole2.Normal.X - connectionVector.X * hole2.Normal.Z,
                connectionVector.X * hole2.Normal.Y - connectionVector.Y * hole2.Normal.X);

            double connectionLength = Math.Sqrt(
                connectionVector.X * connectionVector.X +
                connectionVector.Y * connectionVector.Y +
                connectionVector.Z * connectionVector.Z);

            if (connectionLength < MIN_WALL_HEIGHT)
                return false;

            double crossFirstLength = Math.Sqrt(
                crossProductFirst.X * crossProductFirst.X +
                crossProductFirst.Y * crossProductFirst.Y +
                crossProductFirst.Z * crossProductFirst.Z);

            double crossSecondLength = Math.Sqrt(
                crossProductSecond.X * crossProductSecond.X +
                crossProductSecond.Y * crossProductSecond.Y +
                crossProductSecond.Z * crossProductSecond.Z);

            double firstRatio = crossFirstLength / connectionLength;
            double secondRatio = crossSecondLength / connectionLength;

            return firstRatio < parallelTolerance && secondRatio < parallelTolerance;
        }

        /// <summary>
        /// Assigns paired hole seeds to the closest parallel wall segment of comparable length.
        /// </summary>
        private static void AssignPairedHoleSeedsToSegments(
            List<WallSegment> targetSegments,
            List<HoleAssignmentSeed> pairedHoles,
            bool isDoor)
        {
            foreach (var seed in pairedHoles)
            {
                if (seed.Hole.BackCentroid == null)
                    continue;

                var centroid = GetHoleMidpointCentroid(seed.Hole);

                int bestIndex = -1;
                double bestDistance = double.MaxValue;

                for (int i = 0; i < targetSegments.Count; i++)
                {
                    var targetSegment = targetSegments[i];

                    if (targetSegment.IsArc)
                        continue;

                    // A seed goes only to a segment parallel (|cos| >= 0.995) and of similar
                    // length to the segment it came from.
                    if (!IsParallelAndComparableLength(targetSegment, seed.SourceSegment))
                        continue;

                    if (!IsHoleWithinWallSegment(
                            centroid,
                            targetSegment.Start,
                            targetSegment.End,
                            targetSegment.Thickness))
                    {
                        continue;
                    }

                    var lineDistance = DistancePointToSegment2D(centroid, targetSegment.Start, targetSegment.End);

                    if (lineDistance < bestDistance)
                    {
                        bestDistance = lineDistance;
                        bestIndex = i;
                    }
                }

                if (bestIndex < 0)
                    continue;

                var targetSegment2 = targetSegments[bestIndex];

                if (isDoor)
                {
                    // targetSegment2 is a record holding the same list instance, so adding here
                    // changes the list inside result.
                    if (targetSegment2.DoorHoles.Any(existing => AreHolesEquivalent(existing, seed.Hole)))
                        continue;
                    targetSegment2.DoorHoles.Add(seed.Hole);
                }
                else
                {
                    if (targetSegment2.Holes.Any(existing => AreHolesEquivalent(existing, seed.Hole)))
                        continue;
                    targetSegment2.Holes.Add(seed.Hole);
                }

                targetSegments[bestIndex] = targetSegment2;
            }
        }
        
        private static bool IsParallelAndComparableLength(WallSegment left, WallSegment right)
        {
            var leftStart = new Vector2(left.Start.X, left.Start.Y);
            var leftEnd = new Vector2(left.End.X, left.End.Y);
            var rightStart = new Vector2(right.Start.X, right.Start.Y);
            var rightEnd = new Vector2(right.End.X, right.End.Y);

            var leftVector = new Vector2(leftEnd.X - leftStart.X, leftEnd.Y - leftStart.Y);
            var rightVector = new Vector2(rightEnd.X - rightStart.X, rightEnd.Y - rightStart.Y);

            double leftLength = Math.Sqrt(leftVector.X * leftVector.X + leftVector.Y * leftVector.Y);
            double rightLength = Math.Sqrt(rightVector.X * rightVector.X + rightVector.Y * rightVector.Y);

            if (leftLength < MIN_WALL_HEIGHT || rightLength < MIN_WALL_HEIGHT)
                return false;

            leftVector = new Vector2(leftVector.X / leftLength, leftVector.Y / leftLength);
            rightVector = new Vector2(rightVector.X / rightLength, rightVector.Y / rightLength);
            var dot = Math.Abs(leftVector.Dot(rightVector));

            if (dot < 0.995)
                return false;

            // Lengths may differ by 5% of the shorter one, but never by less than 0.1. E.g. 10 and
            // 10.4 match, 10 and 10.6 do not.
            var maxLengthGap = Math.Max(0.1, Math.Min(leftLength, rightLength) * 0.05);
            return Math.Abs(leftLength - rightLength) <= maxLengthGap;
        }

        private static double DistancePointToSegment2D(Vector3 point, Vector3 start, Vector3 end)
        {
            var segment = new Vector2(end.X - start.X, end.Y - start.Y);
            var segmentLengthSquared = segment.X * segment.X + segment.Y * segment.Y;
            // A zero-length segment is never the closest.
            if (segmentLengthSquared < 1e-12)
                return double.MaxValue;

            var startToPoint = new Vector2(point.X - start.X, point.Y - start.Y);
            var t = (startToPoint.X * segment.X + startToPoint.Y * segment.Y) / segmentLengthSquared;
            t = Math.Max(0.0, Math.Min(1.0, t));

            var projection = new Vector2(start.X + t * segment.X, start.Y + t * segment.Y);
            var dx = point.X - projection.X;
            var dy = point.Y - projection.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
        
        private static bool AreHolesEquivalent(WallHole existing, WallHole candidate)
        {
            // Comparison is valid regardless of the hole's direction (normal)
            var d1 = DistanceVector3.DistanceTo(GetHoleMidpointCentroid(existing), GetHoleMidpointCentroid(candidate));
            
            // Holes count as the same when their midpoints are within MIN_COUNTED_GAP, whichever
            // way they face.
            if (d1 <= MIN_COUNTED_GAP)
            {
                return true;
            }
            return false;
        }

        private static bool IsHoleWithinWallSegment(
            Vector3 holeCentroid,
            Vector3 wallStart,
            Vector3 wallEnd,
            double thickness)
        {
            return HoleOffsetFromWall(holeCentroid, wallStart, wallEnd, thickness) != null;
        }

        /// <summary>
        /// How far off the wall's own centreline a point lies, with the
        /// along-wall extent checked too. Points outside the wall return <c>null</c>.
        /// </summary>
        private static double? HoleOffsetFromWall(
            Vector3 holeCentroid,
            Vector3 wallStart,
            Vector3 wallEnd,
            double thickness)
        {
            var dx = wallEnd.X - wallStart.X;
            var dy = wallEnd.Y - wallStart.Y;
            var wallLength = Math.Sqrt(dx * dx + dy * dy);
            // A wall shorter than MIN_WALL_HEIGHT has no direction and takes no openings.
            if (wallLength < MIN_WALL_HEIGHT)
                return null;

            var wallDir = new Vector2(dx / wallLength, dy / wallLength);
            var wallNormal = new Vector2(-wallDir.Y, wallDir.X);

            var hx = holeCentroid.X - wallStart.X;
            var hy = holeCentroid.Y - wallStart.Y;

            var alongWall = hx * wallDir.X + hy * wallDir.Y;
            var perpDistance = Math.Abs(hx * wallNormal.X + hy * wallNormal.Y);

            var maxPerp = thickness * 0.5;

            // Along the wall, half a thickness past either end is allowed; across it,
            // one and a half thicknesses.
            return alongWall >= -maxPerp
                   && alongWall <= wallLength + maxPerp
                   && perpDistance <= thickness * 1.5
                ? perpDistance
                : null;
        }

        /// <summary>
        /// Fallback for faces without a usable footprint: one segment per pair of
        /// consecutive top vertices of each face, with the minimum thickness.
        /// </summary>
        private static List<WallSegment> FindZeroWidthWallSegments(List<Face> faces)
        {
            var segments = new List<WallSegment>();
            foreach (var face in faces)
            {
                double bottom = face.Vertices.Min(v => v.Z);
                double top = face.Vertices.Max(v => v.Z);
                // Exact equality: only vertices at exactly the top Z count.
                var topVertices = face.Vertices.Where(v => v.Z == top).ToList();

                if (topVertices.Count >= 2)
                {
                    for (int i = 1; i < topVertices.Count; i++)
                    {
                        var s = new Vector3(topVertices[i - 1].X, topVertices[i - 1].Y, bottom);
                        var e = new Vector3(topVertices[i].X, topVertices[i].Y, bottom);

                        segments.Add(new WallSegment(
                            s, e, 0.1, top - bottom, bottom));
                    }
                }
            }

            return segments;
        }
        
        private enum SegmentRelationship { NoOverlap, NewInsideExisting, ExistingInsideNew }

        private static SegmentRelationship GetSegmentRelationship(WallSegment segment1, WallSegment segment2)
        {
            // Arcs are never tested for containment against anything.
            if (segment1.IsArc || segment2.IsArc)
                return SegmentRelationship.NoOverlap;

            var s1Start = segment1.Start.As2D();
            var s1End = segment1.End.As2D();
            var s2Start = segment2.Start.As2D();
            var s2End = segment2.End.As2D();

            // segment1 lies inside segment2 when both of its endpoints lie on segment2
            bool seg1FullyInside2 = Geometry2D.IsPointOnLineSegment(s1Start, s2Start, s2End)
                && Geometry2D.IsPointOnLineSegment(s1End, s2Start, s2End);

            if (seg1FullyInside2)
                return SegmentRelationship.NewInsideExisting;

            bool seg2FullyInside1 = Geometry2D.IsPointOnLineSegment(s2Start, s1Start, s1End)
                && Geometry2D.IsPointOnLineSegment(s2End, s1Start, s1End);

            if (seg2FullyInside1)
                return SegmentRelationship.ExistingInsideNew;

            return SegmentRelationship.NoOverlap;
        }
        
        /// <summary>
        /// Extracts wall centerline segments from a 2D polygon footprint.
        /// Each segment carries the distance between the opposing edges that form it
        /// as its thickness. The result is merged and stitched.
        /// </summary>
        /// <param name="polygon">The outer polygon of the footprint.</param>
        /// <param name="holes">Interior hole polygons, in the same coordinate space.</param>
        private static List<WallSegment2D> GetWallSegments2D(
            List<Vector2> polygon,
            List<List<Vector2>> holes)
        {
            if (polygon == null || polygon.Count < 3)
                throw new ArgumentException("Invalid polygon.");

            // Fast path: a 4-corner axis-aligned rectangle maps to a single
            // centerline that runs along its longer axis with thickness =
            // shorter axis.
            if (Geometry2D.IsSimpleRectangle(polygon) && holes.Count == 0)
            {
                double minX = polygon.Min(p => p.X);
                double maxX = polygon.Max(p => p.X);
                double minY = polygon.Min(p => p.Y);
                double maxY = polygon.Max(p => p.Y);
                double width = maxX - minX;
                double height = maxY - minY;

                if (width > height)
                {
                    var thickness = height;
                    var midY = (minY + maxY) / 2.0;
                    var start = new Vector2(minX, midY);
                    var end = new Vector2(maxX, midY);
                    return new List<WallSegment2D> { new WallSegment2D(start, end, thickness) };
                }
                else
                {
                    var thickness = width;
                    var midX = (minX + maxX) / 2.0;
                    var start = new Vector2(midX, minY);
                    var end = new Vector2(midX, maxY);
                    return new List<WallSegment2D> { new WallSegment2D(start, end, thickness) };
                }
            }

            int n = polygon.Count;
            var edges = new List<Geometry2D.Edge>();

            // 1. Build edges for the exterior boundary.
            for (int i = 0; i < n; i++)
            {
                var p1 = polygon[i];
                var p2 = polygon[(i + 1) % n];
                edges.Add(new Geometry2D.Edge(p1, p2, edges.Count));
            }

            // 2. Build edges for each hole boundary.
            foreach (var hole in holes)
            {
                if (hole == null || hole.Count < 3) continue;
                for (int i = 0; i < hole.Count; i++)
                {
                    var p1 = hole[i];
                    var p2 = hole[(i + 1) % hole.Count];
                    edges.Add(new Geometry2D.Edge(p1, p2, edges.Count));
                }
            }

            // 3. Generate centerline segments from opposing parallel edges.
            var rawSegments = new List<WallSegment2D>();

            for (int i = 0; i < edges.Count; i++)
            {
                for (int j = 0; j < edges.Count; j++)
                {
                    // Compare by edge Index, not list position, so each unordered pair of edges is
                    // tried once.
                    if (edges[i].Index >= edges[j].Index)
                        continue;

                    var edgeA = edges[i];
                    var edgeB = edges[j];

                    if (!Geometry2D.IsOpposingParallel(edgeA, edgeB))
                        continue;

                    double distance = Geometry2D.GetPerpendicularDistance(edgeA, edgeB);
                    var centerSeg = GenerateMidline(edgeA, edgeB, distance);

                    // Skip midlines that are too short (< 0.1) or much thicker than long
                    // (thickness/length > 3). A short overlap between edges that are far apart is
                    // a cross-section of the shape, not a wall.
                    if (centerSeg == null || centerSeg.Thickness / centerSeg.Length > MAX_ASPECT_RATIO || centerSeg.Length < MIN_SEGMENT_LENGTH)
                        continue;

                    // Where thickness is between 1 and 3 times the length the piece is turned 90
                    // degrees, so the longer side becomes the centreline.
                    if (centerSeg.Thickness > centerSeg.Length)
                        centerSeg = SwapSegmentProperty(centerSeg);

                    // Centerlines outside the material are not targets.
                    var mid = Geometry2D.MidPoint(centerSeg.Start, centerSeg.End);
                    // A midline of two opposing edges can fall in a courtyard or outside the
                    // footprint; only midlines inside the material are kept.
                    if (!Geometry2D.IsPointInPolygon(mid, polygon))
                        continue;
                    if (Geometry2D.IsPointInAnyHole(mid, holes))
                        continue;
                    rawSegments.Add(centerSeg);
                }
            }

            return StitchSegments(MergeCollinearSegments(
                rawSegments, isMaterialAt: p => Geometry2D.IsPointInPolygon(p, polygon)
                    && !Geometry2D.IsPointInAnyHole(p, holes)));
        }

        private static WallSegment2D SwapSegmentProperty(WallSegment2D segment)
        {
            var mid = Geometry2D.MidPoint(segment.Start, segment.End);

            var direction = segment.End - segment.Start;
            var perp = new Vector2(-direction.Y, direction.X);
            var perpN = perp.GetNormalized();

            var temp = segment.Thickness;
            var dist = segment.Length;

            // Zero thickness would give a zero-length centreline, so the piece is returned
            // unchanged.
            if (temp < 1e-9) return segment;

            // perp length to half the width
            Vector2 halfWidthVec = Geometry2D.Scale(perpN, temp / 2.0);
            var newStart = mid - halfWidthVec;
            var newEnd = mid + halfWidthVec;

            return new WallSegment2D(newStart, newEnd, dist);
        }
        
        /// <summary>
        /// Generates a centerline over the overlap of two opposing edges.
        /// </summary>
        private static WallSegment2D? GenerateMidline(Geometry2D.Edge e1, Geometry2D.Edge e2, double thickness)
        {
            // Project the ends of e2 onto e1's direction
            double j = (e2.P1 - e1.P1).Dot(e1.Vector);
            double a = (e2.P2 - e1.P1).Dot(e1.Vector);

            double k1 = Math.Min(j, a);
            double k2 = Math.Max(j, a);

            double overlapStart = Math.Max(0.0, k1);
            double overlapEnd = Math.Min(e1.Length, k2);

            // Edges that overlap by less than 1e-3 along e1 yield no midline.
            if (overlapStart >= overlapEnd - 1e-3) return null;

            var pStart1 = e1.P1 + Geometry2D.Scale(e1.Vector, overlapStart);
            var pEnd1 = e1.P1 + Geometry2D.Scale(e1.Vector, overlapEnd);

            // Project the overlap's ends onto e2.
            var p1OnE2 = Geometry2D.ProjectPointOntoLine(pStart1, e2);
            var p2OnE2 = Geometry2D.ProjectPointOntoLine(pEnd1, e2);

            // Midpoint of both projected extents = centerline.
            var centerStart = Geometry2D.MidPoint(pStart1, p1OnE2);
            var centerEnd = Geometry2D.MidPoint(pEnd1, p2OnE2);

            return new WallSegment2D(centerStart, centerEnd, thickness);
        }
        
        /// <summary>
        /// Merges collinear segments based on their Thickness tolerance.
        /// </summary>

        private static List<WallSegment2D> MergeCollinearSegments(
            List<WallSegment2D> segments,
            IReadOnlyList<Vector2>? pins = null,
            Func<Vector2, bool>? isMaterialAt = null)
        {
            if (segments.Count == 0) return segments;

            foreach (var seg in segments)
            {
                // Orient every piece from lower X to higher X, or from lower Y to higher Y when it
                // is nearly vertical (|dX| < 1e-3). This changes the caller's segment objects in
                // place.
                if (seg.Start.X > seg.End.X || (Math.Abs(seg.Start.X - seg.End.X) < 1e-3 && seg.Start.Y > seg.End.Y))
                {
                    (seg.Start, seg.End) = (seg.End, seg.Start);
                }
            }

            var mergedResult = new List<WallSegment2D>();
            var used = new bool[segments.Count];

            for (int i = 0; i < segments.Count; i++)
            {
                if (used[i]) continue;

                var current = segments[i];
                used[i] = true;

                bool fusionHappened = true;
                // Keep absorbing candidates until a full pass adds none. A merge lengthens
                // current, which can bring pieces that were skipped earlier within tolerance.
                while (fusionHappened)
                {
                    fusionHappened = false;
                    for (int j = 0; j < segments.Count; j++)
                    {
                        if (used[j]) continue;

                        var candidate = segments[j];

                        var gap = MeasureCollinearGap(current, candidate);
                        if (gap.HasValue
                            && gap.Value.Axial <= gap.Value.Tolerance)
                        {
                            // After a merge current spans the two points farthest apart of the
                            // four ends. For collinear pieces those are the outer ends of the
                            // union.
                            var allPoints = new[] { current.Start, current.End, candidate.Start, candidate.End };
                            // Keep the widest span of the four points
                            double maxDist = -1;
                            Vector2 finalStart = current.Start, finalEnd = current.End;

                            for (int p1i = 0; p1i < allPoints.Length; p1i++)
                            {
                                for (int p2i = 0; p2i < allPoints.Length; p2i++)
                                {
                                    double dist = DistanceVector2.DistanceTo(allPoints[p1i], allPoints[p2i]);
                                    if (dist > maxDist)
                                    {
                                        maxDist = dist;
                                        finalStart = allPoints[p1i];
                                        finalEnd = allPoints[p2i];
                                    }
                                }
                            }

                            // A merge that would drop a pinned point is not made
                            if (DropsPinnedPoint(allPoints, finalStart, finalEnd, pins))
                            {
                                // Skipping here leaves candidate unused, so another piece can
                                // still take it or it comes out as its own piece.
                                continue;
                            }

                            // Count the gap this merge fills when there is no material in it
                            if (isMaterialAt != null && IsEmptyGap(gap.Value, isMaterialAt))
                            {
                                current.GapsFilled++;
                            }

                            current.Start = finalStart;
                            current.End = finalEnd;
                            // Plain average. After several merges the earlier pieces weigh less
                            // than the newest one; e.g. thicknesses 0.3, 0.3 and 0.34 merged in
                            // that order give 0.32, not 0.313.
                            current.Thickness = (current.Thickness + candidate.Thickness) / 2.0;
                            // MinZ and MaxZ start as NaN. Math.Min and Math.Max return NaN when
                            // either side is NaN, so one piece without a height leaves the merged
                            // piece without one.
                            current.MinZ = Math.Min(current.MinZ, candidate.MinZ);
                            current.MaxZ = Math.Max(current.MaxZ, candidate.MaxZ);

                            used[j] = true;
                            fusionHappened = true;
                        }
                    }
                }
                mergedResult.Add(current);
            }

            if (isMaterialAt != null)
            {
                // Open gaps are counted only after all merging is done, so a gap that a later
                // merge closes is never reported as open.
                CountGapsLeftOpen(mergedResult, isMaterialAt);
            }

            return mergedResult;
        }

        /// <summary>
        /// Counts, for each piece, the nearest collinear gap ahead of it that was too
        /// wide to merge and has no material in it.
        /// </summary>
        private static void CountGapsLeftOpen(
            List<WallSegment2D> pieces,
            Func<Vector2, bool> isMaterialAt)
        {
            foreach (var piece in pieces)
            {
                // Take the nearest collinear neighbour gap that lies ahead of this piece. Looking
                // only ahead means each gap between two pieces is counted once, not on both sides.
                var gap = pieces
                    .Where(other => !ReferenceEquals(other, piece))
                    .Select(other => MeasureCollinearGap(piece, other))
                    .OfType<CollinearGap>()
                    .Where(found => found.Axial > 0
                        && IsAheadOf(Geometry2D.MidPoint(piece.Start, piece.End), found.Middle))
                    .OrderBy(found => found.Axial)
                    .Cast<CollinearGap?>()
                    .FirstOrDefault();
                // Counts only gaps wider than the merge tolerance that also have no material at
                // their middle. A merged gap has Axial <= Tolerance and is excluded here.
                if (gap.HasValue && gap.Value.Axial > gap.Value.Tolerance && IsEmptyGap(gap.Value, isMaterialAt))
                {
                    piece.GapsLeftOpen++;
                }
            }
        }

        /// <summary>
        /// Whether a gap is wide enough to count and has no material at its middle.
        /// </summary>
        private static bool IsEmptyGap(
            CollinearGap gap, Func<Vector2, bool> isMaterialAt)
            => gap.Axial > MIN_COUNTED_GAP
                && !isMaterialAt(gap.Middle);

        /// <summary>
        /// Whether a point lies ahead of a piece's midpoint, judged along X with a small
        /// skew along Y, or along Y when that is zero.
        /// </summary>
        private static bool IsAheadOf(Vector2 pieceMidpoint, Vector2 point)
        {
            var delta = point - pieceMidpoint;
            // Skewing by a tenth of Y breaks the tie for pieces whose gap runs straight along Y.
            // The fallback covers the case where the skewed X sum is exactly zero.
            double behind = delta.X + ORIENTATION_SKEW * delta.Y;
            if (behind == 0) behind = delta.Y - ORIENTATION_SKEW * delta.X;
            return behind > 0;
        }

        private readonly record struct CollinearGap(
            double Axial,
            Vector2 Middle,
            double Tolerance);

        /// <summary>
        /// How far apart two collinear pieces are along their own axis, or
        /// <c>null</c> when the pieces are not collinear at all or differ in thickness.
        /// </summary>
        private static CollinearGap? MeasureCollinearGap(
            WallSegment2D s1, WallSegment2D s2)
        {
            // Pieces of different thickness are not merged
            if (Math.Abs(s1.Thickness - s2.Thickness) > 0.05)
            {
                return null;
            }
            var startA1 = s1.End - s1.Start;
            var start = s2.End - s2.Start;
            double l1 = s1.Length;
            double l2 = s2.Length;
            // Pieces shorter than MIN_COUNTED_GAP cannot be normalised reliably, so they never
            // pair.
            if (l1 < MIN_COUNTED_GAP || l2 < MIN_COUNTED_GAP) return null;
            startA1 = Geometry2D.Scale(startA1, 1d / l1);
            start = Geometry2D.Scale(start, 1d / l2);
            // |cos| below 0.99 (about 8 degrees) means the pieces are not parallel. The absolute
            // value lets pieces that run in opposite directions still match.
            if (Math.Abs(startA1.Dot(start)) < 0.99) return null;
            var axis = startA1;
            var normal = new Vector2(-axis.Y, axis.X);
            // Lateral offset measured from s1's start along s1's normal; more than 0.05 apart
            // counts as two parallel walls, not one.
            if (Math.Abs((s2.Start - s1.Start).Dot(normal)) > 0.05)
            {
                return null;
            }
            double l = l1;
            double j = (s2.Start - s1.Start).Dot(axis);
            double a = (s2.End - s1.Start).Dot(axis);
            double b = Math.Min(j, a);
            double k = Math.Max(j, a);
            // Gap along the axis between the two pieces: b - l when s2 starts past s1's end, -k
            // when s2 ends before s1's start, else 0 for overlap. E.g. l = 4, s2 spanning 5..7
            // gives axial = 1.
            double axial = Math.Max(0.0, Math.Max(b - l, -k));
            double maxThickness = Math.Max(s1.Thickness, s2.Thickness);
            // E.g. pieces 0.3 and 0.32 thick give a tolerance of 0.32 * 2.5 = 0.8, so a gap of up
            // to 0.8 is bridged.
            double tolerance = maxThickness * MERGE_GAP_TOLERANCE_FACTOR;
            // Middle of the gap, measured from s1.Start along the axis: l + axial/2 when s2 lies
            // ahead, -axial/2 when it lies behind, s1's own midpoint when they overlap. With l = 4
            // and s2 at 5..7 the middle sits at 4.5.
            double along = b > l ? l + axial / 2.0 : k < 0.0 ? -axial / 2.0 : l / 2.0;
            return new CollinearGap(axial, s1.Start + Geometry2D.Scale(axis, along), tolerance);
        }

        /// <summary>
        /// Connects segments that intersect but have discontinuity.
        /// </summary>
        private static List<WallSegment2D> StitchSegments(
            List<WallSegment2D> segments,
            IReadOnlyList<Vector2>? pins = null)
        {
            bool modified = true;
            int iterations = 0;

            // At most 10 passes. Each snap can create a new intersection for another pair, and the
            // cap bounds the loop if snaps keep moving ends back and forth.
            while (modified && iterations < 10)
            {
                modified = false;
                iterations++;
                for (int i = 0; i < segments.Count; i++)
                {
                    for (int j = i + 1; j < segments.Count; j++)
                    {
                        var s1 = segments[i];
                        var s2 = segments[j];

                        // An end is extended only when the intersection lies closer to it than the
                        // thicker wall, so corners within one wall thickness get joined.
                        double maxKabe = Math.Max(s1.Thickness, s2.Thickness);

                        bool hit = TryIntersectAndExtend(
                            segments[i], segments[j], maxKabe, pins);

                        if (hit) modified = true;
                    }
                }
            }

            return segments;
        }

        private static bool TryIntersectAndExtend(
            WallSegment2D s1,
            WallSegment2D s2,
            double maxDist,
            IReadOnlyList<Vector2>? pins = null)
        {
            // 1. Calculate the vector.
            var d1 = s1.End - s1.Start;
            var d2 = s2.End - s2.Start;
            // cross product
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            // Near-parallel pieces (|cross| < 1e-4) have no usable intersection and are left
            // alone; collinear joins are handled by the merging step.
            if (Math.Abs(cross) < 0.0001) return false; // Parallel or Colinear

            var diff = s2.Start - s1.Start;
            // t is the parameter along s1 where the two infinite lines cross: 0 at s1.Start and 1
            // at s1.End.
            double t = (diff.X * d2.Y - diff.Y * d2.X) / cross;

            // 2. Intersction point
            var intersection = s1.Start + Geometry2D.Scale(d1, t);

            // 3. Calculate the gap
            double gapA = 0;
            double gapB = 0;

            // 3. Calculate the gap (relative to the nearest end)
            gapA = GetMinDistanceToEnds(intersection, s1);
            gapB = GetMinDistanceToEnds(intersection, s2);

            // 4. Determine if extension is needed
            bool isAOnLine = IsPointOnSegment(intersection, s1, 0.01);
            bool isBOnLine = IsPointOnSegment(intersection, s2, 0.01);

            // Extend only when the crossing lies off this piece, is more than 1e-3 away, and is
            // less than maxDist from the nearer end. A piece that already passes through the
            // crossing keeps its length.
            bool shouldExtendA = !isAOnLine && gapA > 1e-3 && gapA < maxDist;
            bool shouldExtendB = !isBOnLine && gapB > 1e-3 && gapB < maxDist;

            // 4.5. An end that sits on a pinned point is not moved.
            if (shouldExtendA && MovesPinnedEnd(s1, intersection, pins)
                || shouldExtendB && MovesPinnedEnd(s2, intersection, pins))
            {
                return false;
            }

            bool isMoved = false;
            if (shouldExtendA)
            {
                SnapToPoint(s1, intersection);
                isMoved = true;
            }
            if (shouldExtendB)
            {
                SnapToPoint(s2, intersection);
                isMoved = true;
            }

            return isMoved;
        }

        /// <summary>Whether a point sits on one of the supplied pinned points;
        /// <c>false</c> when no pins were supplied.</summary>
        private static bool IsPinned(Vector2 point, IReadOnlyList<Vector2>? pins)
        {
            if (pins == null)
            {
                return false;
            }
            foreach (var pin in pins)
            {
                if (DistanceVector2.DistanceTo(point, pin) <= PIN_TOLERANCE)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether snapping to <c>p</c> moves an end that sits
        /// on a supplied pinned point.</summary>
        private static bool MovesPinnedEnd(
            WallSegment2D s, Vector2 p, IReadOnlyList<Vector2>? pins)
        {
            // Same choice of end as SnapToPoint makes, so the check covers the end that would
            // actually move.
            var moved = DistanceVector2.DistanceTo(p, s.Start) < DistanceVector2.DistanceTo(p, s.End)
                ? s.Start
                : s.End;
            return IsPinned(moved, pins);
        }

        /// <summary>Whether a pinned point among the points is neither of the
        /// kept ends.</summary>
        private static bool DropsPinnedPoint(
            Vector2[] points, Vector2 keptA, Vector2 keptB,
            IReadOnlyList<Vector2>? pins)
        {
            foreach (var v in points)
            {
                // A pinned point among the four ends must stay as one of the kept ends (within
                // PIN_TOLERANCE), or the merge is refused.
                if (IsPinned(v, pins)
                    && DistanceVector2.DistanceTo(v, keptA) > PIN_TOLERANCE
                    && DistanceVector2.DistanceTo(v, keptB) > PIN_TOLERANCE)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a point lies on the segment, within the given tolerance.
        /// </summary>
        private static bool IsPointOnSegment(Vector2 p, WallSegment2D s, double tolerance)
        {
            double total = s.Length;
            var d1 = DistanceVector2.DistanceTo(p, s.Start);
            var d2 = DistanceVector2.DistanceTo(p, s.End);
            // On the segment when the detour through p adds less than tolerance to the length.
            // This is an ellipse test, not a perpendicular distance.
            return Math.Abs((d1 + d2) - total) < tolerance;
        }
        
        private static double GetMinDistanceToEnds(Vector2 p, WallSegment2D s)
        {
            return Math.Min(DistanceVector2.DistanceTo(p, s.Start), DistanceVector2.DistanceTo(p, s.End));
        }

        private static void SnapToPoint(WallSegment2D s, Vector2 p)
        {
            // Replace the closer point.
            if (DistanceVector2.DistanceTo(p, s.Start) < DistanceVector2.DistanceTo(p, s.End))
                s.Start = p;
            else
                s.End = p;
        }

        /// <summary>
        /// Represents a 2D wall centerline segment with computed thickness.
        /// </summary>
        public class WallSegment2D
        {
            public Vector2 Start { get; set; }
            public Vector2 End { get; set; }
            public double Thickness { get; set; }

            /// <summary>
            /// Gaps ahead of this piece that were too wide to merge and have no material in them.
            /// </summary>
            public int GapsLeftOpen { get; set; }

            /// <summary>
            /// Gaps without material that merging this piece filled.
            /// </summary>
            public int GapsFilled { get; set; }

            /// <summary>
            /// NaN until a height is set, which marks the piece as having no known height.
            /// </summary>
            public double MinZ { get; set; } = double.NaN;

            public double MaxZ { get; set; } = double.NaN;

            public WallSegment2D(Vector2 start, Vector2 end, double thickness = 0)
            {
                Start = start;
                End = end;
                Thickness = thickness;
            }

            public double Length => DistanceVector2.DistanceTo(Start, End);

            public override string ToString()
            {
                return $"[{Start} -> {End}, Thickness: {Thickness:F3}]";
            }
        }

        /// <summary>
        /// Represents a face hole forming a wall hole (door/window).
        /// </summary>
        public class FaceHole
        {
            public List<Vector3> Vertices { get; }
            public Vector3 Centroid { get; }
            public Vector3 Normal { get; }

            public FaceHole(List<Vector3> vertices)
            {
                Vertices = vertices;
                Centroid = CalculateCentroid(vertices);
                Normal = CalculateNormal(vertices, Centroid);
            }

            /// <summary>
            /// Calculates the centroid from the hole vertices.
            /// </summary>
            private static Vector3 CalculateCentroid(List<Vector3> vertices)
            {
                // An empty vertex list gives the origin as its centroid.
                if (vertices == null || vertices.Count == 0)
                    return new Vector3(0, 0, 0);

                var midX = vertices.Average(v => v.X);
                var midY = vertices.Average(v => v.Y);
                var midZ = vertices.Average(v => v.Z);

                return new Vector3(midX, midY, midZ);
            }

            /// <summary>
            /// Calculates the face normal from the hole vertices.
            /// </summary>
            private static Vector3 CalculateNormal(List<Vector3> vertices, Vector3 centroid)
            {
                if (vertices == null || vertices.Count < 3)
                    return new Vector3(0, 0, 1);

                // Sum of the cross products around the centroid, a Newell-style normal; winding
                // order decides its sign.
                double sumX = 0, sumY = 0, sumZ = 0;
                for (int i = 0; i < vertices.Count; i++)
                {
                    var v0 = vertices[i];
                    var v1 = vertices[(i + 1) % vertices.Count];

                    var edge0 = new Vector3(
                        v0.X - centroid.X,
                        v0.Y - centroid.Y,
                        v0.Z - centroid.Z);

                    var edge1 = new Vector3(
                        v1.X - centroid.X,
                        v1.Y - centroid.Y,
                        v1.Z - centroid.Z);

                    sumX += edge0.Y * edge1.Z - edge0.Z * edge1.Y;
                    sumY += edge0.Z * edge1.X - edge0.X * edge1.Z;
                    sumZ += edge0.X * edge1.Y - edge0.Y * edge1.X;
                }

                double magnitude = Math.Sqrt(sumX * sumX + sumY * sumY + sumZ * sumZ);

                if (magnitude < 1e-10)
                    return new Vector3(0, 0, 1);

                return new Vector3(
                    sumX / magnitude,
                    sumY / magnitude,
                    sumZ / magnitude);
            }
            
            public override string ToString()
            {
                return $"FaceHole[Vertices={Vertices.Count}, Centroid=({Centroid.X:F4}, {Centroid.Y:F4}, {Centroid.Z:F4}), Normal=({Normal.X:F4}, {Normal.Y:F4}, {Normal.Z:F4})]";
            }
        }
        
        public record HoleAssignmentSeed(WallHole Hole, WallSegment SourceSegment);
   }
}
