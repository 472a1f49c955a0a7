using Autodesk.Revit.DB;
using Wall = Autodesk.Revit.DB.Wall;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    public class CurtainWallRepository
    {
        private readonly Dictionary<string, ElementId> _curtainWallTypeCache = [];
        private readonly Dictionary<string, ElementId> _plainCurtainWallTypeCache = [];
        private readonly Dictionary<string, ElementId> _mullionTypeCache = [];
        private readonly Dictionary<string, ElementId> _panelTypeCache = [];

        private readonly Document _activeDocument;
        private readonly UIApplication _uiApplication;
        private readonly MaterialRepository _materialRepository;
        private readonly ElementId _curtainWallTypeId;
        private readonly ProjectLevels _projectLevels;

        // The panel type that draws nothing is searched for once; the result is kept for every later wall.
        private bool _emptyPanelTypeSearched;
        private ElementId _emptyPanelTypeId;

        // Keeps grid points clear of the wall's top and bottom edges.
        private const double GridPointEdgeClearanceFt = 0.05;

        // How close an outline wall's lowest point must come to the outline's lowest corner.
        private const double OutlineHeightToleranceFt = 0.01;

        // Used only to phrase log lines and type names in millimetres; every value given to Revit is in feet.
        private const double MillimetresPerFoot = 304.8;

        // 10 mm in feet: how far a slanted curtain wall's read-backs may differ from what was expected.
        private const double SlantReadBackToleranceFeet = 10.0 / MillimetresPerFoot;

        public CurtainWallRepository(
            Document activeDocument,
            UIApplication uiApplication,
            MaterialRepository materialRepository,
            ElementId curtainWallTypeId,
            ProjectLevels projectLevels)
        {
            _activeDocument = activeDocument;
            _uiApplication = uiApplication;
            _materialRepository = materialRepository;
            _curtainWallTypeId = curtainWallTypeId;
            _projectLevels = projectLevels;
        }

        /// <summary>
        /// Creates a curtain wall element with a type carrying the glass panel material and, when mullion data
        /// is present, a CurtainGrid with mullions and panel glass.
        /// </summary>
        public long? CreateCurtainWallGeometry(
            CurtainWallSegment segment,
            Material panelMaterial,
            Material mullionMaterial,
            CurtainWallPieceGrid grid,
            AffineTransform3 placement,
            EntityProductInformation entityInformation,
            string preferredTypeName,
            ref Status status)
        {
            var wallName = $"Curtain Wall - {panelMaterial.Name}";

            // A curved segment cannot lean.
            if (segment.Slant is not null && segment.IsArc)
            {
                Log.Warning($"[CURTAIN] slanted curtain wall refused: a curved segment cannot lean; '{wallName}' is not built.");
                return null;
            }

            // A leaning curtain wall built from an outline loses its border mullions.
            var outline = segment.Slant is not null ? segment.Outline : null;
            // Outlines are checked here only for leaning walls. Upright walls go on to use their
            // outline.
            if (outline is { Count: >= 3 })
            {
                Log.Warning($"[CURTAIN] slanted curtain wall refused: a curtain wall with an outline that leans loses its border mullions in Revit; '{wallName}' is not built.");
                return null;
            }

            // Revit measures the rails from the level, so a leaning wall with rails must stand on its level.
            if (segment.Slant is not null && grid.Transoms.Count > 0)
            {
                var placed = _projectLevels.ChooseFor(WallBase.LowestZ(
                    segment.Start, segment.Height, placement));
                // Walls more than 10 mm off their level are refused, because the rails would be
                // read back from a different base.
                if (Math.Abs(placed.OffsetFeet) > SlantReadBackToleranceFeet)
                {
                    Log.Warning(
                        $"[CURTAIN] slanted curtain wall refused: a leaning curtain wall with rails " +
                        $"that does not stand on its level ({placed.OffsetFeet * MillimetresPerFoot:F0} mm off it): " +
                        $"Revit measures its rails from the level; '{wallName}' is not built.");
                    return null;
                }
            }

            Wall? curtainWall = null;
            var hasMullionData = grid.Posts.Count > 0 || grid.Transoms.Count > 0 || grid.Frame is not null;
            bool created;
            try
            {
                created = RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportCreateCurtainWall(panelMaterial.Name),
                    $"Create Curtain Wall: {wallName}",
                    () =>
                    {
                        // With mullion data, a type is built for this layout. Without it, either
                        // the chosen type or a plain type named after the component is used.
                        var wallType = hasMullionData
                            ? GetOrCreateCurtainWallType(panelMaterial, mullionMaterial ?? panelMaterial, grid, segment.OwnsEndBorder, preferredTypeName)
                            : (preferredTypeName is null ? GetSelectedCurtainWallType() : GetOrCreateNamedPlainCurtainWallType(preferredTypeName));

                        if (wallType is null)
                        {
                            Log.Error($"Curtain wall type is missing or invalid (ElementId={_curtainWallTypeId}). Cannot create curtain wall for material \"{panelMaterial.Name}\".");
                            return false;
                        }

                        var transform = DomainToRevitMapper.ToTransform(placement, unitScale: 1d);
                        var start = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.Start, unitScale: 1d));
                        var end = transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.End, unitScale: 1d));

                        // An arc segment is carried through as an arc so a curved wall keeps its bowing.
                        var arcMid = segment.ArcMidPoint.HasValue
                            ? transform.OfPoint(DomainToRevitMapper.AsXYZ(segment.ArcMidPoint.Value, unitScale: 1d))
                            : null;
                        var curve = WallLocationCurve.TryBuild(_activeDocument, start, end, arcMid, "curtain wall segment", wallName, false,
                            minLength => ImportDiagnostics.Current?.RecordShortWallSegment(minLength, entityInformation?.Name));
                        if (curve is null)
                            return true; // Short piece - skipped; call it a success to continue the import.

                        // The level is chosen from the wall's lowest point. Its leftover is
                        // written as the base offset.
                        var placedLevel = _projectLevels.ChooseFor(WallBase.LowestZ(segment.Start, segment.Height, placement));
                        var level = _projectLevels.Resolve(_activeDocument, placedLevel.Level);
                        if (level is null)
                            return false;

                        var baseOffset = placedLevel.OffsetFeet;
                        var localOutline = segment.Outline is { Count: >= 3 } rawOutline ? rawOutline : null;
                        var createdWall = localOutline is not null
                            ? new CreatedWall(CreateWallFromOutline(localOutline, transform, start, end, wallType.Id, level.Id), curve)
                            : WallLocationCurve.CreateWall(_activeDocument, curve, start, end, wallType.Id, level.Id, segment.Height, baseOffset, wallName);
                        curtainWall = createdWall.Wall;
                        if (curtainWall is null)
                            return false;
                        // The level choice is recorded only once a wall exists.
                        _projectLevels.Record(placedLevel);

                        // Applied before the mullions are added.
                        EntityProductInformationParameterWriter.Apply(curtainWall, entityInformation);

                        var gridStatus = "no mullion/transom data for this piece";
                        if (hasMullionData)
                        {
                            // The outline flag changes how grid lines are picked on the wall.
                            var (gridStatus2, fullyPopulated) = PopulateCurtainGrid(curtainWall, createdWall.Curve, transform, grid, panelMaterial, segment.Height, localOutline is not null);
                            gridStatus = gridStatus2;

                            // A framed wall whose grid could not be placed whole is taken out again.
                            if (grid.Frame is not null && !fullyPopulated)
                            {
                                Log.Warning(
                                    $"[CURTAIN] wall id={curtainWall.Id}: {gridStatus}; " +
                                    $"not every bar and rail could be placed, so the wall is removed.");
                                // The wall is deleted inside the same transaction, so no partial
                                // framed wall remains.
                                _activeDocument.Delete(curtainWall.Id);
                                return false;
                            }
                        }
                        else
                        {
                            // A wall without mullion data only has its panels' glass changed.
                            gridStatus += ApplyGlassToPanels(curtainWall, panelMaterial);
                        }

                        // A leaning wall is slanted once its grid is in place; a wall that cannot be proven
                        // to lean as the source does is removed.
                        if (segment.Slant is not null)
                        {
                            var slanted = SlantCurtainWall(curtainWall, segment, transform, start, end);
                            if (slanted is not null)
                            {
                                Log.Warning($"[CURTAIN] slanted curtain wall refused: {slanted}; the wall (id={curtainWall.Id}) is removed.");
                                _activeDocument.Delete(curtainWall.Id);
                                curtainWall = null;
                                // Returning true here keeps the transaction committed. The deleted
                                // wall yields a null id without an error status.
                                return true;
                            }
                        }

                        Log.Info(
                            $"[CURTAIN] created id={curtainWall.Id} {WallLocationCurve.Describe(createdWall.Curve)} " +
                            $"height={segment.Height:F3}ft baseOffset={baseOffset:F3}ft level='{level.Name}' type='{wallType.Name}' ownsEndBorder={segment.OwnsEndBorder}" +
                            $"{(localOutline is not null ? $" outline={localOutline.Count} corners" : string.Empty)} {gridStatus}");

                        return true;
                    });
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to create curtain wall geometry '{wallName}'", ex);
                created = false;
            }

            // A wall that did not survive its own transaction is reported only as a failure.
            if (created && curtainWall is not null && !curtainWall.IsValidObject)
                created = false;
            // The depth note is logged only for walls that were actually created and still exist.
            if (created && curtainWall is not null && segment.HasDepthToReport)
            {
                ImportDiagnostics.Current?.RecordCurtainWallWithoutDepth();
                Log.Info(
                    $"[CURTAIN] wall id={curtainWall.Id}: the source is {segment.SourceDepth * MillimetresPerFoot:F0} mm deep; a curtain wall has no thickness, " +
                    "so it stands on the center plane of the source without that depth.");
            }

            if (!created)
            {
                status = Status.ErrorOccurred;
                return null;
            }

            // A null id with an unchanged status means the piece was skipped or refused, not
            // failed.
            return curtainWall?.Id.Value;
        }

        /// <summary>
        /// Removes the curtain wall pieces a shared grid could not be built for.
        /// </summary>
        public void RemoveCurtainWalls(IReadOnlyCollection<long> wallIds)
        {
            if (wallIds.Count == 0)
                return;

            try
            {
                RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionEraseElements,
                    "Remove the pieces of a curtain wall that was not built whole",
                    () =>
                    {
                        // Ids that no longer point to a wall are skipped, so walls removed earlier
                        // are not deleted twice.
                        var ids = wallIds.Select(id => new ElementId(id)).Where(id => _activeDocument.GetElement(id) is Wall).ToList();
                        // Delete is not called with an empty list.
                        var deleted = ids.Count > 0 ? _activeDocument.Delete(ids) : [];
                        Log.Info($"[CURTAIN] removed {ids.Count} of {wallIds.Count} wall piece(s) ({deleted.Count} elements with their panels and mullions): the wall is not built whole.");
                        return true;
                    });
            }
            catch (Exception ex)
            {
                Log.Error("Failed to remove the pieces of a curtain wall that was not built whole", ex);
            }
        }

        /// <summary>
        /// Leans a curtain wall by the source's slant, restores its vertical height, moves it so its pivot
        /// stays where the wall was drawn, and reads back its grid, rails and location line.
        /// </summary>
        /// <returns>
        /// Why the wall is unfit, or null when it leans and measures back. Lowercase: the caller writes
        /// it inside a sentence.
        /// </returns>
        private string? SlantCurtainWall(
            Wall wall,
            CurtainWallSegment segment,
            Transform transform,
            XYZ start,
            XYZ end)
        {
            try
            {
                var resolved = WallRepository.ResolveStraightLean(segment.Slant!, transform, start, end);
                if (resolved is not { } lean)
                    return "the lean direction has no horizontal part";

                // The wall is regenerated so its grid holds its final lines before the counts and
                // rail heights are taken as the reference.
                _activeDocument.Regenerate();

                var gridBefore = GridCounts(wall);
                var linesBefore = HorizontalLineHeights(wall);

                if (!WallLocationCurve.TrySlant(wall, lean.SignedAngleDegrees, out var slantError))
                    return slantError;

                // The wall keeps the vertical height it had before it leaned.
                var heightParameter = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                // The leaning wall keeps the source's vertical rise by setting its height to the
                // drawn height times the cosine of the lean. For example, a 10 ft wall leaning 10°
                // is set to 10 × cos 10° ≈ 9.848 ft. Skipping this would make the slanted wall
                // rise taller than the source.
                var leaningHeight = segment.Height * Math.Cos(Math.Abs(lean.SignedAngleDegrees) * Math.PI / 180.0);
                if (heightParameter is null || heightParameter.IsReadOnly || !heightParameter.Set(leaningHeight))
                    return "the vertical height could not be set";

                // The wall is moved so the pivot of the lean stays where the wall was drawn.
                var baseOffsetParameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                // The pivot shift depends on the wall's base offset. An absent or empty offset
                // parameter counts as 0 ft.
                var xyShift = WallRepository.PivotShift(lean, baseOffsetParameter is not null && baseOffsetParameter.HasValue ? baseOffsetParameter.AsDouble() : 0.0);
                // Shifts shorter than 1e-9 ft are treated as no move, so a zero-length move is
                // never sent to Revit.
                if (xyShift.GetLength() > 1e-9)
                    ElementTransformUtils.MoveElement(_activeDocument, wall.Id, xyShift);
                _activeDocument.Regenerate();

                if (!wall.IsValidObject)
                    return "the wall did not survive the change";
                if (!WallLocationCurve.HasSlant(wall, lean.SignedAngleDegrees, out var prooferError))
                    return prooferError;

                var gridAfter = GridCounts(wall);
                // The lean must leave the number of grid lines, panels and mullions unchanged. Any
                // difference means Revit rebuilt the grid, and the wall is refused.
                for (var index = 0; index < gridBefore.Length; index++)
                {
                    if (gridBefore[index].Count != gridAfter[index].Count)
                        return $"the slant changed its grid: {gridBefore[index].Count} -> {gridAfter[index].Count} {gridBefore[index].Name}";
                }

                // Every rail's height above the base is scaled by the cosine of the lean.
                var heightScale = Math.Cos(Math.Abs(lean.SignedAngleDegrees) * Math.PI / 180.0);
                var linesAfter = HorizontalLineHeights(wall);
                // Both lists are sorted rising, so rails are paired by rank. Only the shorter
                // list's length is compared, because a change in the number of lines has already
                // been caught by the grid counts above.
                for (var index = 0; index < linesBefore.Count && index < linesAfter.Count; index++)
                {
                    var expected = linesBefore[index] * heightScale;
                    if (Math.Abs(linesAfter[index] - expected) > SlantReadBackToleranceFeet)
                        return $"a rail stands {linesAfter[index] * MillimetresPerFoot:F0} mm above the base of the wall, expected {expected * MillimetresPerFoot:F0} mm";
                }

                // The location line must still lie on the drawn line, moved by the pivot shift.
                if (wall.Location is LocationCurve { Curve: { IsBound: true } standingCurve })
                {
                    // The reference line runs from the drawn start to the drawn end, both moved by
                    // the same horizontal shift. Drift is measured in plan only, so the Z of these
                    // points does not matter.
                    var pivot = new XYZ(start.X + xyShift.X, start.Y + xyShift.Y, start.Z);
                    var trimmedTop = new XYZ(end.X + xyShift.X, end.Y + xyShift.Y, end.Z);
                    // The larger plan distance of the two location-curve ends from the reference
                    // line decides the fit. Both ends must lie within 10 mm.
                    var drift = Math.Max(
                        DistanceToLine(standingCurve.GetEndPoint(0), pivot, trimmedTop),
                        DistanceToLine(standingCurve.GetEndPoint(1), pivot, trimmedTop));
                    if (drift > SlantReadBackToleranceFeet)
                        return $"the wall stands {drift * MillimetresPerFoot:F0} mm from where it was placed";
                }
                else
                {
                    return "the wall has no location line";
                }

                Log.Info($"[CURTAIN] slanted curtain wall id={wall.Id} angle={lean.SignedAngleDegrees.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
                return null;
            }
            catch (Exception ex)
            {
                // Any exception during the slant is turned into the refusal reason, so the caller
                // deletes the wall instead of failing the whole transaction.
                return $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        /// <summary>How many grid lines, panels and mullions the wall's own CurtainGrid holds.</summary>
        private static (string Name, int Count)[] GridCounts(Wall wall)
        {
            var grid = wall.CurtainGrid;
            return
            [
                ("vertical lines", grid?.GetVGridLineIds().Count ?? 0),
                ("horizontal lines", grid?.GetUGridLineIds().Count ?? 0),
                ("panels", grid?.GetPanelIds().Count ?? 0),
                ("mullions", grid?.GetMullionIds().Count ?? 0)
            ];
        }

        /// <summary>
        /// Heights of the wall's horizontal grid lines above its level plus base offset, rising.
        /// </summary>
        private List<double> HorizontalLineHeights(Wall wall)
        {
            var heights = new List<double>();
            if (wall.CurtainGrid is not { } grid || _activeDocument.GetElement(wall.LevelId) is not Level level)
                return heights;

            var baseOffsetParameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            var baseOffset = baseOffsetParameter is not null && baseOffsetParameter.HasValue ? baseOffsetParameter.AsDouble() : 0.0;
            // Heights are measured from the level plus the base offset, which is the base the
            // rails are compared against.
            var levelElevation = level.Elevation + baseOffset;
            foreach (var lineId in grid.GetUGridLineIds())
            {
                // The Z of a line's first end is taken as its height. Lines without a full curve
                // are skipped.
                if (_activeDocument.GetElement(lineId) is CurtainGridLine line && line.FullCurve is { } curve)
                    heights.Add(curve.GetEndPoint(0).Z - levelElevation);
            }
            // Sorting lets the rails before and after the lean be paired by rank.
            heights.Sort();
            return heights;
        }

        private static double FlatDistance(XYZ a, XYZ b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        private static double DistanceToLine(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            var deltaX = lineEnd.X - lineStart.X;
            var deltaY = lineEnd.Y - lineStart.Y;
            var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // When both ends of the reference line coincide in plan, the distance to that point is
            // used.
            if (length < 1e-9)
                return FlatDistance(point, lineStart);
            // The plan distance to the line is the cross product divided by the line's length. For
            // example, the point (0, 1) from the line (0, 0)–(2, 0) gives |0·0 − 1·2| / 2 = 1.
            return Math.Abs((point.X - lineStart.X) * deltaY - (point.Y - lineStart.Y) * deltaX) / length;
        }

        /// <summary>
        /// Places the curtain grid's interior mullions (as vertical grid lines) at the exact positions
        /// computed on the ValnoTec side, and a horizontal grid line for each transom.
        /// </summary>
        /// <returns>
        /// Human-readable counts for the import log. The bool is whether every mullion and transom of the
        /// piece's grid was placed on the wall.
        /// </returns>
        private (string Message, bool FullyPopulated) PopulateCurtainGrid(
            Wall curtainWall, Curve locationCurve, Transform transform, CurtainWallPieceGrid pieceGrid, Material panelMaterial, double wallHeight, bool hasOutline)
        {
            _activeDocument.Regenerate();
            var grid = curtainWall.CurtainGrid;
            if (grid is null)
            {
                Log.Warning($"[CURTAIN] wall id={curtainWall.Id}: type carries mullion data but the wall has no CurtainGrid after regeneration; nothing placed.");
                // Without a CurtainGrid, the piece counts as whole only when it had no posts or
                // transoms to place. A frame alone does not make it incomplete.
                return ("gridLines=n/a (no CurtainGrid)", pieceGrid.Posts.Count == 0 && pieceGrid.Transoms.Count == 0);
            }

            var mullionsPlaced = PlaceInteriorMullions(grid, locationCurve, transform, pieceGrid.Posts, wallHeight, curtainWall.Id, hasOutline);

            var transomsPlaced = 0;
            foreach (var transom in pieceGrid.Transoms)
            {
                if (PlaceTransom(grid, locationCurve, transform, transom, wallHeight, curtainWall.Id, hasOutline))
                    transomsPlaced++;
            }

            var panelTypeAssigned = 0;
            if (GetOrCreatePanelType(panelMaterial) is {} panelType)
            {
                panelTypeAssigned = ApplyPanelMaterial(grid, panelType, curtainWall.Id);
            }

            // Bays of another material are typed first, then the bays without glass are emptied.
            var glassCellsAssigned = pieceGrid.GlassCells is { Count: > 0 } glassCells
                ? ApplyGlassCells(grid, transform, glassCells, curtainWall.Id)
                : 0;
            var emptyCellsEmptied = pieceGrid.EmptyCells is { Count: > 0 } emptyCells
                ? EmptyPanels(grid, transform, emptyCells, curtainWall.Id)
                : 0;
            var mullionElementCount = grid.GetMullionIds().Count;
            var panelCount = grid.GetPanelIds().Count;
            // Every placed bar and rail splits the grid once more. For example, 3 bars and 2 rails
            // give (3 + 1) × (2 + 1) = 12 panels. A mismatch is only logged; it does not change
            // the result.
            var expectedPanels = (mullionsPlaced + 1) * (transomsPlaced + 1);
            if (panelCount != expectedPanels)
            {
                Log.Warning($"[CURTAIN] wall id={curtainWall.Id}: expected {expectedPanels} panels ({mullionsPlaced} bars + 1) x ({transomsPlaced} rails + 1), found {panelCount}.");
            }

            var message =
                $"bars={mullionsPlaced}/{pieceGrid.Posts.Count} rails={transomsPlaced}/{pieceGrid.Transoms.Count} " +
                $"mullionElements={mullionElementCount} panels={panelCount} panelsMaterialApplied={panelTypeAssigned}" +
                $"{(pieceGrid.GlassCells is { Count: > 0 } ? $" panelsOfOtherMaterial={glassCellsAssigned}/{pieceGrid.GlassCells.Count}" : string.Empty)}" +
                $"{(pieceGrid.EmptyCells is { Count: > 0 } ? $" panelsEmptied={emptyCellsEmptied}/{pieceGrid.EmptyCells.Count}" : string.Empty)}";
            // The grid counts as whole only when every post and every transom of the piece became
            // a grid line. Posts skipped at the wall's ends count as missing.
            return (message, mullionsPlaced == pieceGrid.Posts.Count && transomsPlaced == pieceGrid.Transoms.Count);
        }

        /// <summary>
        /// Empties the panels of the bays the source wall has no pane over.
        /// </summary>
        /// <remarks>
        /// The panel is chosen by where its bay stands - the one whose centre is nearest the bay's centre, and
        /// no farther than half of the bay's smaller side.
        /// </remarks>
        private int EmptyPanels(CurtainGrid grid, Transform transform, IReadOnlyList<CurtainWallEmptyCell> emptyCells, ElementId wallId)
        {
            if (FindEmptyPanelType(grid, wallId) is not { } emptyType)
                return 0;

            var panels = PanelCentres(grid);
            var emptied = 0;
            foreach (var cell in emptyCells)
            {
                var panel = NearestPanel(panels, transform.OfPoint(DomainToRevitMapper.AsXYZ(cell.Centre, unitScale: 1d)),
                    cell.WidthFt, cell.HeightFt, wallId, "nothing emptied there");
                if (panel is not null && TryLogged(wallId, $"empty the panel id={panel.Id} of a bay without glass", () => grid.ChangePanelType(panel, emptyType)))
                {
                    emptied++;
                    // One panel per bay: a claimed panel cannot be picked for another bay's cell.
                    panels.RemoveAll(candidate => candidate.Element.Id == panel.Id);
                }
            }

            return emptied;
        }

        /// <summary>
        /// Assigns a panel type of the pane's own material to the panels
        /// of the bays the source wall carries another glass through.
        /// </summary>
        /// <remarks>
        /// Each bay is matched to the panel whose centre is nearest the bay's, and no farther than half of
        /// the bay's smaller side.
        /// </remarks>
        private int ApplyGlassCells(CurtainGrid grid, Transform transform, IReadOnlyList<CurtainWallGlassCell> glassCells, ElementId wallId)
        {
            var panels = PanelCentres(grid);
            var applied = 0;
            foreach (var cell in glassCells)
            {
                var panel = NearestPanel(panels, transform.OfPoint(DomainToRevitMapper.AsXYZ(cell.Centre, unitScale: 1d)), cell.WidthFt, cell.HeightFt, wallId,
                    $"the bay keeps the wall's glass instead of '{cell.Material.Name}'");
                if (panel is not null && GetOrCreatePanelType(cell.Material) is { } panelType
                    && TryLogged(wallId, $"give the panel id={panel.Id} the glass '{cell.Material.Name}'", () => grid.ChangePanelType(panel, panelType)))
                {
                    applied++;
                    // One panel per bay: a claimed panel cannot be picked for another bay's cell.
                    panels.RemoveAll(candidate => candidate.Element.Id == panel.Id);
                }
            }

            return applied;
        }

        private List<(Element Element, XYZ Centre)> PanelCentres(CurtainGrid grid)
        {
            var panels = new List<(Element, XYZ)>();
            foreach (var panelId in grid.GetPanelIds())
            {
                if (_activeDocument.GetElement(panelId) is { } panel && panel.get_BoundingBox(null) is { } box)
                    panels.Add((panel, (box.Min + box.Max) / 2d));
            }

            return panels;
        }

        private static Element? NearestPanel(List<(Element Element, XYZ Centre)> panels, XYZ bayCentre, double widthFt, double heightFt, ElementId wallId,
            string leftAsItWas)
        {
            var nearest = panels
                .Select(candidate => (candidate.Element, Distance: candidate.Centre.DistanceTo(bayCentre)))
                .OrderBy(candidate => candidate.Distance).FirstOrDefault();
            // A bay only matches a panel whose centre lies within half its smaller side. For
            // example, a 4 × 6 ft bay accepts a panel centre up to 2 ft away. An empty panel list
            // also yields no match.
            if (nearest.Element is null || nearest.Distance > 0.5 * Math.Min(widthFt, heightFt))
            {
                Log.Warning(
                    $"[CURTAIN] wall id={wallId}: no panel found in the bay at ({bayCentre.X:F3},{bayCentre.Y:F3},{bayCentre.Z:F3}); {leftAsItWas}.");
                return null;
            }

            return nearest.Element;
        }

        /// <summary>
        /// The panel type a bay without glass is emptied with, or null when the document has none that
        /// could be proven to draw nothing.
        /// </summary>
        /// <remarks>
        /// Every panel type of the document is tried on one panel of the wall inside a rolled-back
        /// sub-transaction; the first one that lowers the number of panels with solid geometry is the
        /// answer. The search runs once.
        /// </remarks>
        private ElementType? FindEmptyPanelType(CurtainGrid grid, ElementId wallId)
        {
            // After the first search, the result is reused for every later wall, including the
            // finding that no panel type draws nothing.
            if (_emptyPanelTypeSearched)
                return _emptyPanelTypeId is null ? null : _activeDocument.GetElement(_emptyPanelTypeId) as ElementType;

            var panelIds = grid.GetPanelIds().ToList();
            // A wall without panels does not use up the search. A later wall with panels still
            // runs it.
            if (panelIds.Count == 0)
                return null;

            // The flag is set before the probes, so a failed search is not repeated for later
            // walls.
            _emptyPanelTypeSearched = true;
            var panelTypes = new FilteredElementCollector(_activeDocument).OfClass(typeof(PanelType)).Cast<PanelType>().ToList();
            _activeDocument.Regenerate();
            // The count before any probe is the baseline. A type that lowers it by at least one is
            // taken as the empty one.
            var panelsBefore = CountPanelsWithGeometry(grid);
            foreach (var panelType in panelTypes)
            {
                // One panel, one probe: the rollback keeps the document as it was for the others.
                var isEmpty = false;
                using (var probe = new SubTransaction(_activeDocument))
                {
                    probe.Start();
                    try
                    {
                        // Only the first panel of the grid is probed. Each probe is rolled back,
                        // so the same panel starts from its original type every time.
                        var panel = _activeDocument.GetElement(panelIds[0]);
                        grid.ChangePanelType(panel, panelType);
                        _activeDocument.Regenerate();
                        isEmpty = CountPanelsWithGeometry(grid) < panelsBefore;
                    }
                    catch (Exception)
                    {
                        // A panel type that cannot be put on the panel is simply not the empty one.
                    }
                    finally
                    {
                        // The sub-transaction is rolled back only while it is still open, so an
                        // exception inside the probe cannot leave the type change behind.
                        if (probe.GetStatus() == TransactionStatus.Started)
                            probe.RollBack();
                    }
                }

                if (isEmpty)
                {
                    _emptyPanelTypeId = panelType.Id;
                    return panelType;
                }
            }

            Log.Warning(
                $"[CURTAIN] wall id={wallId}: none of the {panelTypes.Count} panel type(s) of the document draws nothing, " +
                "so the bays without glass keep their glass.");
            return null;
        }

        private int CountPanelsWithGeometry(CurtainGrid grid)
        {
            var withGeometry = 0;
            foreach (var panelId in grid.GetPanelIds())
            {
                // Fine detail is read so that thin panel geometry is not dropped by a coarser
                // level.
                var geometry = _activeDocument.GetElement(panelId)?.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    ComputeReferences = false
                });
                if (geometry is not null && HasSolid(geometry))
                    withGeometry++;
            }

            return withGeometry;
        }

        private static bool HasSolid(GeometryElement geometry)
        {
            foreach (var item in geometry)
            {
                // Only solids with faces and a volume above 1e-9 cubic feet count as drawn
                // geometry. Nested instances are searched recursively.
                if (item is Solid { Faces.Size: > 0 } solid && solid.Volume > 1e-9)
                    return true;
                if (item is GeometryInstance instance && HasSolid(instance.GetInstanceGeometry()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Places a vertical grid line at each interior mullion post projected onto the wall's location curve,
        /// skipping posts that fall on the wall's ends.
        /// </summary>
        /// <returns>
        /// The number of grid lines actually placed.
        /// </returns>
        private int PlaceInteriorMullions(
            CurtainGrid grid,
            Curve locationCurve,
            Transform transform,
            IReadOnlyList<CurtainWallMullionPost> posts,
            double wallHeight,
            ElementId wallId,
            bool hasOutline)
        {
            if (posts.Count == 0)
                return 0;

            // Without an outline each grid line is picked at mid-height of the wall, clear of its edges.
            var wallStart = locationCurve.GetEndPoint(0);
            var endpointZ = wallStart.Z;
            // The pick height is half the wall, capped so it stays at least 0.05 ft below the top.
            // For example, h = 10 ft gives min(5, 9.95) = 5 ft, and h = 0.06 ft gives min(0.03,
            // 0.05) = 0.03 ft.
            var mullionTopZ = endpointZ + Math.Min(wallHeight / 2, Math.Max(GridPointEdgeClearanceFt, wallHeight - GridPointEdgeClearanceFt));

            var shortCurveTolerance = _activeDocument.Application.ShortCurveTolerance;

            var placed = 0;
            foreach (var post in posts)
            {
                var gridPoint = transform.OfPoint(DomainToRevitMapper.AsXYZ(post.Position, unitScale: 1d));
                // The post is projected at the height of the location curve, so only its plan
                // position decides where on the wall it lands.
                var projected = locationCurve.Project(new XYZ(gridPoint.X, gridPoint.Y, endpointZ));
                if (projected is null)
                {
                    Log.Warning($"[CURTAIN] wall id={wallId}: a mullion post at ({gridPoint.X:F3},{gridPoint.Y:F3}) does not project onto the wall's own location curve; skipped.");
                    continue;
                }
                var onCurve = projected.XYZPoint;

                // A post within the short curve tolerance of either wall end is left to the type's
                // border mullions. It is not placed as an interior line, and it is not counted as
                // placed.
                if (onCurve.DistanceTo(wallStart) < shortCurveTolerance || onCurve.DistanceTo(locationCurve.GetEndPoint(1)) < shortCurveTolerance)
                    continue;
                // An outline wall's grid line is picked at the post's own height rather than at
                // the wall's mid-height.
                var gridLinePointZ = hasOutline ? gridPoint.Z : mullionTopZ;
                if (TryLogged(wallId, $"add a vertical grid line at ({onCurve.X:F3},{onCurve.Y:F3})",
                    () => grid.AddGridLine(false, new XYZ(onCurve.X, onCurve.Y, gridLinePointZ), false)))
                    placed++;
            }

            return placed;
        }

        /// <summary>
        /// Places a transom band (horizontal grid line) clear of the wall's top and bottom edges.
        /// </summary>
        private bool PlaceTransom(CurtainGrid grid, Curve locationCurve, Transform transform, CurtainWallTransom transom, double wallHeight, ElementId wallId, bool hasOutline)
        {
            var wallStart = locationCurve.GetEndPoint(0);
            var endpointZ = wallStart.Z;
            var transomPoint = transform.OfPoint(DomainToRevitMapper.AsXYZ(transom.Position, unitScale: 1d));
            // The elevation is measured from the start of the location curve. For example, a
            // transom at Z 13.0 ft on a wall starting at Z 10.0 ft sits 3.0 ft up.
            var gridElevation = transomPoint.Z - endpointZ;

            // A transom within 0.05 ft of the bottom or top, or outside the piece's height, is not
            // placed. It then counts against the piece being whole.
            if (gridElevation <= GridPointEdgeClearanceFt || gridElevation >= wallHeight - GridPointEdgeClearanceFt)
            {
                Log.Info($"[CURTAIN] wall id={wallId}: transom elevation {gridElevation:F3}ft falls outside this piece's height (0-{wallHeight:F3}ft); not placed here.");
                return false;
            }

            var curveMidpoint = locationCurve.Evaluate(0.5, true);
            if (hasOutline)
            {
                // An outline wall's rail is picked where the transom projects onto the location curve.
                var onPlane = locationCurve.Project(new XYZ(transomPoint.X, transomPoint.Y, endpointZ));
                // If the projection fails, the rail is still picked at the curve's midpoint.
                curveMidpoint = onPlane?.XYZPoint ?? curveMidpoint;
            }
            var transomPointOnPlane = new XYZ(curveMidpoint.X, curveMidpoint.Y, endpointZ + gridElevation);
            return TryLogged(wallId, $"add the horizontal grid line at elevation {gridElevation:F3}ft",
                () => grid.AddGridLine(true, transomPointOnPlane, false));
        }

        /// <summary>
        /// Assigns a panel type using the wall's panel material to every panel in the curtain grid.
        /// </summary>
        private int ApplyPanelMaterial(CurtainGrid grid, PanelType panelType, ElementId wallId)
        {
            var applied = 0;
            foreach (var panelId in grid.GetPanelIds())
            {
                var panel = _activeDocument.GetElement(panelId);
                if (panel is null)
                    continue;

                if (TryLogged(wallId, $"apply panel type '{panelType.Name}' to panel id={panelId}",
                    () => grid.ChangePanelType(panel, panelType)))
                    applied++;
            }

            return applied;
        }

        /// <summary>
        /// Gives the wall's own panels a panel type of the source material when that material is
        /// translucent. Returns what happened, for the per-wall import log.
        /// </summary>
        private string ApplyGlassToPanels(Wall curtainWall, Material panelMaterial)
        {
            // Opaque materials leave the template's panel in place.
            if (!panelMaterial.IsTranslucent)
                return $"; panels keep the type's panel (the source material '{panelMaterial.Name}' is opaque)";

            try
            {
                // The grid exists once the wall has been regenerated.
                var grid = curtainWall.CurtainGrid;
                // The grid may be empty until the wall regenerates, so it is read again after
                // regenerating.
                if (grid is null || !grid.GetPanelIds().Any())
                {
                    _activeDocument.Regenerate();
                    grid = curtainWall.CurtainGrid;
                }

                if (grid is null)
                {
                    Log.Warning($"[CURTAIN] wall id={curtainWall.Id}: no CurtainGrid, so the panel keeps the material of the wall type.");
                    return "; panels=n/a";
                }

                var panelType = GetOrCreatePanelType(panelMaterial);
                var assigned = panelType is null ? 0 : ApplyPanelMaterial(grid, panelType, curtainWall.Id);
                return $"; panels={grid.GetPanelIds().Count} panelsMaterialApplied={assigned}";
            }
            catch (Exception ex)
            {
                Log.Warning($"[CURTAIN] wall id={curtainWall.Id}: the panel keeps the material of the wall type - {ex.GetType().Name}: {ex.Message}");
                return "; panelsMaterialApplied=0";
            }
        }

        private static bool TryLogged(ElementId wallId, string description, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[CURTAIN] wall id={wallId}: could not {description} - {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        private WallType? GetSelectedCurtainWallType()
        {
            // An invalid id means no type was chosen, so no curtain wall can be built from it.
            if (_curtainWallTypeId == ElementId.InvalidElementId)
            {
                return null;
            }

            // A chosen type that is not a curtain wall is treated as missing.
            return _activeDocument.GetElement(_curtainWallTypeId) is WallType { Kind: WallKind.Curtain } wallType
                ? wallType
                : null;
        }

        /// <summary>
        /// Builds a curtain wall from a closed outline and stands it on the outline's lowest corner.
        /// </summary>
        private Wall? CreateWallFromOutline(
            IReadOnlyList<Vector3> outline,
            Transform transform,
            XYZ start,
            XYZ end,
            ElementId wallTypeId,
            ElementId levelId)
        {
            // Repeated corners closer than twice the short curve tolerance are dropped.
            var shortCurveTolerance = _activeDocument.Application.ShortCurveTolerance;
            var corners = new List<XYZ>();
            foreach (var vertex in outline)
            {
                var corner = transform.OfPoint(DomainToRevitMapper.AsXYZ(vertex, unitScale: 1d));
                // A corner is dropped when it lies within twice the short curve tolerance of the
                // previous kept corner. This keeps every edge longer than Revit's minimum curve
                // length.
                if (corners.Count == 0 || corners[^1].DistanceTo(corner) > 2 * shortCurveTolerance)
                    corners.Add(corner);
            }

            // When the last corner nearly repeats the first, it is removed so the loop closes on
            // the first corner without a zero-length edge.
            if (corners.Count > 1 && corners[0].DistanceTo(corners[^1]) <= 2 * shortCurveTolerance)
                corners.RemoveAt(corners.Count - 1);
            // Fewer than three distinct corners cannot form a profile, so no wall is created.
            if (corners.Count < 3)
                return null;

            var curves = new List<Curve>();
            for (var i = 0; i < corners.Count; i++)
                curves.Add(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));

            // The wall's facing is set horizontally, perpendicular to the drawn start-to-end
            // direction. This makes an outline wall face the same way as a wall built from its
            // line.
            var along = (end - start).Normalize();
            var flip = new XYZ(-along.Y, along.X, 0);
            var wall = Wall.Create(_activeDocument, curves, wallTypeId, levelId, false, flip);
            return wall is not null && StandAtOutlineHeight(wall, corners.Min(corner => corner.Z))
                ? wall
                : null;
        }

        /// <summary>
        /// Lifts an outline wall through its base offset until its lowest point is at the outline's lowest
        /// corner, and removes it where that cannot be read back.
        /// </summary>
        private bool StandAtOutlineHeight(Wall wall, double lowestZ)
        {
            _activeDocument.Regenerate();
            var standing = wall.get_BoundingBox(null)?.Min.Z;
            var baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            var standingNote = baseOffset is null ? "no base offset parameter" : baseOffset.IsReadOnly ? "base offset is read-only" : "nothing to change";
            if (baseOffset is not null && !baseOffset.IsReadOnly && standing is { } standingZ && Math.Abs(lowestZ - standingZ) > OutlineHeightToleranceFt)
            {
                // The base offset is shifted by the gap between the wanted and the actual lowest
                // point. For example, offset 0 ft, lowest corner 3.0 ft and standing at 2.5 ft
                // give an offset of 0.5 ft.
                var target = baseOffset.AsDouble() + lowestZ - standingZ;
                standingNote = $"base offset {target:F3}ft {(baseOffset.Set(target) ? "accepted" : "rejected")}";
                _activeDocument.Regenerate();
            }

            var resolved = wall.get_BoundingBox(null)?.Min.Z;
            // The height is read back after the change. Anything more than 0.01 ft off deletes the
            // wall and returns false.
            if (resolved is { } resolvedZ && Math.Abs(lowestZ - resolvedZ) <= OutlineHeightToleranceFt)
                return true;

            Log.Warning($"[CURTAIN] wall id={wall.Id}: could not stand the outline wall at its height ({lowestZ:F3}ft): it stood at {standing:F3}ft, then at {resolved:F3}ft ({standingNote}); removed.");
            _activeDocument.Delete(wall.Id);
            return false;
        }

        /// <summary>
        /// Duplicates the document's own curtain wall type under a fully spelled-out name carrying
        /// the mullion material and the bar sizes the piece was built with, and gives a new type its
        /// mullion types. Reused when one already exists in the document.
        /// </summary>
        private WallType? GetOrCreateCurtainWallType(Material panelMaterial, Material mullionMaterial, CurtainWallPieceGrid pieceGrid, bool ownsEndBorder, string? baseName)
        {
            var templateType = GetSelectedCurtainWallType();
            if (templateType is null)
                return null;

            var frame = pieceGrid.Frame;
            double? verticalWidth = frame is not null
                ? (frame.VerticalWidthFt > 0 ? frame.VerticalWidthFt : null)
                : (pieceGrid.Posts.Count > 0 ? pieceGrid.Posts[0].WidthFt : null);
            double? horizontalHeight = frame is not null
                ? (frame.HorizontalHeightFt > 0 ? frame.HorizontalHeightFt : null)
                : pieceGrid.Transoms.FirstOrDefault()?.HeightFt;
            double? depth = frame?.DepthFt is double depthValue && depthValue > 0 ? depthValue : null;
            var hasFrameMullions = frame is not null && (frame.VerticalWidthFt > 0 || frame.HorizontalHeightFt > 0);
            double? borderVerticalWidth = frame?.BorderVerticalWidthFt is double borderVerticalValue && borderVerticalValue > 0 ? borderVerticalValue : null;
            double? borderHorizontalHeight = frame?.BorderHorizontalHeightFt is double borderHorizontalValue && borderHorizontalValue > 0 ? borderHorizontalValue : null;

            // Nullable sizes format to an empty text when absent, so a missing size and a present
            // one never share a key. The key covers every value that changes the type's name or
            // mullions.
            var cacheKey = $"{panelMaterial.Name}|{mullionMaterial.Name}|{verticalWidth:F4}|{horizontalHeight:F4}|{depth:F4}|{borderVerticalWidth:F4}|{borderHorizontalHeight:F4}|{hasFrameMullions}|{ownsEndBorder}|{baseName}";
            if (_curtainWallTypeCache.TryGetValue(cacheKey, out var cachedTypeId) && _activeDocument.GetElement(cachedTypeId) is WallType cachedWallType)
            {
                return cachedWallType;
            }

            var autoName = Utils.SanitizeName(string.Concat(
                templateType.Name,
                " - ValnoTec - ",
                mullionMaterial.Name,
                verticalWidth.HasValue ? $" {verticalWidth.Value * MillimetresPerFoot:F0}mm" : string.Empty,
                depth.HasValue ? $" x {depth.Value * MillimetresPerFoot:F0}mm" : string.Empty,
                hasFrameMullions && horizontalHeight.HasValue && horizontalHeight != verticalWidth ? $" H{horizontalHeight.Value * MillimetresPerFoot:F0}mm" : string.Empty,
                borderVerticalWidth.HasValue ? $" EdgeV{borderVerticalWidth.Value * MillimetresPerFoot:F0}mm" : string.Empty,
                borderHorizontalHeight.HasValue ? $" EdgeH{borderHorizontalHeight.Value * MillimetresPerFoot:F0}mm" : string.Empty,
                hasFrameMullions ? " - Frame" : string.Empty,
                frame is not null && !hasFrameMullions ? " - No Mullions" : string.Empty,
                ownsEndBorder ? " - End" : string.Empty));
            // The signature also carries the rail height when there are no frame mullions. Without
            // it, two layouts that differ only in rail size would look alike under either kind of
            // name.
            var signature = !hasFrameMullions && horizontalHeight.HasValue
                ? $"{autoName} - Rail {horizontalHeight.Value * MillimetresPerFoot:F0}mm"
                : autoName;

            var (wallType, isNew) = baseName is not null
                ? FindOrDuplicateByComponentName(templateType, baseName, signature)
                : FindOrDuplicateByAutoName(templateType, signature);
            if (wallType is null)
                return null;

            if (isNew)
            {
                StampNewType(wallType, signature, baseName);

                // The grid lines are placed one by one, so the type lays out none of its own.
                SetIfWritable(wallType, BuiltInParameter.SPACING_LAYOUT_VERT, 0);
                SetIfWritable(wallType, BuiltInParameter.SPACING_LAYOUT_HORIZ, 0);

                // Every mullion slot starts as "none", so a new type never inherits mullions from
                // its template.
                var none = ElementId.InvalidElementId;
                var interiorVertical = none;
                var borderVertical1 = none;
                var borderVertical2 = none;
                var interiorHorizontal = none;
                var borderHorizontal1 = none;
                var borderHorizontal2 = none;
                if (verticalWidth.HasValue && GetOrCreateMullionType(mullionMaterial, verticalWidth.Value, depth, false) is { } verticalType)
                {
                    // Without a border size, the borders use the interior mullion type.
                    var borderType = (borderVerticalWidth.HasValue ? GetOrCreateMullionType(mullionMaterial, borderVerticalWidth.Value, depth, false) : null) ?? verticalType;
                    interiorVertical = verticalType.Id;
                    borderVertical1 = borderType.Id;
                    // The second vertical border mullion is set only when this piece owns the end
                    // border. Otherwise, adjacent pieces would each draw a mullion on the shared
                    // edge.
                    borderVertical2 = ownsEndBorder ? borderType.Id : none;
                }

                if (horizontalHeight.HasValue && GetOrCreateMullionType(mullionMaterial, horizontalHeight.Value, depth, true) is { } horizontalType)
                {
                    var borderType = (borderHorizontalHeight.HasValue ? GetOrCreateMullionType(mullionMaterial, borderHorizontalHeight.Value, depth, true) : null) ?? horizontalType;
                    interiorHorizontal = horizontalType.Id;
                    // Horizontal border mullions are set only when the frame has mullions.
                    // Otherwise, a plain rail layout gets no top or bottom bar.
                    if (hasFrameMullions)
                    {
                        borderHorizontal1 = borderType.Id;
                        borderHorizontal2 = borderType.Id;
                    }
                }

                SetIfWritable(wallType, BuiltInParameter.AUTO_MULLION_INTERIOR_VERT, interiorVertical);
                SetIfWritable(wallType, BuiltInParameter.AUTO_MULLION_BORDER1_VERT, borderVertical1);
                SetIfWritable(wallType, BuiltInParameter.AUTO_MULLION_BORDER2_VERT, borderVertical2);
                SetIfWritable(wallType, BuiltInParameter.AUTO_MULLION_INTERIOR_HORIZ, interiorHorizontal);
                SetIfWritable(wallType, BuiltInParameter.AUTO_MULLION_BORDER1_HORIZ, borderHorizontal1);
                SetIfWritable(wallType, BuiltInParameter.AUTO_MULLION_BORDER2_HORIZ, borderHorizontal2);
            }

            _curtainWallTypeCache[cacheKey] = wallType.Id;
            return wallType;
        }

        /// <summary>
        /// The plain curtain wall type named after a component's own, or null when no type of the
        /// document can stand in for it. Reused by name when one already exists in the document.
        /// </summary>
        private WallType? GetOrCreateNamedPlainCurtainWallType(string baseName)
        {
            if (_plainCurtainWallTypeCache.TryGetValue(baseName, out var cachedTypeId)
                && _activeDocument.GetElement(cachedTypeId) is WallType cachedWallType)
            {
                return cachedWallType;
            }

            var templateType = GetSelectedCurtainWallType();
            if (templateType is null)
                return null;

            var typeName = Utils.SanitizeName($"{templateType.Name} - ValnoTec");
            var (wallType, isNew) = FindOrDuplicateByComponentName(templateType, baseName, typeName);
            if (wallType is null)
                return null;
            if (isNew)
                StampNewType(wallType, typeName, baseName);

            _plainCurtainWallTypeCache[baseName] = wallType.Id;
            return wallType;
        }

        /// <summary>
        /// Resolves a type by its own spelled-out name, used when the source does not name one.
        /// </summary>
        private (WallType? WallType, bool IsNew) FindOrDuplicateByAutoName(WallType templateType, string autoName)
        {
            var existing = _activeDocument
                .Query(fec => fec.OfClass(typeof(WallType)).FirstOrDefault(t => t.Name == autoName)) as WallType;
            if (existing is not null)
            {
                Log.Info($"[CURTAIN] curtain wall type '{existing.Name}' reused (auto name).");
                return (existing, false);
            }

            var created = DuplicateType(templateType, autoName);
            if (created is not null)
                Log.Info($"[CURTAIN] curtain wall type '{created.Name}' created (auto name).");

            return (created, created is not null);
        }

        /// <summary>
        /// Resolves a component name to a type by its stored definition signature: a type that already
        /// stores the signature is reused; when another signature holds the name, a new type is created
        /// under a counter so both coexist.
        /// </summary>
        private (WallType? WallType, bool IsNew) FindOrDuplicateByComponentName(WallType templateType, string baseName, string signature)
        {
            var existingTypes = _activeDocument.Query(
                    fec => fec.OfClass(typeof(WallType)).Cast<WallType>().ToList());

            // Names are compared case-insensitively. When names collide, the first type found is
            // kept.
            var byName = new Dictionary<string, WallType>(StringComparer.OrdinalIgnoreCase);
            foreach (var existingType in existingTypes)
                byName.TryAdd(existingType.Name, existingType);

            var choice = CurtainWallTypeNaming.Choose(
                baseName,
                signature,
                name => byName.TryGetValue(name, out var candidate) ? StoredSignatureOf(candidate) : null);

            var counterNote = choice.Name == baseName
                ? string.Empty
                : ", counter added: the plain name is taken by another layout";
            if (choice.ReuseExisting)
            {
                // Reuse is only chosen for a name already in the dictionary, so this lookup finds
                // it.
                var reused = byName[choice.Name];
                Log.Info($"[CURTAIN] curtain wall type '{reused.Name}' reused (component name{counterNote}).");
                return (reused, false);
            }

            var created = DuplicateType(templateType, choice.Name);
            if (created is not null)
                Log.Info($"[CURTAIN] curtain wall type '{created.Name}' created (component name{counterNote}).");

            return (created, created is not null);
        }

        private static WallType? DuplicateType(WallType templateType, string name)
        {
            // The duplicated type inherits all values of the template until it is stamped and its
            // mullions are set.
            var created = templateType.Duplicate(name) as WallType;
            if (created is null)
                Log.Error($"[CURTAIN] Failed to create the curtain wall type \"{name}\".");

            return created;
        }

        /// <summary>
        /// A curtain wall type's stored definition signature; an empty string when the type holds none.
        /// </summary>
        private static string StoredSignatureOf(WallType wallType) =>
            wallType.Kind == WallKind.Curtain
                ? wallType.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString() ?? string.Empty
                : string.Empty;

        /// <summary>
        /// Writes a newly created curtain wall type's name parameter and, when the source named the
        /// definition, the signature a later import compares stored types by.
        /// </summary>
        private static void StampNewType(WallType wallType, string signature, string? baseName)
        {
            SetIfWritable(wallType, BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM, wallType.Name);

            // The signature is stored only for component-named types, because only they are
            // matched by signature later.
            if (baseName is not null)
                SetIfWritable(wallType, BuiltInParameter.ALL_MODEL_DESCRIPTION, signature);
        }

        private MullionType? GetOrCreateMullionType(Material material, double widthFt, double? depthFt, bool horizontal)
        {
            // The orientation is part of the key, so a vertical and a horizontal bar of the same
            // size stay separate types.
            var cacheKey = $"{material.Name}|{widthFt:F4}|{depthFt:F4}|{(horizontal ? "H" : "V")}";
            if (_mullionTypeCache.TryGetValue(cacheKey, out var cachedTypeId) && _activeDocument.GetElement(cachedTypeId) is MullionType cachedMullionType)
            {
                return cachedMullionType;
            }

            // The first mullion type in the document serves as the template. Its profile and other
            // values carry over unless written below.
            MullionType? templateMullionType = _activeDocument.Query(fec => fec.OfClass(typeof(MullionType)).Cast<MullionType>().FirstOrDefault());
            if (templateMullionType is null)
            {
                Log.Error("Could not find any MullionType in the document to use as a template for curtain wall bars.");
                return null;
            }

            var typeName = Utils.SanitizeName($"ValnoTec Mullion - {material.Name} - {widthFt * MillimetresPerFoot:F0}mm{(depthFt.HasValue ? $" x {depthFt.Value * MillimetresPerFoot:F0}mm" : string.Empty)}{(horizontal ? " H" : string.Empty)}");
            var existingType = _activeDocument.Query(fec => fec.OfClass(typeof(MullionType)).FirstOrDefault(t => t.Name == typeName)) as MullionType;

            var thisMullionType = existingType ?? templateMullionType.Duplicate(typeName) as MullionType;
            if (thisMullionType is null)
            {
                Log.Error("Failed to create or find the mullion type \"" + typeName + "\".");
                return null;
            }

            Log.Info($"[CURTAIN] mullion type '{typeName}' {(existingType is null ? "created" : "reused")}.");

            // Only a newly created mullion type is written; a reused one keeps its values.
            if (existingType is null)
            {
                SetIfWritable(thisMullionType, BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM, typeName);

                // Half the bar's width on either side of the grid line.
                SetIfWritable(thisMullionType, BuiltInParameter.RECT_MULLION_WIDTH1, widthFt / 2);
                SetIfWritable(thisMullionType, BuiltInParameter.RECT_MULLION_WIDTH2, widthFt / 2);

                // A source that gives no depth keeps a square bar.
                SetIfWritable(thisMullionType, BuiltInParameter.RECT_MULLION_THICK, depthFt ?? widthFt);

                // The material is created or fetched under the type's own name, so each mullion
                // type carries its own material.
                var mullionMaterial = _materialRepository.GetOrCreateMaterial(_activeDocument, typeName, material);
                SetIfWritable(thisMullionType, BuiltInParameter.MATERIAL_ID_PARAM, mullionMaterial.Id);
            }

            _mullionTypeCache[cacheKey] = thisMullionType.Id;
            return thisMullionType;
        }

        private PanelType? GetOrCreatePanelType(Material material)
        {
            if (_panelTypeCache.TryGetValue(material.Name, out var cachedTypeId) && _activeDocument.GetElement(cachedTypeId) is PanelType cachedPanelType)
            {
                return cachedPanelType;
            }

            PanelType? templatePanelType = _activeDocument.Query(fec => fec.OfClass(typeof(PanelType)).Cast<PanelType>().FirstOrDefault());
            if (templatePanelType is null)
            {
                Log.Error("Could not find any PanelType in the document to use as a template for curtain wall glass.");
                return null;
            }

            var typeName = Utils.SanitizeName($"ValnoTec Panel - {material.Name}");
            // An existing panel type with this name is reused as is, and its material is not
            // rewritten.
            var existingType = _activeDocument.Query(fec => fec.OfClass(typeof(PanelType)).FirstOrDefault(t => t.Name == typeName)) as PanelType;

            var thisPanelType = existingType ?? templatePanelType.Duplicate(typeName) as PanelType;
            if (thisPanelType is null)
            {
                Log.Error("Failed to create or find the panel type \"" + typeName + "\".");
                return null;
            }

            Log.Info($"[CURTAIN] panel type '{typeName}' {(existingType is null ? "created" : "reused")}.");

            if (existingType is null)
            {
                SetIfWritable(thisPanelType, BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM, typeName);

                var panelMaterial = _materialRepository.GetOrCreateMaterial(_activeDocument, typeName, material);
                SetIfWritable(thisPanelType, BuiltInParameter.MATERIAL_ID_PARAM, panelMaterial.Id);
            }

            // Panel types are cached by material name only, so every wall with that material
            // shares one panel type.
            _panelTypeCache[material.Name] = thisPanelType.Id;
            return thisPanelType;
        }

        /// <summary>
        /// Assigns a writable BuiltInParameter reference when the element exposes one.
        /// </summary>
        private static void SetIfWritable(Element element, BuiltInParameter parameter, ElementId value)
        {
            SetIfWritable(element, parameter, target => target.Set(value));
        }

        /// <summary>
        /// Assigns a writable BuiltInParameter string when the element exposes one.
        /// </summary>
        private static void SetIfWritable(Element element, BuiltInParameter parameter, string value)
        {
            SetIfWritable(element, parameter, target => target.Set(value));
        }

        /// <summary>
        /// Assigns a writable BuiltInParameter integer when the element exposes one.
        /// </summary>
        private static void SetIfWritable(Element element, BuiltInParameter parameter, int value)
        {
            SetIfWritable(element, parameter, target => target.Set(value));
        }

        /// <summary>
        /// Assigns a writable BuiltInParameter number, in feet, when the element exposes one.
        /// </summary>
        private static void SetIfWritable(Element element, BuiltInParameter parameter, double value)
        {
            SetIfWritable(element, parameter, target => target.Set(value));
        }

        private static void SetIfWritable(Element element, BuiltInParameter parameter, Func<Parameter, bool> set)
        {
            var elementParameter = element.get_Parameter(parameter);
            // A missing or read-only parameter keeps the template value and is only logged.
            if (elementParameter is null || elementParameter.IsReadOnly)
            {
                Log.Warning($"[CURTAIN] {parameter} is absent or read-only on '{element.Name}'; left at its template value.");
                return;
            }

            if (!set(elementParameter))
            {
                Log.Warning($"[CURTAIN] {parameter} on '{element.Name}' did not accept the value; left at its template value.");
            }
        }
    }
}
