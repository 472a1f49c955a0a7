/*
 * Turns one floor segment from the model into a Revit floor. It first resolves a floor type for
 * the material and thickness, creating one in its own transaction when none can be reused. It then
 * builds the outer loop and hole loops from the placed points, picks a level and offset from the
 * transformed height, and creates the floor in a second suppressed transaction. Finally it checks
 * that the floor survived the commit, notes it in the load scope and logs the model thickness.
 * Failures only ever set the shared status to ErrorOccurred; nothing here sets it back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;
using Floor = Autodesk.Revit.DB.Floor;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    public class FloorRepository
    {
        private readonly Document _activeDocument;
        private readonly UIApplication _uiApplication;
        private readonly MaterialRepository _materialRepository;
        private readonly ProjectLevels _projectLevels;

        public FloorRepository(Document activeDocument, UIApplication uiApplication, MaterialRepository materialRepository,
                               ProjectLevels projectLevels)
        {
            _activeDocument = activeDocument;
            _uiApplication = uiApplication;
            _materialRepository = materialRepository;
            _projectLevels = projectLevels;
        }

        /// <summary>
        /// The status is passed by reference and accumulates across calls. A failure in either the
        /// type step or the floor step leaves it at ErrorOccurred.
        /// </summary>
        public void CreateFloorGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation? entityInformation, string? preferredTypeName, ref Status status)
        {
            var (floorTypeName, floorType) = GetFloorFamilyDocument(material, segment.Thickness, preferredTypeName, ref status);

            var transform = DomainToRevitMapper.ToTransform(placement);

            // A null type means the type transaction failed, so no floor is attempted for this
            // segment.
            if (floorType == null)
            {
                status = Status.ErrorOccurred;
                Log.Error("[FLOOR-TYPE] Error creating Floor type for " + floorTypeName);
                return;
            }

            // A hole nested inside another hole is dropped before the loops are built.
            List<List<Vector3>> holes = FloorHoles.DropNestedHoles(segment.Holes);
            // For example, with four holes where one lies inside another, three are kept and the
            // log reports 1 hole left out.
            if (holes.Count < segment.Holes.Count)
            {
                Log.Info($"[FLOOR] {segment.Holes.Count - holes.Count} hole(s) inside another hole left out.");
            }

            // Set inside the transaction callback, so the element can be looked up again after the
            // commit.
            ElementId? createdId = null;

            bool success = RevitTransactionHelper.ExecuteSuppressedTransaction(_uiApplication, _activeDocument,
                UiStrings.TransactionImportCreateFloor(floorTypeName), "Create Floor Geometry", () =>
            {
                try
                {
                    var curveLoop = new CurveLoop();
                    var boundary = segment.Boundary;
                    // The modulo closes the loop. With four points the edges are 0-1, 1-2, 2-3 and
                    // 3-0.
                    for (int i = 0; i < boundary.Count; i++)
                    {
                        var p1 = boundary[i];
                        var p2 = boundary[(i + 1) % boundary.Count];

                        XYZ pt1 = transform.OfPoint(new XYZ(p1.X, p1.Y, p1.Z));
                        XYZ pt2 = transform.OfPoint(new XYZ(p2.X, p2.Y, p2.Z));

                        // Edges no longer than the application's short-curve tolerance are
                        // skipped, because Line.CreateBound rejects curves that short.
                        if (pt1.DistanceTo(pt2) > _activeDocument.Application.ShortCurveTolerance)
                        {
                            curveLoop.Append(Line.CreateBound(pt1, pt2));
                        }
                    }

                    var curveLoops = new List<CurveLoop> { curveLoop };

                    foreach (var holeBoundary in holes)
                    {
                        // A hole with fewer than three points cannot enclose an area.
                        if (holeBoundary.Count < 3)
                        {
                            continue;
                        }

                        var holeLoop = new CurveLoop();
                        for (int j = 0; j < holeBoundary.Count; j++)
                        {
                            var p1 = holeBoundary[j];
                            var p2 = holeBoundary[(j + 1) % holeBoundary.Count];

                            XYZ pt1 = transform.OfPoint(new XYZ(p1.X, p1.Y, p1.Z));
                            XYZ pt2 = transform.OfPoint(new XYZ(p2.X, p2.Y, p2.Z));

                            if (pt1.DistanceTo(pt2) > _activeDocument.Application.ShortCurveTolerance)
                            {
                                holeLoop.Append(Line.CreateBound(pt1, pt2));
                            }
                        }

                        // After short edges are dropped, fewer than three lines cannot form a
                        // closed hole, so that loop is not passed to Floor.Create.
                        if (holeLoop.Count() >= 3)
                        {
                            curveLoops.Add(holeLoop);
                        }
                    }

                    // The level is chosen from the placed height of the first boundary point. An
                    // empty boundary falls back to 0.0.
                    double sourceZ = boundary.Count > 0 ? transform.OfPoint(new XYZ(boundary[0].X, boundary[0].Y, boundary[0].Z)).Z : 0.0;
                    LevelPlacement levelPlacement = _projectLevels.ChooseFor(sourceZ);
                    Level? level = _projectLevels.Resolve(_activeDocument, levelPlacement.Level);
                    // With no resolvable level the callback reports failure, and the status is set
                    // to ErrorOccurred after the transaction.
                    if (level == null)
                    {
                        return false;
                    }

                    var floor = Floor.Create(_activeDocument, curveLoops, floorType.Id, level.Id);
                    createdId = floor.Id;

                    // The placement is recorded only once a floor has actually been created on
                    // that level.
                    _projectLevels.Record(levelPlacement);

                    // This branch covers three cases: the parameter is missing, it is read-only,
                    // or Set returns false. In each case only a warning is logged and the floor is
                    // kept.
                    if (floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) is not { } heightOffset
                        || heightOffset.IsReadOnly
                        || !heightOffset.Set(levelPlacement.OffsetFeet))
                    {
                        Log.Warning($"[Level] The height offset of floor {floor.Id} could not be set, so it stays at the level (wanted Z={sourceZ}).");
                    }

                    EntityProductInformationParameterWriter.Apply(floor, entityInformation);
                    return true;
                }
                catch (Exception ex)
                {
                    // One segment failing is not a reason to stop the rest or to abort the import.
                    Log.Warning($"[FLOOR] A floor segment could not be created: {ex.Message.Split('\n', StringSplitOptions.None)[0].Trim()} ({segment.Boundary.Count} points, {holes.Count} holes, thickness {segment.Thickness:0.###} ft).");
                    // Returning false here still lets the caller carry on with the next segment.
                    return false;
                }
            });

            // A floor can be rolled back when its transaction is committed, so the created id alone does not
            // show that the floor exists.
            var createdFloor = createdId is null ? null
                : _activeDocument.GetElement(createdId) as Autodesk.Revit.DB.Floor;
            // Both tests are needed: the element must still be found by id and must still be a
            // live object.
            var createdValid = createdFloor is not null && createdFloor.IsValidObject;
            // For example, if the callback returned true and set an id but the element is gone
            // after commit, the result is downgraded to failure.
            if (success && createdId is not null && !createdValid)
            {
                Log.Warning($"[FLOOR] A floor segment was rolled back when its transaction was committed, so it was not created ({segment.Boundary.Count} points, {holes.Count} holes).");
                success = false;
            }

            if (!success)
            {
                status = Status.ErrorOccurred;
            }

            if (createdValid)
            {
                // Only floors that exist after the commit are reported to the current load scope.
                ObjectLoadScope.Current?.NoteCreated(createdId!.Value);
            }

            // The thickness the model asked for is logged beside the created floor and counted in the diagnostics.
            if (segment.RaisedFromThickness is { } raisedFrom && createdId is not null
                && _activeDocument.GetElement(createdId) is Autodesk.Revit.DB.Floor placed && placed.IsValidObject)
            {
                // entityInformation may be null or have a blank name; either case logs as
                // "unnamed".
                var name = string.IsNullOrWhiteSpace(entityInformation?.Name) ? "unnamed" : entityInformation!.Name;
                // A positive value is converted from feet to millimetres with two decimals. Zero
                // or less is reported as having no thickness in the model.
                Log.Info(raisedFrom > 0
                    ? System.FormattableString.Invariant($"[FLOOR-THICKNESS] Floor {createdId.Value} '{name}': {raisedFrom * UnitConversion.MillimetresPerFoot:0.##} mm in the ValnoTec model.")
                    : System.FormattableString.Invariant($"[FLOOR-THICKNESS] Floor {createdId.Value} '{name}': no thickness in the ValnoTec model."));
                // The last argument is true when the model gave no thickness at all.
                ImportDiagnostics.Current?.RecordFloorAtMinimumThickness(0.0328, entityInformation?.Name, raisedFrom <= 0);
            }
        }

        /// <summary>
        /// Returns the name of the floor type for the given material and thickness, creating the type if needed.
        /// </summary>
        private (string floorName, FloorType floorType) GetFloorFamilyDocument(Material material, double thickness, string? preferredTypeName, ref Status status)
        {
            // The type the user picked on the floor-selection page, or the generated "<material> - <mm>mm" name when
            // none was picked.
            var floorName = preferredTypeName ?? $"{material.Name} - {thickness * UnitConversion.MillimetresPerFoot:0}mm Floor";

            // Read once. The list serves both for choosing an existing type and for picking the
            // template to duplicate.
            List<FloorType> floorTypes;
            using (var collector = new FilteredElementCollector(_activeDocument).OfClass(typeof(FloorType)))
            {
                floorTypes = collector.Cast<FloorType>().ToList();
            }

            // Foundation slabs are never reused.
            var lookup = new Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.FloorTypeLookup<FloorType>(
                floorTypes,
                floorType => floorType.Name,
                floorType => floorType.IsFoundationSlab ? double.NaN : ThicknessOf(floorType));

            // The chosen name can differ from the requested one. The caller receives this final
            // name.
            var choice = lookup.Choose(floorName, thickness);
            floorName = choice.Name;
            // An existing type is looked up only when the choice says to reuse it; otherwise a new
            // type is made under the chosen name.
            FloorType? floorType = choice.ReuseExisting ? lookup.Find(floorName) : null;

            if (floorType == null)
            {
                bool success = RevitTransactionHelper.ExecuteSuppressedTransaction(_uiApplication, _activeDocument,
                UiStrings.TransactionImportCreateFloorType(floorName), "Create Custom Floor Type", () =>
                {
                    // The first type that is not a foundation slab is duplicated. Its layers are
                    // then replaced entirely.
                    Autodesk.Revit.DB.FloorType? templateType = floorTypes.FirstOrDefault(floorType => !floorType.IsFoundationSlab);

                    if (templateType == null)
                    {
                        Log.Error("No floor type other than a foundation slab type to use as a template.");
                        return false;
                    }

                    // The duplicate takes the final name. A null result from the cast is treated
                    // as a failed creation.
                    floorType = templateType.Duplicate(floorName) as Autodesk.Revit.DB.FloorType;


                    if (floorType == null)
                    {
                        Log.Error("[FLOOR-TYPE] Failed to create or find the floor type \"" + floorName + "\".");
                        return false;
                    }

                    var compoundStructure = floorType.GetCompoundStructure();
                    Autodesk.Revit.DB.Material revitMaterl = _materialRepository.GetOrCreateMaterial(_activeDocument, "floor type", material);

                    // One structural layer whose width is the requested thickness. The new type is
                    // therefore exactly as thick as the segment.
                    var structuralLayer = new CompoundStructureLayer(
                        thickness,
                        MaterialFunctionAssignment.Structure,
                        revitMaterl.Id);

                    compoundStructure.SetLayers(new System.Collections.Generic.List<CompoundStructureLayer> { structuralLayer });

                    // Each invalid layer is logged by index before the callback reports failure.
                    if (!compoundStructure.IsValid(_activeDocument, out var errors, out _))
                    {
                        Log.Error($"[FLOOR-TYPE] CompoundStructure validation failed for floor '{floorName}' with thickness {thickness}:");

                        foreach (var error in errors)
                        {
                            Log.Error($"  - Layer {error.Key}: {error.Value}");
                        }

                        return false;
                    }

                    floorType.SetCompoundStructure(compoundStructure);

                    return true;
                });

                // A failed type transaction marks the status here. The caller then stops when the
                // returned type is null.
                if (!success)
                {
                    status = Status.ErrorOccurred;
                }
            }

            return (floorName, floorType);
        }

        // The thickness of an existing type, for choosing between the types that share its name.
        private static double ThicknessOf(FloorType floorType)
        {
            // The structure is disposed after its width is read. A type without one gives NaN, the
            // same value given to foundation slabs.
            using var structure = floorType.GetCompoundStructure();
            return structure?.GetWidth() ?? double.NaN;
        }
    }
}
