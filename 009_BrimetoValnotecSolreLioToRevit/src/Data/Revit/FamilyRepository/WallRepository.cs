/*
 * Turns imported wall segments into Revit walls and later cuts the openings those walls need.
 * CreateWallGeometry works out a thickness, a type name and a layer structure, then sends plain
 * straight segments to CreateStraightWall, arcs to CreateArcWallGeometry (which falls back to
 * chord walls), and slanted segments through a SlantPlan that is read back after commit and
 * removed if it does not match. Each wall that survives is registered with the window and door
 * hole registries and recorded in per-instance sets. NoteWallCutByHostedFamily records hosted
 * doors and windows as they are placed. CreateWallOpeningsForUnmatchedHoles runs after both and
 * cuts what is still open. GetWallType reuses or duplicates basic wall types and remembers the
 * layers it wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Wall = Autodesk.Revit.DB.Wall;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using RegistryWallSegment = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.WallSegment;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Diagnostics;
using FailuresPreprocessor = Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    // Creates Revit walls from wall segments - straight, curved and slanted - builds their compound
    // wall types, and cuts the openings that no hosted door or window already opens.
    public class WallRepository
    {
        /// <summary>
        /// Every transaction, element lookup and deletion below runs against this document; the UI
        /// application is only handed to the transaction helper and the dialog suppression handler.
        /// </summary>
        private readonly Document _activeDocument;
        private readonly UIApplication _uiApplication;
        private readonly MaterialRepository _materialRepository;
        /// <summary>
        /// Both hole registries receive hole boundaries and wall ids while walls are built, and
        /// hand back their unconsumed holes to the opening pass, which cuts them in the walls
        /// registered here.
        /// </summary>
        private readonly WallHoleRegistry _wallHoleRegistry;
        private readonly DoorHoleRegistry _doorHoleRegistry;
        /// <summary>
        /// Chooses the level and offset for a wall's lowest point; a choice is recorded back only
        /// when a wall was actually created on it.
        /// </summary>
        private readonly ProjectLevels _projectLevels;
        /// <summary>
        /// Passed unchanged to ResolveWallThicknessFeet and WallTypeStructure.For, so both
        /// thickness and layer structure of a separate layer see the same default.
        /// </summary>
        private readonly double _defaultSeparateLayerThicknessFeet;
        /// <summary>
        /// Source of the wall candidates used to find the host of a hole and the walls beside a
        /// hosted opening; sibling cuts look only at candidates whose ids this import built.
        /// </summary>
        private readonly DocumentWallLookup _documentWallLookup;

        /// <summary>
        /// A door hole whose bounding box is shorter than this in Z is skipped as not a doorway; at
        /// 304.8 mm per foot this is 1 mm.
        /// </summary>
        private const double MinOpeningHeight = 0.0032808398950131233;
        /// <summary>
        /// Used to turn feet into millimetres for type names and log messages, e.g. 0.5 ft × 304.8
        /// = 152.4, which the "{0:0}" and F0 formats print as 152.
        /// </summary>
        private const double MillimetresPerFoot = 304.8;
        /// <summary>
        /// Lower bound handed to ResolveWallThicknessFeet, so the resolved thickness fed into the
        /// type name and layers is not zero.
        /// </summary>
        private const double _minWallThicknessFeet = 1e-06;
        /// <summary>
        /// Handed to ArcTessellation.ToPolyline to decide the polyline whose consecutive points
        /// become the chord walls of a curved wall that fell back.
        /// </summary>
        private const double ChordSagittaFeet = 0.01;
        /// <summary>
        /// Context text passed to WallLocationCurve.TryCreateArc for an ordinary curved wall; the
        /// slanted arc passes its own text instead.
        /// </summary>
        private const string ChordWallsFallback = "falling back to chord walls";
        /// <summary>
        /// Largest Z difference allowed between the two ends of a slanted straight base line;
        /// anything more is refused as not level.
        /// </summary>
        private const double LevelLineToleranceFeet = 1e-06;
        /// <summary>
        /// In ReadBackSlant this is the largest plan distance allowed between the committed
        /// location line and the planned one, and also the shortest planned line for which a
        /// core-alignment shift is computed; 0.0328 ft × 304.8 is 10 mm.
        /// </summary>
        private const double ReadBackToleranceFeet = 0.03280839895013123;
        /// <summary>
        /// Largest gap allowed between the radius read off the top of a slanted arc's solid and the
        /// planned top radius; 0.0656 ft × 304.8 is 20 mm.
        /// </summary>
        private const double TopRadiusToleranceFeet = 0.06561679790026247;

        /// <summary>
        /// Walls whose holes were cut right after creation (separate single-face finish layers);
        /// their door holes are judged opened at creation and are not cut again.
        /// </summary>
        private readonly HashSet<long> _wallsOpenedAtCreation = new();
        /// <summary>
        /// Location of every hosted family noted through NoteWallCutByHostedFamily, with or without
        /// a footprint; door-hole judging measures against these points.
        /// </summary>
        private readonly List<Vector3> _hostedPlacementPoints = new();
        /// <summary>
        /// Host wall id with the extent footprint of each hosted family that has one; used to skip
        /// window holes already opened and to plan the cuts in neighbouring layers.
        /// </summary>
        private readonly List<(long WallId, SolreLioToRevit.Domain.BIM.OpeningFootprint Footprint)> _hostedOpenings = new();

        // The walls built by this import, by id. A layer beside a hosted opening is cut only where
        // the wall that carries it was built now.
        private readonly HashSet<long> _wallsCreatedByThisImport = new();

        /// <summary>
        /// Walls with head or foot samples, their samples mapped into document coordinates; exposed
        /// through WallsToFit and pruned when walls are removed.
        /// </summary>
        private readonly List<WallToFit> _wallsToFit = new();
        /// <summary>
        /// Type id to the name and layer structure GetWallType wrote or took over; MatchOf trusts
        /// an entry only while the type still carries the remembered name.
        /// </summary>
        private readonly Dictionary<long, (string Name, WallTypeStructure Structure)> _wallTypesOfThisImport = new();

        /// <summary>
        /// Only stores its collaborators; the per-import sets and lists start empty and grow only
        /// through this instance's methods, so they cover everything built through this one object.
        /// </summary>
        public WallRepository(Document activeDocument, UIApplication uiApplication, MaterialRepository materialRepository, WallHoleRegistry wallHoleRegistry, DoorHoleRegistry doorHoleRegistry, ProjectLevels projectLevels, double defaultSeparateLayerThicknessFeet, DocumentWallLookup documentWallLookup)
        {
            _activeDocument = activeDocument;
            _uiApplication = uiApplication;
            _materialRepository = materialRepository;
            _wallHoleRegistry = wallHoleRegistry;
            _doorHoleRegistry = doorHoleRegistry;
            _projectLevels = projectLevels;
            _defaultSeparateLayerThicknessFeet = defaultSeparateLayerThicknessFeet;
            _documentWallLookup = documentWallLookup;
        }

        /// <summary>
        /// A read-only view of the live list, not a copy; RemoveWalls can shrink it after a caller
        /// has read it.
        /// </summary>
        internal IReadOnlyList<WallToFit> WallsToFit => _wallsToFit;

        /// <summary>
        /// Builds one segment as a Revit wall and reports Refused for slanted walls that cannot be
        /// built or verified, NothingCreated when no wall stands, or the created id. Status is only
        /// ever set to ErrorOccurred here, never reset.
        /// </summary>
        public WallBuildOutcome CreateWallGeometry(
            RegistryWallSegment segment,
            SolreLioToRevit.Domain.Model.Material material,
            AffineTransform3 placement,
            SolreLioToRevit.Domain.Model.Material exteriorFinishMaterial,
            SolreLioToRevit.Domain.Model.Material interiorFinishMaterial,
            bool isSeparateLayer,
            bool isSingleFaceGeometry,
            List<Vector3> singleFaceOuterBoundary,
            EntityProductInformation entityInformation,
            string preferredTypeName,
            ref Status status)
        {
            // Resolved first because the thickness feeds the type name, the layer structure and
            // therefore the type chosen or created.
            double wallThicknessFeet = segment.ResolveWallThicknessFeet(isSeparateLayer, isSingleFaceGeometry, _defaultSeparateLayerThicknessFeet, _minWallThicknessFeet);
            string wallName = BuildWallTypeName(
                material,
                wallThicknessFeet,
                isSeparateLayer,
                isSingleFaceGeometry,
                exteriorFinishMaterial,
                interiorFinishMaterial);
            // The last argument is true only for a separate single-face finish layer, the same
            // case in which BuildWallTypeName adds the finish suffix.
            string baseName = WallTypeNaming.BaseNameFor(preferredTypeName, wallName, isSeparateLayer && isSingleFaceGeometry);
            WallTypeStructure structure = WallTypeStructure.For(
                material,
                wallThicknessFeet,
                isSeparateLayer,
                isSingleFaceGeometry,
                exteriorFinishMaterial,
                interiorFinishMaterial,
                _defaultSeparateLayerThicknessFeet);
            // Only changes the wording of GetWallType's creation log: "component name" when a
            // preferred name was supplied, "fallback name" otherwise.
            bool nameFromComponent = preferredTypeName != null;

            // Curved segments leave here before any slant planning of straight walls; a curved
            // slanted segment gets its own path that plans, builds, verifies and returns its own
            // outcome.
            if (segment.ArcMidPoint is { } arcMidPoint)
            {
                if (segment.Slant != null)
                {
                    return CreateSlantedArcWall(
                        segment, arcMidPoint, placement, wallThicknessFeet, wallName, baseName,
                        structure, nameFromComponent, entityInformation, ref status);
                }

                return new WallBuildOutcome(
                    CreateArcWallGeometry(segment, arcMidPoint, placement, wallThicknessFeet, wallName, baseName, structure, nameFromComponent, entityInformation, ref status),
                    false);
            }

            // A non-null plan marks the slanted path for the rest of the method: level choice,
            // hole registration, read-back and logging all branch on it.
            SlantPlan plan = null;
            if (segment.Slant != null)
            {
                string refusal;
                plan = PlanSlantedStraight(segment, placement, out refusal);
                // Refused before any transaction is opened, so nothing reaches the document and no
                // holes are registered.
                if (plan == null)
                {
                    Log.Warning($"[WALL] slanted wall refused: {refusal}.{EntityToken(entityInformation)}");
                    return WallBuildOutcome.Refused;
                }
            }

            // A slanted wall registers its holes only once it stands and has been read back.
            if (plan == null)
                RegisterHoles(segment, placement);

            // Starts as the base name and is replaced inside the transaction by the name of the
            // type actually used, so the error log below can name it.
            string typeName = baseName;
            Wall wall = null;
            string slantRefusal = null;
            bool createdThroughTheCurve;
            try
            {
                // Holds the helper's result; the delegate returns false when no type can be made
                // or no level resolves, and true with the wall left null when the line was too
                // short to build.
                createdThroughTheCurve = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportCreateWall(baseName),
                    "Create Wall Geometry",
                    () =>
                    {
                        WallType wallType = GetWallType(baseName, structure, nameFromComponent);
                        if (wallType == null)
                        {
                            Log.Error("[WALL-TYPE] Error creating the wall type for " + baseName);
                            return false;
                        }

                        typeName = wallType.Name;
                        if (plan != null)
                        {
                            // The offset passed by CreateOnLevel is ignored because
                            // plan.OffsetFeet came from the same ChooseFor call on the same lowest
                            // Z in PlanSlantedStraight.
                            return CreateOnLevel(segment, placement, entityInformation, (levelId, _) =>
                            {
                                Wall leaned = CreateSlantedStraightWall(
                                    wallType, segment, plan, levelId, wallName, entityInformation, out string failure);
                                // The refusal has to leave through a captured variable, since
                                // CreateOnLevel's callback can only return a wall; it is checked
                                // once the transaction is over.
                                slantRefusal = failure;
                                return leaned;
                            }, out wall);
                        }

                        return CreateStraightWall(wallType, segment, placement, wallName, entityInformation, out wall);
                    });
            }
            catch (Exception ex) when (segment.Slant != null)
            {
                // The exception filter sends only slanted segments here, turning any exception
                // into a refusal; other segments fall to the next catch and count as an error.
                Log.Warning($"[WALL] slanted wall refused: {ex.GetType().Name}: {ex.Message}.{EntityToken(entityInformation)}");
                return WallBuildOutcome.Refused;
            }
            catch (Exception ex)
            {
                // Treated as nothing created, which sets the error status further down.
                Log.Error("[WALL-TYPE] Failed to create wall geometry '" + typeName + "'", ex);
                createdThroughTheCurve = false;
            }

            // SlantOrRemove has already deleted the unleanable wall inside the same transaction,
            // so there is nothing left to remove.
            if (slantRefusal != null)
            {
                Log.Warning($"[WALL] slanted wall refused: {slantRefusal}.{EntityToken(entityInformation)}");
                return WallBuildOutcome.Refused;
            }

            if (createdThroughTheCurve && plan != null && wall != null)
            {
                // Checked after commit because the committed wall is what the model keeps; a
                // mismatch is deleted in a separate transaction through RemoveWalls.
                string verification = ReadBackSlant(wall, plan, out Wall settled);
                if (verification != null)
                {
                    Log.Warning($"[WALL] slanted wall refused: {verification}; after the commit.{EntityToken(entityInformation)}");
                    if (wall.IsValidObject)
                        RemoveWalls(new[] { wall.Id.Value });
                    return WallBuildOutcome.Refused;
                }
            }

            // Registration, bookkeeping and diagnostics happen only for a wall that still exists
            // after everything above.
            if (createdThroughTheCurve && wall != null && wall.IsValidObject)
            {
                // The slanted path deferred hole registration until the wall stood and read back,
                // so a refused slanted wall leaves no holes behind.
                if (plan != null)
                    RegisterHoles(segment, placement);

                // Both registries get the wall id so the opening pass can find this wall by id
                // through Resolve.
                _wallHoleRegistry.RegisterRevitWall(segment, wall, placement, wall.Id.Value);
                _doorHoleRegistry.RegisterRevitWall(segment, wall, placement, wall.Id.Value);
                _wallsCreatedByThisImport.Add(wall.Id.Value);
                // A wall goes on the fit list only with samples; ToRevit returns null for a
                // missing or empty list, so an entry can carry head samples with a null foot or
                // the reverse.
                if (segment.HeadSamples is { Count: > 0 } || segment.FootSamples is { Count: > 0 })
                {
                    var transform = DomainToRevitMapper.ToTransform(placement);
                    IReadOnlyList<XYZ> ToRevit(IReadOnlyList<Vector3> samples) => samples is not { Count: > 0 }
                        ? null
                        : samples.Select(sample => transform.OfPoint(DomainToRevitMapper.AsXYZ(sample))).ToList();
                    _wallsToFit.Add(new WallToFit(wall.Id, ToRevit(segment.HeadSamples), ToRevit(segment.FootSamples)));
                }
                // Slanted walls pass their planned start and end to the diagnostics; other walls
                // pass null.
                HostingDiagnostics.LogWallCreated(_activeDocument, wall, segment, placement, typeName, plan == null
                    ? null
                    : (plan.Start, plan.End));
                if (plan != null)
                    Log.Info(FormattableString.Invariant($"[WALL] slanted wall id={wall.Id.Value} angle={plan.Lean.SignedAngleDegrees:F1}{EntityToken(entityInformation)}"));
            }

            // A separate single-face finish layer is opened at once, door holes as rectangular
            // openings and window holes through the wall's profile sketch, and is marked so the
            // later pass does not cut its door holes again.
            if (createdThroughTheCurve && wall != null && wall.IsValidObject && isSeparateLayer && isSingleFaceGeometry)
            {
                _wallsOpenedAtCreation.Add(wall.Id.Value);

                foreach (var hole in segment.DoorHoles ?? Enumerable.Empty<WallHole>())
                {
                    // The segment's holes are in its local coordinates; the synthetic entry moves
                    // boundaries and centroids into the document with the same placement the wall
                    // used.
                    var holeEntry = CreateSyntheticHoleEntry(hole, placement);
                    CreateRectangularOpeningForHole(wall, holeEntry);
                }

                foreach (var hole in segment.Holes ?? Enumerable.Empty<WallHole>())
                {
                    var holeEntry = CreateSyntheticHoleEntry(hole, placement);
                    CreateOpeningForHole(wall, holeEntry, "window");
                }
            }

            // Only a failed transaction or an exception marks an error; a too-short line or a wall
            // gone after commit does not.
            if (!createdThroughTheCurve)
                status = Status.ErrorOccurred;

            // Covers the too-short line, the failed transaction and a wall that is no longer
            // valid.
            if (!createdThroughTheCurve || wall == null || !wall.IsValidObject)
                return WallBuildOutcome.NothingCreated;

            return WallBuildOutcome.Created(new[] { wall.Id.Value });
        }

        /// <summary>
        /// Removes walls this import created when a later step of the build fails, so a failure cannot
        /// leave stray geometry in the model.
        /// </summary>
        public void RemoveWalls(IReadOnlyCollection<long> wallIds)
        {
            // One try for the whole set: finding the walls by id can throw as well as the delete.
            try
            {
                // Ids with no element or an invalid one are dropped; with none left no transaction
                // is opened.
                var existing = wallIds.Where(id => { var e = _activeDocument.GetElement(new ElementId(id)); return e != null && e.IsValidObject; }).ToList();
                if (existing.Count == 0)
                    return;

                // All deletions share one transaction, so either every listed wall goes or none
                // does.
                var committed = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication, _activeDocument, UiStrings.TransactionImportCreateWall("wall"), "Remove Walls",
                    () =>
                    {
                        foreach (var id in existing)
                            _activeDocument.Delete(new ElementId(id));
                        return true;
                    });

                // Not committed, they are still standing in the model.
                if (!committed)
                {
                    Log.Warning("[WALL] slanted wall refused: its walls could not be removed");
                    return;
                }

                // Bookkeeping is cleared only after a successful commit, so a failed delete keeps
                // the sets describing walls that still stand.
                foreach (var id in existing)
                {
                    _wallsCreatedByThisImport.Remove(id);
                    _wallsOpenedAtCreation.Remove(id);
                }
                // Entries of removed walls also leave the fit list, since a later step would
                // otherwise look up walls that are gone.
                _wallsToFit.RemoveAll(item => existing.Contains(item.WallId.Value));
            }
            catch (Exception ex)
            {
                Log.Warning("[WALL] slanted wall refused: its walls could not be removed (" + ex.Message + ")");
            }
        }

        // A hosted window or door cuts the wall it stands in, so the unmatched-hole pass must not cut
        // the same opening again.
        public void NoteWallCutByHostedFamily(ElementId hostWallId, XYZ location,
            IReadOnlyList<Vector3> extentCorners = null)
        {
            // Every placement point is kept, even for a family without a footprint, because
            // door-hole judging uses the points on their own.
            _hostedPlacementPoints.Add(new Vector3(location.X, location.Y, location.Z));
            // The whole footprint, when the family has one.
            if (extentCorners is { Count: > 0 })
                _hostedOpenings.Add((hostWallId.Value, SolreLioToRevit.Domain.BIM.OpeningFootprint.FromExtent(extentCorners)));
        }

        /// <summary>
        /// Pass 3: cuts the window and door holes no hosted family consumed, and the layers beside
        /// hosted openings.
        /// </summary>
        public void CreateWallOpeningsForUnmatchedHoles(ref Status status)
        {
            // Window holes that no hosted family consumed, before any check against hosted
            // footprints.
            List<(object RevitWall, long? RevitWallId, RegistryWallSegment Segment, AffineTransform3 Transform, HoleEntry Entry)> windowHoles =
                _wallHoleRegistry.GetUnconsumedHoles().ToList();
            // A window hole stays only when no hosted window's footprint on the same wall already
            // opens it.
            List<(object RevitWall, long? RevitWallId, RegistryWallSegment Segment, AffineTransform3 Transform, HoleEntry Entry)> windowHolesToCut =
                windowHoles.Where(h => !IsAlreadyOpenedByAHostedWindow(h)).ToList();
            List<(object RevitWall, long? RevitWallId, RegistryWallSegment Segment, AffineTransform3 Transform, HoleEntry Entry)> doorHoles =
                _doorHoleRegistry.GetUnconsumedHoles().ToList();

            // Each door hole is judged once; the verdict decides both whether it is cut and
            // whether it counts as an opening already made when sibling cuts are planned.
            var judgedDoorHoles = doorHoles.Select(h => (Hole: h, Verdict: JudgeAndLogDoorHole(h))).ToList();
            var doorHolesToCut = judgedDoorHoles.Where(j => j.Verdict.IsCut).ToList();
            // Only feeds the summary log; a door hole with a door still counts among those cut.
            int doorwaysWithNoDoor = doorHolesToCut.Count(j => j.Verdict.Outcome == DoorHoleOutcome.CutWithNoDoor);

            // Openings made or about to be made: door holes cut or opened at creation with their
            // front loop, and window holes to cut with only their centroid, so the sibling planner
            // can skip a layer that will already be open.
            List<(long? RevitWallId, Vector3 FrontCentroid, IReadOnlyList<Vector3> FrontHole)> holesOpened = judgedDoorHoles
                .Where(j => j.Verdict.IsCut || j.Verdict.Outcome == DoorHoleOutcome.OpenedAtCreation)
                .Select(j => (j.Hole.RevitWallId, j.Hole.Entry.FrontCentroid, (IReadOnlyList<Vector3>)j.Hole.Entry.FrontHole))
                .Concat(windowHolesToCut.Select(h => (h.RevitWallId, h.Entry.FrontCentroid, (IReadOnlyList<Vector3>)null)))
                .ToList();

            // Planned before any cut is made, from footprints and hole positions alone.
            List<SiblingCut> siblingCuts = PlanSiblingLayerCuts(holesOpened);

            Log.Info($"Pass 3: {windowHolesToCut.Count} of {windowHoles.Count} unmatched window hole(s) and {doorHolesToCut.Count} of {doorHoles.Count} unmatched door hole(s) will be cut " +
                $"({doorwaysWithNoDoor} of them with no door in them; the others are open already or not doorways); {siblingCuts.Count} cut(s) in the layers beside hosted openings");

            // The summary is logged even when there is nothing to do.
            if (windowHolesToCut.Count == 0 && doorHolesToCut.Count == 0 && siblingCuts.Count == 0)
                return;

            // Door holes and sibling layers are cut as rectangular openings with NewOpening;
            // window holes are added to the wall's profile sketch last.
            foreach (var (hole, verdict) in doorHolesToCut)
            {
                // The doorway log line is written only when the cut succeeded and the verdict says
                // no door stands there.
                if (CreateRectangularOpeningForHole(Resolve(hole.RevitWall, hole.RevitWallId), hole.Entry)
                    && verdict.Outcome == DoorHoleOutcome.CutWithNoDoor)
                {
                    // Width on the plan and height from the Z extent of the front loop, e.g. 3 ft
                    // by 7 ft logs as 914 x 2134 mm.
                    double widthFeet = HostWallMatcher.PlanWidth(hole.Entry.FrontHole);
                    double heightFeet = hole.Entry.FrontHole.Max(p => p.Z) - hole.Entry.FrontHole.Min(p => p.Z);
                    Log.Info(FormattableString.Invariant(
                        $"[CUT] wall {hole.RevitWallId}: opened a doorway of {widthFeet * MillimetresPerFoot:F0} x {heightFeet * MillimetresPerFoot:F0} mm where no door stands"));
                }
            }

            CutSiblingLayers(siblingCuts);

            foreach (var hole in windowHolesToCut)
                CreateOpeningForHole(Resolve(hole.RevitWall, hole.RevitWallId), hole.Entry, "window");
        }

        /// <summary>
        /// The cuts in the layers beside a hosted opening: walls built by this import next to the
        /// host, skipping any already opened by a hole cut in this pass.
        /// </summary>
        private List<SiblingCut> PlanSiblingLayerCuts(IReadOnlyCollection<(long? RevitWallId, Vector3 FrontCentroid, IReadOnlyList<Vector3> FrontHole)> holesOpened)
        {
            // Without any hosted footprint there is no neighbouring layer to cut.
            var cuts = new List<SiblingCut>();
            if (_hostedOpenings.Count == 0) return cuts;

            // Only what this import built.
            var candidates = _documentWallLookup.Candidates
                .Where(c => _wallsCreatedByThisImport.Contains(c.Id)).ToList();
            // Keyed by wall id and both cut corners at three decimals, so the same cut planned
            // from two hosted footprints, e.g. "123:1.000,2.000,0.000:4.000,2.000,7.000", is kept
            // once.
            var seen = new HashSet<string>();

            foreach (var (hostWallId, footprint) in _hostedOpenings)
            {
                // The host must be a wall this import built; a hosted opening in any other wall
                // plans no sibling cuts.
                var host = candidates.FirstOrDefault(c => c.Id == hostWallId);
                if (host == null) continue;

                // HostWallMatcher proposes the cuts in the other candidate walls next to this host
                // for this footprint.
                foreach (var cut in HostWallMatcher.PlanSiblingCuts(footprint, host, candidates))
                {
                    // A hole already opened on the same wall within the cut counts as the cut.
                    if (holesOpened.Any(h =>
                            h.RevitWallId == cut.Wall.Id
                            && (cut.Covers(h.FrontCentroid)
                                || (h.FrontHole != null && cut.IsWithin(h.FrontHole)))))
                        continue;

                    // Invariant formatting keeps the key independent of the machine's decimal
                    // separator.
                    string key = FormattableString.Invariant($"{cut.Wall.Id}:{cut.From.X:F3},{cut.From.Y:F3},{cut.From.Z:F3}:{cut.To.X:F3},{cut.To.Y:F3},{cut.To.Z:F3}");
                    if (seen.Add(key))
                        cuts.Add(cut);
                }
            }

            return cuts;
        }

        private void CutSiblingLayers(IReadOnlyList<SiblingCut> cuts)
        {
            foreach (var cut in cuts)
            {
                // The wall may have been removed since the plan was made; its cut is skipped with
                // a warning.
                if (_activeDocument.GetElement(new ElementId(cut.Wall.Id)) is not Wall revitWall)
                {
                    Log.Warning($"[CUT] wall {cut.Wall.Id} is no longer in the document; the layer beside a hosted opening is left as it is");
                    continue;
                }

                // The cut's two corners are used directly as the rectangle's opposite corners.
                if (TryCreateOpening(revitWall, DomainToRevitMapper.AsXYZ(cut.From), DomainToRevitMapper.AsXYZ(cut.To)))
                {
                    // Plan length of the diagonal and Z extent, e.g. from (0,0,0) to (3,4,7) gives
                    // 5 ft by 7 ft, logged as 1524 x 2134 mm.
                    double inDocument = System.Math.Sqrt(System.Math.Pow(cut.To.X - cut.From.X, 2) + System.Math.Pow(cut.To.Y - cut.From.Y, 2));
                    double inDocumentZ = System.Math.Abs(cut.To.Z - cut.From.Z);
                    Log.Info(FormattableString.Invariant(
                        $"[CUT] wall {cut.Wall.Id}: opened {inDocument * MillimetresPerFoot:F0} x {inDocumentZ * MillimetresPerFoot:F0} mm where a hosted opening passes through this layer"));
                }
            }
        }

        /// <summary>
        /// The Revit wall to open: the one found by id first, the registered reference as the fallback.
        /// </summary>
        private Wall Resolve(object revitWall, long? revitWallId)
        {
            // An id that resolves to a wall in the document wins over the registered object.
            if (revitWallId is { } id
                && _activeDocument.GetElement(new ElementId(id)) is Wall found)
                return found;

            // The registered object is used only when it is a still-valid wall; otherwise null,
            // which the cutting methods log and skip.
            return revitWall is Wall wall && wall.IsValidObject ? wall : null;
        }

        /// <summary>
        /// All footprints noted for one host wall, in the order they were noted.
        /// </summary>
        private List<OpeningFootprint> HostedOpeningsOn(long wallId) => _hostedOpenings
            .Where(o => o.WallId == wallId)
            .Select(o => o.Footprint)
            .ToList();

        /// <summary>
        /// False as soon as the hole has no wall id, the wall has no hosted footprints, or the wall
        /// is not among the straight candidates; only then is the centroid tested against the
        /// footprints.
        /// </summary>
        private bool IsAlreadyOpenedByAHostedWindow(
            (object RevitWall, long? RevitWallId, RegistryWallSegment Segment, AffineTransform3 Transform, HoleEntry Entry) entry)
        {
            if (entry.RevitWallId is not { } wallId)
                return false;

            var hosted = HostedOpeningsOn(wallId);
            if (hosted.Count == 0)
                return false;

            var host = _documentWallLookup.Candidates.FirstOrDefault(candidate => candidate.Id == wallId);
            if (host == null)
                return false;

            var centroid = entry.Entry.FrontCentroid;
            if (!HostWallMatcher.IsOpenedByHostedOpening(centroid, host, hosted))
                return false;

            Log.Info($"Window hole at ({centroid.X:F3},{centroid.Y:F3},{centroid.Z:F3}) in wall {wallId}: " +
                $"a window hosted in this wall already opens it, so it is not cut again");
            return true;
        }

        // Judges a door hole against its wall, the hosted openings on it and the hosted placements.
        private DoorHoleVerdict JudgeAndLogDoorHole(
            (object RevitWall, long? RevitWallId, RegistryWallSegment Segment, AffineTransform3 Transform, HoleEntry Entry) entry)
        {
            // With no wall id the judge gets a null host, no footprints and false for
            // opened-at-creation, and decides from the loop and the placement points alone.
            WallCandidate host = null;
            List<OpeningFootprint> hosted = new();
            bool openedAtCreation = false;
            if (entry.RevitWallId is { } revitWallId)
            {
                // Slanted candidates are searched too, so a door hole in a slanted wall still
                // finds its host.
                host = _documentWallLookup.Candidates
                    .Concat(_documentWallLookup.SlantedCandidates)
                    .FirstOrDefault(c => c.Id == revitWallId);
                hosted = HostedOpeningsOn(revitWallId);
                openedAtCreation = _wallsOpenedAtCreation.Contains(revitWallId);
            }
            var verdict = HostWallMatcher.JudgeDoorHole(
                host,
                openedAtCreation,
                entry.Entry.FrontHole,
                entry.Entry.FrontCentroid,
                hosted,
                _hostedPlacementPoints);

            HostWallMatcher.DistanceToNearestPlacement(entry.Entry.FrontCentroid, _hostedPlacementPoints);
            return verdict;
        }

        /// <summary>
        /// Turns a verdict into a short phrase; any other outcome is read as not a doorway and gets
        /// the rejection reason appended.
        /// </summary>
        private static string Describe(DoorHoleVerdict verdict) => verdict.Outcome switch
        {
            DoorHoleOutcome.OpenedAtCreation => "left, the wall was opened as it was made",
            DoorHoleOutcome.OpenedByAHostedFamily => "left, a hosted door or window already opens it",
            DoorHoleOutcome.CutWithADoor => "cut, a door stands here",
            DoorHoleOutcome.CutWithNoDoor => "cut, a doorway with no door",
            _ => "left, not a doorway: " + Describe(verdict.Rejection),
        };

        /// <summary>
        /// A null rejection or any unlisted value falls to the last phrase.
        /// </summary>
        private static string Describe(DoorwayRejection? rejection) => rejection switch
        {
            DoorwayRejection.NotDoorwayWidth => "its width is not a doorway's",
            DoorwayRejection.TooLow => "it is lower than a doorway",
            DoorwayRejection.NotAtTheBase => "it does not start at the wall base",
            DoorwayRejection.OutsideWallLength => "it is not inside the wall's length",
            _ => "there is no wall or loop to measure",
        };

        /// <summary>
        /// Positive infinity prints as "none in reach"; any other value prints with three decimals,
        /// e.g. 1.23456 as "1.235ft away".
        /// </summary>
        private static string FormatDistance(double distance) =>
            double.IsPositiveInfinity(distance) ? "none in reach" : $"{distance:F3}ft away";


        /// <summary>
        /// Creates a straight wall on its own line, so every straight wall - a straight segment or a
        /// chord of a curved one - is built the same way.
        /// </summary>
        /// <returns>
        /// False when the wall cannot be placed on a level; true when the line is too short for Revit.
        /// </returns>
        private bool CreateStraightWall(WallType wallType, RegistryWallSegment segment, AffineTransform3 placement, string wallName, EntityProductInformation entityInformation, out Wall wall)
        {
            // Null until CreateOnLevel hands back a wall, so every early return leaves it null.
            wall = null;

            // Both ends go through the same placement transform as the holes, so the wall and its
            // registered holes share coordinates.
            var transform = DomainToRevitMapper.ToTransform(placement);
            XYZ start = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.Start));
            XYZ end = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.End));

            // Inconsistent lines are skipped; a too-short line is recorded in the current import
            // diagnostics when there are any.
            Curve locationCurve = WallLocationCurve.TryBuild(
                _activeDocument,
                start,
                end,
                arcMid: null,
                subject: "wall segment",
                wallName: wallName,
                skipInconsistentLine: true,
                onTooShort: minLength =>
                {
                    ImportDiagnostics.Current?.RecordShortWallSegment(minLength, entityInformation?.Name);
                });

            if (locationCurve == null)
                return true; // too short for Revit; not an error

            // Returns false only when no level resolves; a wall that CreateWall does not return is
            // left null with true.
            return CreateOnLevel(segment, placement, entityInformation, (levelId, offsetFeet) =>
                WallLocationCurve.CreateWall(_activeDocument, locationCurve, start, end, wallType.Id, levelId, segment.Height, offsetFeet, wallName).Wall, out wall);
        }

        // The horizontal lean direction and the signed lean angle, or null for a direction with no
        // horizontal part. For an arc, the side is taken around the circle the base follows.
        private static ResolvedLean? ResolveLean(WallSlant slant, Transform transform, XYZ start, XYZ end, ArcRequest? arc)
        {
            // OfVector applies the placement's rotation without its translation; only the plan
            // part of the lean is kept.
            XYZ raw = transform.OfVector(DomainToRevitMapper.AsXYZ(slant.LeanDirection));
            var flat = new XYZ(raw.X, raw.Y, 0);
            // A purely vertical lean direction has no side to lean to.
            if (flat.GetLength() < 1e-9)
                return null;
            flat = flat.Normalize();

            // The sign makes a lean to the right of travel positive. Straight: start (0,0), end
            // (10,0) gives the right normal (0,-10); a lean toward -Y dots to 10, so +angle.
            double sign;
            if (arc is { Circle: { } circle } knownArc)
            {
                XYZ mid = knownArc.Mid;
                // The Z of the cross product of start→mid and mid→end; positive means the arc
                // turns counter-clockwise on the plan.
                bool arcCurvesForward = (mid.X - knownArc.Start.X) * (knownArc.End.Y - mid.Y)
                    - (mid.Y - knownArc.Start.Y) * (knownArc.End.X - mid.X) > 0;
                // For a counter-clockwise arc the centre lies to the left, so an outward lean is
                // to the right and positive, matching the straight rule; a clockwise arc flips it.
                sign = (flat.X * (mid.X - circle.Centre.X) + flat.Y * (mid.Y - circle.Centre.Y) >= 0) == arcCurvesForward
                    ? 1
                    : -1;
            }
            else
            {
                XYZ along = end - start;
                sign = flat.DotProduct(new XYZ(along.Y, -along.X, 0)) >= 0 ? 1 : -1;
            }

            return new ResolvedLean(flat, sign * slant.AngleDegrees);
        }

        /// <summary>
        /// The straight-wall form of ResolveLean, for callers inside the assembly.
        /// </summary>
        internal static ResolvedLean? ResolveStraightLean(WallSlant slant, Transform transform, XYZ start, XYZ end) =>
            ResolveLean(slant, transform, start, end, arc: null);

        internal readonly record struct ResolvedLean(XYZ Direction, double SignedAngleDegrees);

        /// <summary>
        /// The offset from the level the wall is placed on, for the wall's lowest point.
        /// </summary>
        private double OffsetFor(RegistryWallSegment segment, AffineTransform3 placement) =>
            _projectLevels.ChooseFor(WallBase.LowestZ(segment.Start, segment.Height, placement)).OffsetFeet;

        // How far the base is moved so the leaning wall stands where it was drawn, given its offset
        // from the level.
        internal static XYZ PivotShift(ResolvedLean lean, double offsetFeet) =>
            lean.Direction * (-offsetFeet * System.Math.Tan(System.Math.Abs(lean.SignedAngleDegrees) * System.Math.PI / 180));

        /// <summary>
        /// Plans where a slanted straight wall stands: its lean and side, its offset, and a base
        /// moved back against the lean.
        /// </summary>
        private SlantPlan PlanSlantedStraight(RegistryWallSegment segment, AffineTransform3 placement, out string refusal)
        {
            refusal = null;
            var transform = DomainToRevitMapper.ToTransform(placement);
            XYZ start = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.Start));
            XYZ end = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.End));
            // Refused when the lean has no horizontal part.
            if (ResolveLean(segment.Slant, transform, start, end, arc: null) is not { } lean)
            {
                refusal = "the lean direction has no horizontal part";
                return null;
            }
            // A slanted straight wall needs a level base line.
            if (System.Math.Abs(end.Z - start.Z) > LevelLineToleranceFeet)
            {
                refusal = "the base line is not level";
                return null;
            }

            // The offset from the level that CreateOnLevel will choose for the same lowest point.
            double offsetFeet = OffsetFor(segment, placement);
            // E.g. offset 1 ft and a 10° lean: tan is about 0.1763, so the base moves 0.176 ft
            // against the lean direction.
            XYZ shift = PivotShift(lean, offsetFeet);
            // The end takes the start's Z, so within the tolerance above the planned line is
            // exactly level.
            return new SlantPlan(lean, offsetFeet, start + shift, new XYZ(end.X + shift.X, end.Y + shift.Y, start.Z), null, 0);
        }

        // The arc is scaled about its centre to the radius its base takes at the level, and the
        // radius at its top is kept to check the wall against once it stands.
        private SlantPlan PlanSlantedArc(RegistryWallSegment segment, ArcRequest requested, AffineTransform3 placement, out string refusal)
        {
            // Plans a slanted arc: the base arc is scaled about its centre to the radius at the
            // level, and the radius at the top is kept for a later check.
            refusal = null;
            // Three points on a line, or otherwise no circle, leave nothing to scale.
            if (requested.Circle is not { } circle)
            {
                refusal = "the arc has no usable shape";
                return null;
            }

            var transform = DomainToRevitMapper.ToTransform(placement);
            // The lean side is taken around the circle, as ResolveLean does for arcs.
            if (ResolveLean(segment.Slant, transform, requested.Start, requested.End, requested) is not { } lean)
            {
                refusal = "the lean direction has no horizontal part";
                return null;
            }

            double offsetFeet = OffsetFor(segment, placement);
            double tan = System.Math.Tan(System.Math.Abs(lean.SignedAngleDegrees) * System.Math.PI / 180);

            double cx = circle.Centre.X;
            double cy = circle.Centre.Y;
            // +1 when the lean points outward at the arc's midpoint, -1 when it points toward the
            // centre.
            double sign = lean.Direction.X * (requested.Mid.X - cx) + lean.Direction.Y * (requested.Mid.Y - cy) >= 0 ? 1 : -1;
            // Radius at the level: moving the base against an outward lean shrinks it, e.g. R 10,
            // offset 1, tan 0.1763 gives 9.824 ft.
            double leaningOut = circle.Radius - sign * offsetFeet * tan;
            // Radius at the top: an outward lean grows it by height × tan, e.g. height 9 gives 10
            // + 1.587 = 11.587 ft.
            double leaningIn = circle.Radius + segment.Height * sign * tan;
            // Revit's shortest allowed curve length serves as the smallest usable radius.
            double shortCurveFeet = _activeDocument.Application.ShortCurveTolerance;

            // Written as a negated comparison so a NaN radius is refused too.
            if (!(leaningOut > shortCurveFeet))
            {
                refusal = "moved against its lean the arc has no radius";
                return null;
            }
            if (!(leaningIn > shortCurveFeet))
            {
                refusal = "leaning in, the arc passes its centre";
                return null;
            }

            // E.g. 9.824 / 10 = 0.9824; each point moves toward the centre on the plan by that
            // factor and keeps its Z.
            double factor = leaningOut / circle.Radius;
            XYZ Scaled(XYZ point) => new XYZ(cx + (point.X - cx) * factor, cy + (point.Y - cy) * factor, point.Z);

            // The circle is worked out again from the scaled points rather than assumed.
            var at = ArcRequest.Of(Scaled(requested.Start), Scaled(requested.Mid), Scaled(requested.End), requested.WidthFeet);
            if (at.Circle == null)
            {
                refusal = "the arc has no usable shape once moved";
                return null;
            }

            // TopRadiusFeet is the top radius computed above, kept for TopRadiusMismatch after
            // commit.
            return new SlantPlan(lean, offsetFeet, at.Start, at.End, at, leaningIn);
        }

        // The line, the level and the placement are decided before this is called; a failure is
        // returned rather than thrown, so a slanted wall never enters the file half built.
        private Wall CreateSlantedStraightWall(WallType wallType, RegistryWallSegment segment, SlantPlan plan, ElementId levelId, string wallName, EntityProductInformation entityInformation, out string refusal)
        {
            // Runs inside the caller's transaction and callback; a null result with no refusal
            // means the planned line was too short to build.
            refusal = null;
            Curve locationCurve = WallLocationCurve.TryBuild(
                _activeDocument,
                plan.Start,
                plan.End,
                arcMid: null,
                subject: "wall segment",
                wallName: wallName,
                skipInconsistentLine: true,
                onTooShort: minLength =>
                {
                    ImportDiagnostics.Current?.RecordShortWallSegment(minLength, entityInformation?.Name);
                });
            // The caller then finds no wall and no refusal, and the outcome is NothingCreated, not
            // Refused.
            if (locationCurve == null)
                return null;

            // Uses the plan's offset rather than the one CreateOnLevel passes, since both come
            // from the same level choice.
            Wall wall = WallLocationCurve.CreateWall(
                _activeDocument, locationCurve, plan.Start, plan.End, wallType.Id, levelId, segment.Height, plan.OffsetFeet, wallName).Wall;

            return SlantOrRemove(wall, plan.Lean, out refusal);
        }

        private Wall SlantOrRemove(Wall created, ResolvedLean lean, out string refusal)
        {
            refusal = null;
            // A null wall passes through with no refusal; a successfully slanted wall is returned
            // unchanged.
            if (created == null || WallLocationCurve.TrySlant(created, lean.SignedAngleDegrees, out var unleanable))
                return created;

            // Deleted inside the same open transaction, so the unleanable wall never reaches a
            // commit.
            _activeDocument.Delete(created.Id);
            refusal = unleanable;
            return null;
        }

        // Reads the committed wall back: its slant, and for a straight wall how far its location line
        // lies from the planned one on the plan.
        private string ReadBackSlant(Wall wall, SlantPlan plan, out Wall current)
        {
            // Fetched again from the document because the commit may have replaced or removed it.
            current = wall.IsValidObject ? _activeDocument.GetElement(wall.Id) as Wall : null;
            if (current == null)
                return "the wall did not survive";

            if (WallLocationCurve.HasSlant(current, plan.Lean.SignedAngleDegrees, out var reason) == false)
                return reason;
            // Arcs skip the line check; their shape and top radius are checked by
            // CreateSlantedArcWall.
            if (plan.Arc is not null)
                return null;

            if (current.Location is not LocationCurve locationCurve || locationCurve.Curve is not { IsBound: true } curve)
                return "the wall has no location line";

            // Core alignment can move a wall sideways; that shift is applied to the planned line
            // before comparing, but only for a straight read-back longer than the tolerance.
            XYZ shift = curve is Line && plan.Start.DistanceTo(plan.End) > ReadBackToleranceFeet
                ? WallCoreAlignment.HorizontalShift(current, Line.CreateBound(plan.Start, plan.End))
                : XYZ.Zero;
            XYZ start = plan.Start + shift;
            XYZ end = plan.End + shift;

            XYZ curveStart = curve.GetEndPoint(0);
            XYZ curveEnd = curve.GetEndPoint(1);
            // The worse of the two ends' perpendicular plan distances to the infinite planned
            // line; a slide along the line is not measured. E.g. 0.02 and 0.05 ft give 0.05, over
            // tolerance, logged as 15 mm.
            double off = System.Math.Max(FlatDistanceToLine(curveStart, start, end), FlatDistanceToLine(curveEnd, start, end));
            return off <= ReadBackToleranceFeet
                ? null
                : FormattableString.Invariant($"the wall stands {off * MillimetresPerFoot:F0} mm from where it was placed");
        }

        /// <summary>
        /// Distance on the plan, Z ignored.
        /// </summary>
        private static double FlatDistance(XYZ a, XYZ b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        // The distance from a point to the infinite line through two points, on the plan.
        private static double FlatDistanceToLine(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            // Cross product over length: point (1,1) against the line (0,0)-(2,0) gives |1·0 -
            // 1·2| / 2 = 1.
            double dx = lineEnd.X - lineStart.X;
            double dy = lineEnd.Y - lineStart.Y;
            double length = System.Math.Sqrt((dx * dx) + (dy * dy));
            // Two points closer than 1e-9 ft give no direction, so the distance to the start point
            // is used.
            if (length < 1e-9)
                return FlatDistance(point, lineStart);

            return System.Math.Abs((point.X - lineStart.X) * dy - (point.Y - lineStart.Y) * dx) / length;
        }

        // A slanted arc whose base reads back true can still have the wrong radius at its top.
        private static string TopRadiusMismatch(Wall wall, SlantPlan plan)
        {
            // Only a plan with a usable arc has a top radius to check.
            if (plan.Arc?.Circle is not { } requested)
                return null;

            // When the solid cannot be read the wall passes this check rather than being refused.
            if (!TryReadTopRadius(wall, requested.Centre.X, requested.Centre.Y, out double actual))
                return null;

            // E.g. planned 11.587 ft and read 11.600 ft differ by 0.013, within 0.0656, so it
            // passes.
            return System.Math.Abs(actual - plan.TopRadiusFeet) <= TopRadiusToleranceFeet
                ? null
                : FormattableString.Invariant($"the top of the arc has radius {actual:F3} ft, expected {plan.TopRadiusFeet:F3} ft");
        }

        // From the wall's own solid: the radius half way between the nearest and farthest edge
        // points within a whisker of its top.
        private static bool TryReadTopRadius(Wall wall, double centreX, double centreY, out double radius)
        {
            // Zero and false on every failure path, including any exception while reading
            // geometry.
            radius = 0;
            try
            {
                var vertices = new List<XYZ>();
                // Fine detail is asked for so the edges are tessellated from the full solid.
                var geometry = wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                if (geometry == null)
                    return false;

                CollectEdgePoints(geometry, vertices);
                if (vertices.Count == 0)
                    return false;

                // Points within 0.0001 ft of the highest Z count as the top edge.
                double top = vertices.Max(p => p.Z);
                var topRadii = vertices.Where(p => p.Z > top - 0.0001)
                    .Select(p => System.Math.Sqrt((p.X - centreX) * (p.X - centreX) + (p.Y - centreY) * (p.Y - centreY)))
                    .ToList();
                // The mean of nearest and farthest distance from the planned centre, e.g. inner
                // 11.4 and outer 11.8 give 11.6 ft.
                radius = (topRadii.Min() + topRadii.Max()) / 2;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The tessellated edge points of every solid with faces, walking into instances.
        private static void CollectEdgePoints(GeometryElement geometry, List<XYZ> into)
        {
            // Solids with faces contribute every edge's tessellated points; geometry instances are
            // walked through their instance geometry; anything else adds nothing.
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid solid)
                {
                    // A solid with no face collection is skipped at once; one with zero faces
                    // falls through and adds nothing.
                    if (solid.Faces == null)
                        continue;
                    if (solid.Faces.Size > 0)
                    {
                        foreach (Edge edge in solid.Edges)
                            into.AddRange(edge.Tessellate());
                        continue;
                    }
                }

                if (geometryObject is GeometryInstance instance)
                    CollectEdgePoints(instance.GetInstanceGeometry(), into);
            }
        }

        private void RegisterHoles(RegistryWallSegment segment, AffineTransform3 placement)
        {
            // Window boundaries go to the window registry and door boundaries to the door
            // registry, both with the wall's placement.
            _wallHoleRegistry.RegisterWindowHoleBoundaries(segment, placement);
            _doorHoleRegistry.RegisterDoorHoleBoundaries(segment, placement);
        }

        // Hands the build a level and the offset from it; false only when no level can be resolved.
        private bool CreateOnLevel(RegistryWallSegment segment, AffineTransform3 placement, EntityProductInformation entityInformation, Func<ElementId, double, Wall> create, out Wall wall)
        {
            // The level is chosen for the wall's lowest point, the same choice OffsetFor makes.
            wall = null;
            var chosen = _projectLevels.ChooseFor(WallBase.LowestZ(segment.Start, segment.Height, placement));
            Level level = _projectLevels.Resolve(_activeDocument, chosen.Level);
            // No level means the caller's transaction returns false and the import marks an error.
            if (level == null)
                return false;

            // The callback may still return null, e.g. too short or refused; that is not treated
            // as failure here.
            wall = create(level.Id, chosen.OffsetFeet);
            if (wall != null)
            {
                // The level choice is recorded, entity parameters written and the core aligned
                // only for a wall that exists.
                _projectLevels.Record(chosen);
                EntityProductInformationParameterWriter.Apply(wall, entityInformation);
                WallCoreAlignment.Apply(wall);
            }

            return true;
        }

        /// <summary>
        /// Why a curved wall was not kept as an arc; logged as a token when chords replace it.
        /// </summary>
        private enum ArcFallbackReason
        {
            None,                 // the wall that was created is the arc that was asked for
            ArcCreateFailed,      // the requested shape described no usable arc
            WallCreateThrew,      // Wall.Create refused the arc
            RemovedAtCommit,      // the wall was gone once the transaction committed
            NotAnArc,             // the wall exists but does not read back as an arc
        }

        /// <summary>
        /// Why the chord fallback built fewer chords than planned, or none.
        /// </summary>
        private enum ChordSkipReason
        {
            None,
            /// <summary>
            /// The chord transaction did not commit.
            /// </summary>
            TransactionFailed,
            /// <summary>
            /// The chord transaction threw; everything it placed is forgotten.
            /// </summary>
            TransactionThrew,
            /// <summary>
            /// Logged only when no chord stands and no other stop reason was set.
            /// </summary>
            NoChordSurvived,
        }

        /// <summary>
        /// Short log tokens; None and any unlisted value print as "none".
        /// </summary>
        private static string Token(ArcFallbackReason reason) => reason switch
        {
            ArcFallbackReason.ArcCreateFailed => "arc-create-failed",
            ArcFallbackReason.WallCreateThrew => "wall-create-threw",
            ArcFallbackReason.RemovedAtCommit => "removed-at-commit",
            ArcFallbackReason.NotAnArc => "not-an-arc",
            _ => "none",
        };

        /// <summary>
        /// Log tokens for the chord stop reason; None prints as "none".
        /// </summary>
        private static string Token(ChordSkipReason reason) => reason switch
        {
            ChordSkipReason.TransactionFailed => "chord-transaction-failed",
            ChordSkipReason.TransactionThrew => "chord-transaction-threw",
            ChordSkipReason.NoChordSurvived => "no-chord-survived",
            _ => "none",
        };

        // Always present, empty for an entity with no name.
        private static string EntityToken(EntityProductInformation entityInformation)
        {
            // Apostrophes become spaces so the quoted name stays delimited, e.g. Main 'A' logs as
            // " entity='Main  A '".
            string name = (entityInformation?.Name ?? string.Empty).Replace('\'', ' ');
            return FormattableString.Invariant($" entity='{name}'");
        }

        /// <summary>
        /// Builds a curved wall as one arc wall, or as chord walls when the arc cannot be made or
        /// does not read back as an arc.
        /// </summary>
        private IReadOnlyList<long> CreateArcWallGeometry(
            RegistryWallSegment segment,
            Vector3 arcMidPoint,
            AffineTransform3 placement,
            double wallThicknessFeet,
            string wallName,
            string baseName,
            WallTypeStructure structure,
            bool nameFromComponent,
            EntityProductInformation entityInformation,
            ref Status status)
        {
            // An arc wall is never a host, so the openings it carries are not cut.
            int carriedOpenings = (segment.Holes?.Count ?? 0) + (segment.DoorHoles?.Count ?? 0);
            if (carriedOpenings > 0)
                Log.Warning($"[CURVED-WALL] arc segment \"{wallName}\" carries {carriedOpenings} opening(s); an arc wall is never a host, so they are ignored.");

            // Start, mid and end are moved into the document; ArcRequest works out the circle
            // through them on the plan.
            var transform = DomainToRevitMapper.ToTransform(placement);
            var requested = ArcRequest.Of(
                transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.Start)),
                transform.OfPoint(DomainToRevitMapper.AsXYZ(arcMidPoint)),
                transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.End)),
                wallThicknessFeet);

            // Updated by getWallType so the error log names the type actually used.
            string typeName = baseName;
            long? arcWallId = null;
            var reason = ArcFallbackReason.None;

            // Shared with the chord fallback, so the type lookup, and the name it records, happen
            // inside whichever transaction runs.
            Func<WallType> getWallType = () =>
            {
                WallType found = GetWallType(baseName, structure, nameFromComponent);
                if (found != null)
                    typeName = found.Name;
                return found;
            };

            bool createdThroughTheArc;
            try
            {
                createdThroughTheArc = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportCreateWall(baseName),
                    "Create Wall Geometry",
                    () =>
                    {
                        WallType wallType = getWallType();
                        if (wallType == null)
                        {
                            Log.Error("[WALL-TYPE] Error creating the wall type for " + baseName);
                            return false;
                        }

                        // The arc is built from the three requested points, not from the computed
                        // circle.
                        var locationArc = WallLocationCurve.TryCreateArc(
                            requested.Start,
                            requested.End,
                            requested.Mid,
                            "wall segment",
                            wallName,
                            ChordWallsFallback);
                        // The transaction still returns true, so a type created for it is
                        // committed and the chord fallback follows.
                        if (locationArc == null)
                        {
                            reason = ArcFallbackReason.ArcCreateFailed;
                            return true;
                        }

                        // A throwing Wall.Create is caught inside the callback, so the transaction
                        // goes on, the reason is recorded and no wall comes back.
                        bool placed = CreateOnLevel(segment, placement, entityInformation,
                            (levelId, offsetFeet) =>
                            {
                                try
                                {
                                    return WallLocationCurve.CreateWallOnCurve(_activeDocument, locationArc, wallType.Id, levelId, segment.Height, offsetFeet);
                                }
                                catch (Exception ex)
                                {
                                    reason = ArcFallbackReason.WallCreateThrew;
                                    Log.Warning($"[CURVED-WALL] Wall.Create failed with an arc location curve ({ex.Message}); rebuilding as chords");
                                    return null;
                                }
                            },
                            out Wall wall);

                        if (wall != null)
                            arcWallId = wall.Id.Value;
                        // False only when no level resolves, which then becomes an error status.
                        return placed;
                    });
            }
            catch (Exception ex)
            {
                Log.Error("[WALL-TYPE] Failed to create wall geometry '" + typeName + "'", ex);
                createdThroughTheArc = false;
            }

            // With no wall type or no level the curved wall is given up, without trying chords.
            if (!createdThroughTheArc)
            {
                status = Status.ErrorOccurred;
                return Array.Empty<long>();
            }

            long? strayWallId = null;
            // Read-back runs only when no fallback reason was recorded during creation.
            if (reason == ArcFallbackReason.None)
            {
                // Read back: a wall that is not arc-based after all is rebuilt as chords.
                Wall createdArcWall = arcWallId.HasValue
                    ? _activeDocument.GetElement(new ElementId(arcWallId.Value)) as Wall
                    : null;

                // A wall gone after commit leaves no stray id, so nothing is deleted before the
                // chords.
                if (createdArcWall == null || !createdArcWall.IsValidObject)
                    reason = ArcFallbackReason.RemovedAtCommit;
                else if (WallLocationCurve.ReadArc(createdArcWall) is not { } actualArc)
                {
                    // A wall that stands but is not an arc is kept as a stray id and deleted in
                    // the chord transaction.
                    reason = ArcFallbackReason.NotAnArc;
                    strayWallId = arcWallId;
                }
                else
                {
                    // A wall that reads back as an arc is kept; the chords are not built.
                    NoteCurvedBox(segment, wallName, entityInformation);
                    ReportCreatedArcWall(createdArcWall, actualArc, requested, segment, placement, typeName, entityInformation);
                    return new[] { createdArcWall.Id.Value };
                }
            }

            // Every fallback reason ends here, with the original segment and the requested arc for
            // logging.
            return CreateChordWalls(segment, arcMidPoint, requested, reason, strayWallId, getWallType, placement, wallName, baseName, entityInformation);
        }

        // A slanted curved wall: the arc is moved for its lean, built and slanted in one transaction,
        // then read back; a wall that does not read back as planned is removed and refused.
        private WallBuildOutcome CreateSlantedArcWall(
            RegistryWallSegment segment,
            Vector3 arcMidPoint,
            AffineTransform3 placement,
            double wallThicknessFeet,
            string wallName,
            string baseName,
            WallTypeStructure structure,
            bool nameFromComponent,
            EntityProductInformation entityInformation,
            ref Status status)
        {
            // Computed once; every log line of this path ends with it.
            string carried = EntityToken(entityInformation);
            var transform = DomainToRevitMapper.ToTransform(placement);
            var requested = ArcRequest.Of(
                transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.Start)),
                transform.OfPoint(DomainToRevitMapper.AsXYZ(arcMidPoint)),
                transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.End)),
                wallThicknessFeet);

            // The refusal text comes from PlanSlantedArc; a plan without an arc is refused the
            // same way.
            SlantPlan plan = PlanSlantedArc(segment, requested, placement, out string refusal);
            if (plan?.Arc is not { } moved)
            {
                Log.Warning("[WALL] slanted wall refused: " + refusal + "." + carried);
                return WallBuildOutcome.Refused;
            }

            string typeName = baseName;
            Wall wall = null;
            string slantRefusal = null;
            bool created;
            try
            {
                // Type, arc, wall and slant are all made in this one transaction.
                created = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportCreateWall(baseName),
                    "Create Wall Geometry",
                    () =>
                    {
                        WallType wallType = GetWallType(baseName, structure, nameFromComponent);
                        if (wallType == null)
                        {
                            Log.Error("[WALL-TYPE] Error creating the wall type for " + baseName);
                            return false;
                        }

                        typeName = wallType.Name;
                        return CreateOnLevel(segment, placement, entityInformation, (levelId, offsetFeet) =>
                        {
                            // The arc is built from the scaled points of the plan, not the
                            // requested ones.
                            var locationArc = WallLocationCurve.TryCreateArc(moved.Start, moved.End, moved.Mid, "wall segment", wallName, "the slanted wall is refused");
                            if (locationArc == null)
                            {
                                slantRefusal = "the arc could not be created";
                                return null;
                            }

                            // This call has no catch of its own, so an exception here leaves
                            // through the transaction helper.
                            Wall curved = WallLocationCurve.CreateWallOnCurve(_activeDocument, locationArc, wallType.Id, levelId, segment.Height, offsetFeet);
                            // The lean is applied right away; a wall that cannot lean is deleted
                            // inside the transaction.
                            Wall leaned = SlantOrRemove(curved, plan.Lean, out string failure);
                            slantRefusal = failure;
                            return leaned;
                        }, out wall);
                    });
            }
            catch (Exception ex)
            {
                // Any exception while building turns into a refusal with its type and message.
                Log.Warning($"[WALL] slanted wall refused: {ex.GetType().Name}: {ex.Message}.{carried}");
                return WallBuildOutcome.Refused;
            }

            // False comes from a missing wall type or level; that is an error, not a refusal.
            if (!created)
            {
                status = Status.ErrorOccurred;
                return WallBuildOutcome.NothingCreated;
            }

            // A null wall with no refusal text is refused with a generic reason.
            if (slantRefusal != null || wall == null)
            {
                Log.Warning("[WALL] slanted wall refused: " + (slantRefusal ?? "the wall could not be created") + "." + carried);
                return WallBuildOutcome.Refused;
            }

            // Checks in order: the slant, the wall still being an arc, then the top radius; the
            // first failure gives the logged reason.
            string verification = ReadBackSlant(wall, plan, out Wall current);
            Autodesk.Revit.DB.Arc actualArc = current == null ? null : WallLocationCurve.ReadArc(current);
            if (verification == null && actualArc == null)
                verification = "the wall is no longer an arc";
            if (verification == null)
                verification = TopRadiusMismatch(current, plan);

            // The committed wall is removed in a separate transaction through RemoveWalls.
            if (current == null || actualArc == null || verification != null)
            {
                Log.Warning("[WALL] slanted wall refused: " + verification + "; after the commit." + carried);
                if (wall.IsValidObject)
                    RemoveWalls(new[] { wall.Id.Value });
                return WallBuildOutcome.Refused;
            }

            // No hole registration happens on this path, so openings carried by a slanted arc are
            // not cut.
            _wallsCreatedByThisImport.Add(current.Id.Value);
            HostingDiagnostics.LogWallCreated(_activeDocument, current, segment, placement, typeName, (plan.Start, plan.End));
            Log.Info(FormattableString.Invariant($"[WALL] slanted wall id={current.Id.Value} angle={plan.Lean.SignedAngleDegrees:F1}{carried}"));

            // Non-null here because PlanSlantedArc refuses an arc with no circle after scaling.
            ArcCircle circle = moved.Circle.Value;
            var verdict = Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.ArcReadBack.Compare(
                circle.Centre, circle.Radius,
                new Vector2(actualArc.Center.X, actualArc.Center.Y), actualArc.Radius);

            // The committed wall is compared with the planned arc; a mismatch only warns and is
            // counted, the wall stays.
            if (verdict.WithinTolerance)
            {
                ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.Created);
            }
            else
            {
                Log.Warning(FormattableString.Invariant($"[CURVED-WALL] read-back-mismatch id={current.Id.Value} requestedRadiusFt={circle.Radius:F4} actualRadiusFt={actualArc.Radius:F4} ")
                    + FormattableString.Invariant($"radiusGapFt={verdict.RadiusGap:F4} centreGapFt={verdict.CentreGap:F4}{carried}"));
                ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.CreatedWithReadBackMismatch);
            }

            return WallBuildOutcome.Created(new[] { current.Id.Value });
        }

        // Same type, base, placement and wall name as the arc it replaces - only the location curve
        // changes - so the chords are built like straight segments.
        private IReadOnlyList<long> CreateChordWalls(
            RegistryWallSegment segment,
            Vector3 arcMidPoint,
            ArcRequest requested,
            ArcFallbackReason reason,
            long? strayWallId,
            Func<WallType> getWallType,
            AffineTransform3 placement,
            string wallName,
            string baseName,
            EntityProductInformation entityInformation)
        {
            // n polyline points give n - 1 chords.
            var chords = new List<RegistryWallSegment>();
            // Tessellated in the segment's own coordinates; CreateStraightWall moves each chord
            // with the placement.
            var polyline = ArcTessellation.ToPolyline(segment.Start, arcMidPoint, segment.End, ChordSagittaFeet);
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                // Each chord is a copy of the segment with new ends and no arc mid, so it is built
                // as a straight wall and carries no holes.
                chords.Add(segment with
                {
                    Start = polyline[i],
                    End = polyline[i + 1],
                    ArcMidPoint = null,
                    Holes = null,
                    DoorHoles = null,
                });
            }

            // Ids collected inside the transaction and checked again against the document after
            // it.
            var placed = new List<(RegistryWallSegment Segment, long WallId)>();
            var stopReason = ChordSkipReason.None;
            string typeName = baseName;

            try
            {
                bool committed = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportCreateWall(baseName),
                    "Create Wall Chords",
                    () =>
                    {
                        // The same type lookup the arc attempt used, now inside this transaction.
                        WallType wallType = getWallType();
                        if (wallType == null)
                        {
                            Log.Error("[WALL-TYPE] Error creating the wall type for " + baseName);
                            return false;
                        }

                        typeName = wallType.Name;

                        // The wall that did not read back as an arc is replaced by the chords.
                        if (strayWallId is { } stray)
                            _activeDocument.Delete(new ElementId(stray));

                        foreach (var chord in chords)
                        {
                            // A chord with no level aborts the whole transaction; a too-short
                            // chord returns true with no wall and is skipped.
                            if (!CreateStraightWall(wallType, chord, placement, wallName, entityInformation, out var created))
                                return false;
                            if (created != null)
                                placed.Add((chord, created.Id.Value));
                        }

                        return true;
                    });
                // Placed ids are kept even without a commit; the check below drops any that no
                // longer exist.
                if (!committed)
                {
                    stopReason = ChordSkipReason.TransactionFailed;
                }
            }
            catch (Exception)
            {
                // After a throw nothing placed is trusted.
                placed.Clear();
                stopReason = ChordSkipReason.TransactionThrew;
            }

            var built = new List<(RegistryWallSegment Segment, Wall Wall)>();
            // Only chords still standing and valid after the transaction count as built.
            foreach (var (chord, chordWallId) in placed)
            {
                var chordWall = _activeDocument.GetElement(new ElementId(chordWallId)) as Wall;
                if (chordWall != null && chordWall.IsValidObject)
                    built.Add((chord, chordWall));
            }

            // Only built chords are recorded as made by this import and logged.
            foreach (var (chord, chordWall) in built)
            {
                _wallsCreatedByThisImport.Add(chordWall.Id.Value);
                HostingDiagnostics.LogWallCreated(_activeDocument, chordWall, chord, placement, typeName);
            }

            string carried = EntityToken(entityInformation);
            // With nothing built the curved wall is counted as skipped and an empty list is
            // returned.
            if (built.Count == 0)
            {
                // With no stop reason, yet nothing built, the reason is that no chord survived.
                ChordSkipReason logged = stopReason == ChordSkipReason.None ? ChordSkipReason.NoChordSurvived : stopReason;
                Log.Warning($"[CURVED-WALL] skipped reason={Token(logged)} arc={Token(reason)} {requested.Describe()}{carried}");
                ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.Skipped);
                return Array.Empty<long>();
            }

            // Called only when at least one chord stands, like after a successful arc.
            NoteCurvedBox(segment, wallName, entityInformation);

            string partial = string.Empty;
            // Only a short result lists the planned count, e.g. " planned=12
            // stop=chord-transaction-failed" when 10 of 12 stood.
            if (built.Count < chords.Count)
            {
                partial = FormattableString.Invariant($" planned={chords.Count}");
                if (stopReason != ChordSkipReason.None)
                    partial += " stop=" + Token(stopReason);
            }
            Log.Warning($"[CURVED-WALL] fallback=chords reason={Token(reason)} {requested.Describe()} chords={built.Count}{partial}{carried}");
            ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.FellBackToChords);

            // Ids of the surviving chords, in chord order.
            return built.Select(item => item.Wall.Id.Value).ToList();
        }

        // A curved wall whose head or foot is not level keeps a box: Revit gives no profile to a
        // wall that is not straight.
        private static void NoteCurvedBox(RegistryWallSegment segment, string wallName, EntityProductInformation entityInformation)
        {
            // Does nothing when head and foot are level.
            if (!segment.HeadOrFootNotLevel)
                return;

            // Counted as a simplified profile, and named by the entity, or by the wall name when
            // the entity has none.
            ImportDiagnostics.Current?.RecordWallProfileSimplified();
            Log.Info($"[WALL] curved wall \"{(string.IsNullOrWhiteSpace(entityInformation?.Name) ? wallName : entityInformation.Name)}\" keeps a box: Revit gives no profile to a wall that is not straight");
        }

        private void ReportCreatedArcWall(Wall wall, Autodesk.Revit.DB.Arc actualArc, ArcRequest requested, RegistryWallSegment segment, AffineTransform3 placement, string typeName, EntityProductInformation entityInformation)
        {
            // Recorded as made by this import, like any other wall.
            _wallsCreatedByThisImport.Add(wall.Id.Value);
            HostingDiagnostics.LogWallCreated(_activeDocument, wall, segment, placement, typeName);

            string carried = EntityToken(entityInformation);

            // "?" when the wall's level cannot be found.
            string levelName = _activeDocument.GetElement(wall.LevelId)?.Name ?? "?";
            Log.Info(FormattableString.Invariant($"[CURVED-WALL] created id={wall.Id.Value} ")
                + WallLocationCurve.Describe(actualArc)
                + FormattableString.Invariant($" widthMm={requested.WidthFeet * MillimetresPerFoot:F0} level='{levelName}'{carried}"));

            // A request with no circle has nothing to compare, so it counts as created.
            if (requested.Circle is not { } circle)
            {
                ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.Created);
                return;
            }

            // Requested centre and radius against those read from the committed arc.
            var verdict = Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.ArcReadBack.Compare(
                circle.Centre, circle.Radius,
                new Vector2(actualArc.Center.X, actualArc.Center.Y), actualArc.Radius);

            // A mismatch only warns and is counted; the wall is kept.
            if (verdict.WithinTolerance)
            {
                ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.Created);
                return;
            }

            Log.Warning(FormattableString.Invariant($"[CURVED-WALL] read-back-mismatch id={wall.Id.Value} requestedRadiusFt={circle.Radius:F4} actualRadiusFt={actualArc.Radius:F4} ")
                + FormattableString.Invariant($"requestedCentre=({circle.Centre.X:F4},{circle.Centre.Y:F4}) actualCentre=({actualArc.Center.X:F4},{actualArc.Center.Y:F4}) ")
                + FormattableString.Invariant($"radiusGapFt={verdict.RadiusGap:F4} centreGapFt={verdict.CentreGap:F4}{carried}"));
            ImportDiagnostics.Current?.RecordCurvedWall(CurvedWallOutcome.CreatedWithReadBackMismatch);
        }

        private static string BuildWallTypeName(SolreLioToRevit.Domain.Model.Material material, double thicknessFeet, bool isSeparateLayer, bool isSingleFaceGeometry, SolreLioToRevit.Domain.Model.Material exteriorFinishMaterial = null, SolreLioToRevit.Domain.Model.Material interiorFinishMaterial = null)
        {
            // E.g. "Brick", 0.328 ft: 0.328 × 304.8 = 99.97, formatted "{0:0}" as 100, giving
            // "Brick - 100mm".
            var typeNameBuilder = new StringBuilder();
            typeNameBuilder.Append(material.Name)
                .Append(" - ")
                .AppendFormat("{0:0}", thicknessFeet * MillimetresPerFoot)
                .Append("mm");

            // Only a separate single-face layer gets the suffix: "Brick - 100mm (finish)".
            if (isSeparateLayer && isSingleFaceGeometry)
            {
                typeNameBuilder.Append(" (finish)");
            }

            var typeName = Utils.SanitizeName(typeNameBuilder.ToString());

            // Finish names are added only to a non-separate wall, e.g. "Brick - 100mm | Ext:
            // Plaster"; a separate layer that is not single-face gets neither suffix nor finishes.
            if (!isSeparateLayer)
            {
                var finishNameBuilder = new StringBuilder(typeName);
                if (exteriorFinishMaterial != null)
                {
                    finishNameBuilder.Append(" | Ext: ").Append(exteriorFinishMaterial.Name);
                }
                if (interiorFinishMaterial != null)
                {
                    finishNameBuilder.Append(" | Int: ").Append(interiorFinishMaterial.Name);
                }

                typeName = Utils.SanitizeName(finishNameBuilder.ToString());
            }

            return typeName;
        }

        /// <summary>
        /// Reuses a type when WallTypeNaming picks one, else duplicates the first basic type under
        /// the chosen name and writes the layers. Runs inside the caller's transaction; null means
        /// no usable type.
        /// </summary>
        private WallType GetWallType(string baseName, WallTypeStructure structure, bool nameFromComponent)
        {
            // Names are keyed case-insensitively; when two types differ only by case the first one
            // read wins.
            var existingTypes = _activeDocument.Query(fec => fec.OfClass(typeof(WallType)).Cast<WallType>().ToList());
            var byName = new Dictionary<string, WallType>(StringComparer.OrdinalIgnoreCase);
            foreach (var existingType in existingTypes)
                byName.TryAdd(existingType.Name, existingType);

            // WallTypeNaming sees each candidate name as free, or as taken with the match level
            // MatchOf gives.
            WallTypeChoice chosen = WallTypeNaming.Choose(baseName, name =>
                byName.TryGetValue(name, out var existing) ? MatchOf(existing, structure) : WallTypeMatch.Free);

            if (chosen.ReuseExisting)
            {
                var existing = byName[chosen.Name];
                // A layout-only match is taken over with a log line, since its materials are not
                // compared.
                if (MatchOf(existing, structure) == WallTypeMatch.Layout)
                    Log.Info($"[WALL-TYPE] took over '{existing.Name}': it has the wall's layout, and its materials are not compared");
                // Remembered with the wanted structure, so later calls in this import match it as
                // exact while its name stays the same.
                RememberWallType(existing, structure);
                return existing;
            }

            // Any basic type serves as template; its layers are all replaced below.
            WallType basicWallType = existingTypes.FirstOrDefault(wt => wt.Kind == WallKind.Basic);
            if (basicWallType == null)
            {
                Log.Error("Could not find any Basic Wall types to use as a template.");
                return null;
            }

            var newWallType = basicWallType.Duplicate(chosen.Name) as WallType;
            if (newWallType == null)
            {
                Log.Error("[WALL-TYPE] Failed to create or find the wall type \"" + chosen.Name + "\".");
                return null;
            }

            // Layers, shell counts and wrapping are set before validating, so the check sees the
            // final structure.
            var newStructure = newWallType.GetCompoundStructure();
            newStructure.SetLayers(structure.Layers.Select(BuildLayer).ToList());
            ConfigureCompoundStructureShellAndWrap(newStructure, structure.ExteriorShellLayers, structure.InteriorShellLayers);

            // An invalid structure deletes the new duplicate inside the same transaction, and the
            // null makes the caller's transaction return false.
            if (!newStructure.IsValid(_activeDocument, out var failureMap, out _))
            {
                Log.Error("[WALL-TYPE] CompoundStructure validation failed for wall type '" + chosen.Name + "':");
                foreach (var failure in failureMap)
                {
                    Log.Error($"  - Layer {failure.Key}: {failure.Value}");
                }
                _activeDocument.Delete(newWallType.Id);
                return null;
            }

            // The structure is written to the type only after it validated.
            newWallType.SetCompoundStructure(newStructure);
            LogCompoundStructureOrder(chosen.Name, newStructure);

            string source = nameFromComponent ? "component name" : "fallback name";
            // The plain name counts as taken only on an exact, case-sensitive string difference.
            string counter = chosen.Name == baseName ? string.Empty : ", counter added: the plain name is taken by other layers";
            Log.Info($"[WALL-TYPE] created '{chosen.Name}' ({structure.Layers.Count} layer(s); {source}{counter})");

            RememberWallType(newWallType, structure);
            return newWallType;
        }

        private void RememberWallType(WallType wallType, WallTypeStructure structure)
            => _wallTypesOfThisImport[wallType.Id.Value] = (wallType.Name, structure);

        private void LogCompoundStructureOrder(string typeName, CompoundStructure structure)
        {
            // Index, function and material name per layer, "none" where no material is found.
            var layers = Enumerable.Range(0, structure.LayerCount)
                .Select(index => $"[{index}] {structure.GetLayerFunction(index)} \"{_activeDocument.GetElement(structure.GetMaterialId(index))?.Name ?? "none"}\"");
            Log.Info($"[WALL-TYPE] '{typeName}' layers: {string.Join(", ", layers)}");
        }

        private CompoundStructureLayer BuildLayer(WallLayer layer)
        {
            // The material is fetched or created by the material repository.
            Autodesk.Revit.DB.Material material = _materialRepository.GetOrCreateMaterial(_activeDocument, "wall type", layer.Material);
            // Finish maps to Finish1 and every other function to Structure; ReadLayers maps them
            // back the same way.
            var function = layer.Function == WallLayerFunction.Finish ? MaterialFunctionAssignment.Finish1 : MaterialFunctionAssignment.Structure;
            return new CompoundStructureLayer(layer.ThicknessFeet, function, material.Id);
        }

        // What an existing type is, as far as this import is concerned. A type that is not a basic
        // wall, or whose layer table cannot be read, shares nothing and is never taken.
        private WallTypeMatch MatchOf(WallType wallType, WallTypeStructure wanted)
        {
            // Curtain, stacked and other non-basic kinds are never reused.
            if (wallType.Kind != WallKind.Basic)
                return WallTypeMatch.Other;

            // Made this run and untouched since: the structure that was written is the one being asked for.
            if (_wallTypesOfThisImport.TryGetValue(wallType.Id.Value, out var remembered)
                && string.Equals(remembered.Name, wallType.Name, StringComparison.OrdinalIgnoreCase))
            {
                // A remembered type is compared by structure alone, and a difference gives Other,
                // never Layout.
                return remembered.Structure.IsSameAs(wanted) ? WallTypeMatch.Exact : WallTypeMatch.Other;
            }

            // A type whose layers cannot be read, or that uses a function other than Structure or
            // Finish1, is Other.
            if (ReadLayers(wallType) is not { } read)
                return WallTypeMatch.Other;

            // ExteriorShellLayers and InteriorShellLayers are taken under the names that are
            // deconstructed here.
            var (layers, shellLayers, outside) = read;
            // Exact needs the layers and shells to match, materials included.
            if (wanted.Matches(layers, shellLayers, outside))
                return WallTypeMatch.Exact;

            // The same layout with other materials.
            if (!wanted.MatchesLayout(layers, shellLayers, outside))
                return WallTypeMatch.Other;

            return WallTypeMatch.Layout;
        }

        private (IReadOnlyList<ExistingWallLayer> Layers, int ExteriorShellLayers, int InteriorShellLayers)? ReadLayers(WallType wallType)
        {
            // The compound structure is disposed when the method returns; a type without one gives
            // null.
            using var structure = wallType.GetCompoundStructure();
            if (structure == null)
                return null;

            var layers = new List<ExistingWallLayer>();
            foreach (var layer in structure.GetLayers())
            {
                var function = layer.Function switch
                {
                    MaterialFunctionAssignment.Structure => WallLayerFunction.Structure,
                    MaterialFunctionAssignment.Finish1 => WallLayerFunction.Finish,
                    _ => (WallLayerFunction?)null,
                };
                // Any function outside Structure and Finish1 makes the whole type unreadable.
                if (function == null)
                    return null;
                // A layer with no material element gets an empty name.
                layers.Add(new ExistingWallLayer(function.Value, layer.Width, _activeDocument.GetElement(layer.MaterialId)?.Name ?? string.Empty));
            }
            // Exterior and interior shell counts, used by the matcher alongside the layers.
            return (layers, structure.GetNumberOfShellLayers(ShellLayerType.Exterior), structure.GetNumberOfShellLayers(ShellLayerType.Interior));
        }

        private static void ConfigureCompoundStructureShellAndWrap(CompoundStructure cs, int exteriorShellLayers, int interiorShellLayers)
        {
            // Shell counts come from the wanted structure.
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, exteriorShellLayers);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, interiorShellLayers);

            // Enable wrapping for Structure and Finish layers
            // This makes them participate in wrapping at exterior and interior ends
            for (int i = 0; i < cs.LayerCount; i++)
            {
                var function = cs.GetLayerFunction(i);
                if (function == MaterialFunctionAssignment.Finish1 || function == MaterialFunctionAssignment.Structure)
                {
                    cs.SetParticipatesInWrapping(i, true);
                }
            }
        }

        /// <summary>
        /// Moves a segment's local hole into the document with the segment's placement; a missing
        /// front boundary becomes empty, which the cutting methods skip.
        /// </summary>
        private static HoleEntry CreateSyntheticHoleEntry(WallHole hole, AffineTransform3 placement)
        {
            // Without a back boundary the front profile stands for both faces.
            var transformedFront = (hole.FrontBoundary ?? new List<Vector3>()).Select(v => placement.Transform(v)).ToList();
            // The back loop is the same list object as the front when there is no back boundary.
            var transformedBack = hole.BackBoundary != null
                ? hole.BackBoundary.Select(v => placement.Transform(v)).ToList()
                : transformedFront;

            // A missing back centroid reuses the front one.
            var frontCentroid = placement.Transform(hole.FrontCentroid);
            var backCentroid = hole.BackCentroid.HasValue
                ? placement.Transform(hole.BackCentroid.Value)
                : frontCentroid;

            return new HoleEntry(frontCentroid, backCentroid, transformedFront, transformedBack);
        }

        private bool CreateRectangularOpeningForHole(Wall revitWall, HoleEntry hole)
        {
            // A null or invalid wall is logged and skipped, with false returned.
            if (revitWall == null || !revitWall.IsValidObject)
            {
                Log.Warning("[CUT] Cannot cut a door opening - the registered wall is no longer valid.");
                return false;
            }

            var boundary = hole.FrontHole;
            if (boundary == null || boundary.Count < 3)
            {
                Log.Warning($"[CUT] Skipping door opening - invalid boundary with {boundary?.Count ?? 0} vertices.");
                return false;
            }

            // A rectangular opening over the hole's bounding box, if it has a doorway's size.
            var minPoint = new XYZ(boundary.Min(p => p.X), boundary.Min(p => p.Y), boundary.Min(p => p.Z));
            // The cut is the axis-aligned box over the loop, not the loop's own shape.
            var maxPoint = new XYZ(boundary.Max(p => p.X), boundary.Max(p => p.Y), boundary.Max(p => p.Z));
            // Width is measured on the plan by HostWallMatcher, not taken from the box.
            double openingWidthFeet = HostWallMatcher.PlanWidth(boundary);
            // Too low or not a plausible doorway width skips the cut.
            if (maxPoint.Z - minPoint.Z < MinOpeningHeight || !HostWallMatcher.IsPlausibleDoorwayWidth(openingWidthFeet))
            {
                Log.Warning($"[CUT] Skipping door opening in wall {revitWall.Id}: {openingWidthFeet * MillimetresPerFoot:F0}mm x {(maxPoint.Z - minPoint.Z) * MillimetresPerFoot:F0}mm is not the size of a doorway.");
                return false;
            }

            // The box's min and max corners become the opening's rectangle.
            return TryCreateOpening(revitWall, minPoint, maxPoint);
        }

        private bool TryCreateOpening(Wall wall, XYZ min, XYZ max)
        {
            // Kept before the transaction so the logs can name the wall even after a failure.
            ElementId wallId = wall.Id;
            try
            {
                // Each opening gets its own transaction; any exception inside it is logged and
                // reported as false.
                var opening = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportCutDoorOpening,
                    "Cut Door Opening",
                    () => _activeDocument.Create.NewOpening(wall, min, max));

                // An opening that is null, invalid or missing from the document after commit
                // counts as not cut.
                if (opening == null || !opening.IsValidObject || _activeDocument.GetElement(opening.Id) == null)
                {
                    Log.Warning($"[CUT] Revit created no opening in wall {wallId} for the door hole at ({min.X:F3}, {min.Y:F3}, {min.Z:F3}).");
                    return false;
                }

                // The cut counter grows only for an opening that exists.
                HostingDiagnostics.CountOpeningCut();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[CUT] Revit refused a door opening in wall {wallId}: {ex.Message}");
                return false;
            }
        }

        private void CreateOpeningForHole(Wall revitWall, HoleEntry hole, string holeKind)
        {
            Wall wall;
            // A null wall is logged and skipped; validity is not checked here.
            if (revitWall != null)
            {
                wall = revitWall;
            }
            else
            {
                Log.Warning($"Cannot create opening for unmatched {holeKind} hole - Revit wall is null or invalid");
                return;
            }

            // Use FrontHole boundary when available (correct orientation for profile loop)
            var boundary = hole.FrontHole;
            // A loop with fewer than three points cannot enclose an area.
            if (boundary == null || boundary.Count < 3)
            {
                Log.Warning($"Skipping unmatched {holeKind} hole - invalid boundary with {boundary?.Count ?? 0} vertices");
                return;
            }

            // The loop is added to the wall's profile sketch; any failure leaves the wall uncut.
            if (!AddHoleToWallSketch(wall, boundary, holeKind))
            {
                Log.Warning($"Skipping {holeKind} hole - failed to add to wall sketch");
                return;
            }

            // Counted only after the sketch edit committed without warnings.
            HostingDiagnostics.CountOpeningCut();
        }

        private bool AddHoleToWallSketch(Wall wall, List<Vector3> boundary, string holeKind)
        {
            try
            {
                // Ensure the wall has a profile sketch
                if (wall.SketchId == ElementId.InvalidElementId)
                {
                    // Create an empty profile sketch – skip any warnings raised while Revit adds references.
                    RevitTransactionHelper.ExecuteSuppressedTransaction(
                        _uiApplication,
                        _activeDocument,
                        UiStrings.TransactionImportCreateWallProfileSketch,
                        "Create Wall Profile Sketch",
                        () => wall.CreateProfileSketch(),
                        new FailuresPreprocessor.RevitWarningSkiponHandler());
                }

                // Get the profile sketch
                if (!(_activeDocument.GetElement(wall.SketchId) is Sketch wallSketch))
                {
                    // No sketch after the step above means the hole is skipped.
                    Log.Warning($"Could not get sketch for wall - skipping hole creation");
                    return false;
                }

                // Get sketch plane to project points onto the wall's loop plane
                var sketchPlane = wallSketch.SketchPlane;
                // The plane of the sketch that the hole's loop must lie in.
                var plane = sketchPlane.GetPlane();

                // Create curve loop from boundary points (projected onto wall's loop plane)
                var curveLoop = new CurveLoop();
                var projectedPoints = new List<XYZ>();
                foreach (var point in boundary)
                {
                    var revitPoint = DomainToRevitMapper.AsXYZ(point);
                    // Project onto the wall's loop plane by subtracting offset along normal
                    double offset = (revitPoint - plane.Origin).DotProduct(plane.Normal);
                    var projectedPoint = revitPoint - (offset * plane.Normal);
                    projectedPoints.Add(projectedPoint);
                }
                // The modulo joins the last point back to the first, closing the loop.
                for (int i = 0; i < projectedPoints.Count; i++)
                {
                    var p1 = projectedPoints[i];
                    var p2 = projectedPoints[(i + 1) % projectedPoints.Count];

                    // Segments shorter than 0.001 ft are dropped rather than turned into lines.
                    if (p1.DistanceTo(p2) < 0.001) continue; // Skip tiny segments

                    var line = Line.CreateBound(p1, p2);
                    curveLoop.Append(line);
                }

                // Fewer than three segments left after dropping short ones cannot form a hole.
                if (curveLoop.Count() < 3)
                {
                    Log.Warning($"Invalid hole curve loop - fewer than 3 segments");
                    return false;
                }

                // The model curves are added in one suppressed transaction inside the sketch edit
                // scope, and the scope is committed with its own warning handler.
                using (var transaction = new SketchEditScope(_activeDocument, UiStrings.TransactionImportAddHoleProfile))
                {
                    // The edit scope opens on the wall's sketch; it is cancelled in finally if
                    // still active.
                    transaction.Start(wallSketch.Id);

                    // Dialogs are suppressed for the whole edit and turned back on in finally.
                    var dialogHandler = new RevitDialogSuppressionHandler(_uiApplication);
                    try
                    {
                        dialogHandler.EnableSuppression();

                        var innerHandler = new FailuresPreprocessor.RevitWarningSkiponHandler();

                        {
                            // Warnings in this transaction are caught by its own handler and count
                            // as failure.
                            using var innerTransaction = RevitTransactionHelper.CreateSuppressedTransaction(_activeDocument, "Add Hole Curves", innerHandler);
                            innerTransaction.Start();
                            TransactionStatus innerStatus;
                            try
                            {
                                foreach (var curve in curveLoop)
                                {
                                    _activeDocument.Create.NewModelCurve(curve, sketchPlane);
                                }

                                // A commit that does not reach Committed, or any warning, rejects
                                // the hole.
                                innerStatus = innerTransaction.Commit();
                                if (innerStatus != TransactionStatus.Committed || innerHandler.HasWarningsOccurred)
                                {
                                    // Rolled back only while still started, since a rollback after
                                    // commit would throw.
                                    if (innerTransaction.GetStatus() == TransactionStatus.Started)
                                        innerTransaction.RollBack();

                                    Log.Warning($"Skipping {holeKind} hole - curve transaction failed with status: {innerStatus}");
                                    return false;
                                }
                            }
                            catch (Exception innerEx)
                            {
                                if (innerTransaction.GetStatus() == TransactionStatus.Started)
                                    innerTransaction.RollBack();

                                Log.Warning("Skipping " + holeKind + " hole - curve transaction error: " + innerEx.Message);
                                return false;
                            }
                        }

                        // The scope commits with a fresh handler, so warnings from the curve
                        // transaction are not counted twice.
                        var commitFailureHandler = new FailuresPreprocessor.RevitWarningSkiponHandler();
                        transaction.Commit(commitFailureHandler);

                        // Any warning raised while committing the sketch edit reports failure.
                        if (commitFailureHandler.HasWarningsOccurred)
                        {
                            Log.Warning($"Skipping " + holeKind + " hole - warnings occurred while committing sketch edit.");
                            return false;
                        }
                    }
                    finally
                    {
                        dialogHandler.DisableSuppression();

                        // Covers the early returns above, which leave the scope open.
                        if (transaction.IsActive)
                        {
                            try { transaction.Cancel(); }
                            catch (Exception cancelEx)
                            {
                                Log.Warning("Could not cancel the wall sketch edit scope: " + cancelEx.Message);
                            }
                        }
                    }
                }

                // Logged only after the sketch edit committed without warnings.
                Log.Info("Added hole profile to wall sketch for " + holeKind + " hole");

                return true;
            }
            catch (Exception ex)
            {
                // Any other exception, such as creating the profile sketch or a line, skips the
                // hole.
                Log.Warning($"Failed to add hole to wall sketch: {ex.Message}");
                return false;
            }
        }

        // Where a slanted wall stands once its lean and its level offset are applied, decided before
        // anything is created.
        private sealed record SlantPlan(ResolvedLean Lean, double OffsetFeet, XYZ Start, XYZ End, ArcRequest? Arc, double TopRadiusFeet);

        // The three points of a requested arc in Revit coordinates, its wall width, and the circle
        // through them when they describe one.
        private readonly record struct ArcRequest(XYZ Start, XYZ Mid, XYZ End, double WidthFeet, ArcCircle? Circle)
        {
            /// <summary>
            /// The circle is found from the plan positions of the three points; their Z plays no
            /// part.
            /// </summary>
            public static ArcRequest Of(XYZ start, XYZ mid, XYZ end, double widthFeet) =>
                new ArcRequest(start, mid, end, widthFeet,
                    ArcReadBack.TryDescribe(new Vector2(start.X, start.Y), new Vector2(mid.X, mid.Y), new Vector2(end.X, end.Y), out ArcCircle circle)
                        ? (ArcCircle?)circle
                        : null);

            /// <summary>
            /// Radius and sweep print as n/a when the points describe no circle.
            /// </summary>
            public string Describe() => Circle is { } circle
                ? FormattableString.Invariant($"radiusFt={circle.Radius:F3} sweepDeg={circle.SweepDegrees:F1} widthMm={WidthFeet * MillimetresPerFoot:F0} at=({Start.X:F3},{Start.Y:F3},{Start.Z:F3})")
                : FormattableString.Invariant($"radiusFt=n/a sweepDeg=n/a widthMm={WidthFeet * MillimetresPerFoot:F0} at=({Start.X:F3},{Start.Y:F3},{Start.Z:F3})");
        }
    }
}
