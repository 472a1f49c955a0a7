/*
 * Creates native Revit ceilings from floor segments. It first finds or builds a ceiling type named
 * after the material and the whole-millimetre thickness. It then turns the segment's boundary and
 * holes into curve loops, puts the ceiling on a level chosen from its height, and sets its offset
 * above that level. A new type is a duplicate of the first ceiling type that has a compound
 * structure, reduced to one structural layer. Type creation and ceiling creation each run in their
 * own suppressed transaction. Failures set the shared status to ErrorOccurred instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

public class CeilingRepository
{
    private readonly Document _activeDocument;
    private readonly UIApplication _uiApplication;
    private readonly MaterialRepository _materialRepository;
    private readonly ProjectLevels _projectLevels;

    /// <summary>
    /// Set only in CreateCeilingType when the project has no ceiling type to use as a template, and
    /// never reset. From then on GetCeilingType stops trying to create types, and
    /// CreateCeilingGeometry skips its per-ceiling error log, since the single template error
    /// already explains every missing ceiling.
    /// </summary>
    private bool _noTemplateType;

    public CeilingRepository(Document activeDocument, UIApplication uiApplication, MaterialRepository materialRepository, ProjectLevels projectLevels)
    {
        _activeDocument = activeDocument;
        _uiApplication = uiApplication;
        _materialRepository = materialRepository;
        _projectLevels = projectLevels;
    }

    /// <summary>
    /// The status is passed by reference and is only ever set to ErrorOccurred here, never back to
    /// a success value. The transform is built with scale 1.0, the same scale BuildLoop passes to
    /// the sanitizer.
    /// </summary>
    public void CreateCeilingGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, ref Status status)
    {
        (string ceilingName, CeilingType? ceilingType) = GetCeilingType(material, segment.Thickness, ref status);
        Autodesk.Revit.DB.Transform transform = DomainToRevitMapper.ToTransform(placement, 1.0);

        // If there is no ceiling type, the ceiling will not be created.
        if (ceilingType == null)
        {
            status = Status.ErrorOccurred;
            // With no template, every ceiling fails the same way, so this log would only repeat
            // the earlier error.
            if (!_noTemplateType)
            {
                Log.Error("Error creating Ceiling type for '" + ceilingName + "'");
            }
            return;
        }

        ElementId? createdId = null;
        LevelPlacement? placed = null;
        bool committed;
        try
        {
            // The lambda returns true when the outer boundary collapses, with createdId left null,
            // so nothing is recorded or noted afterwards. It returns false when the level cannot
            // be resolved.
            committed = RevitTransactionHelper.ExecuteSuppressedTransaction(_uiApplication, _activeDocument, UiStrings.TransactionImportCreateCeiling(ceilingName), "Create Ceiling Geometry: " + ceilingName, () =>
                {
                    CurveLoop? primaryLoop = BuildLoop(segment.Boundary, placement, transform);
                    if (primaryLoop == null)
                    {
                        Log.Warning("Ceiling '" + ceilingName + "' skipped: its boundary has fewer than three points further apart than the short-curve tolerance.");
                        return true;
                    }

                    List<CurveLoop> boundaryLoops = new List<CurveLoop> { primaryLoop };
                    // A hole whose loop collapses is dropped, and the ceiling is still created
                    // without it.
                    foreach (var holeCoordinates in segment.Holes)
                    {
                        CurveLoop? loop = BuildLoop(holeCoordinates, placement, transform);
                        if (loop != null)
                        {
                            boundaryLoops.Add(loop);
                        }
                    }

                    // The height is read from the first boundary vertex after the transform has
                    // been applied; 0.0 is used only if the boundary has no points.
                    var valnoTecZ = segment.Boundary.Count > 0
                        ? transform.OfPoint(new XYZ(segment.Boundary[0].X, segment.Boundary[0].Y, segment.Boundary[0].Z)).Z
                        : 0.0;
                    // The chosen level carries the offset in feet that lifts the ceiling from that
                    // level to the ValnoTec height.
                    var levelChoice = _projectLevels.ChooseCeilingFor(valnoTecZ);
                    var level = _projectLevels.Resolve(_activeDocument, levelChoice.Level);
                    if (level == null) return false;

                    var ceiling = Autodesk.Revit.DB.Ceiling.Create(_activeDocument, boundaryLoops, ceilingType.Id, level.Id);
                    createdId = ceiling.Id;
                    placed = levelChoice;

                    // The ceiling is offset from its level to its ValnoTec height.
                    var heightOffset = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                    // The order of the checks matters: null first, then read-only, then Set, which
                    // returns false if Revit rejects the value. In each failing case the ceiling
                    // is kept at its level height.
                    if (heightOffset == null || heightOffset.IsReadOnly || !heightOffset.Set(levelChoice.OffsetFeet))
                    {
                        Log.Warning($"[Level] The height offset of ceiling '{ceilingName}' could not be set, so it stays at the level (wanted Z={valnoTecZ}).");
                    }

                    // Write the product information the ValnoTec entity carries.
                    EntityProductInformationParameterWriter.Apply(ceiling, entityInformation);

                    return true;
                });

        }
        catch (Exception)
        {
            // A failure inside Revit counts as a failed object instead of aborting the whole load.
            createdId = null;
            placed = null;
            committed = false;
        }

        if (committed && createdId != null)
        {
            // The work only counts if Revit kept it.
            // A failure could have been resolved in a way that Revit committed the transaction while rolling this object away, which `committed` cannot see because it only reports the outcome of the transaction as a whole.
            var element = _activeDocument.GetElement(createdId);
            if (element == null || !element.IsValidObject)
            {
                Log.Warning("Ceiling '" + ceilingName + "' was rolled back by Revit when it was committed.");
                committed = false;
            }
        }

        // A level placement is recorded only for a ceiling that has been confirmed to still exist.
        if (committed && placed != null) _projectLevels.Record(placed.Value);

        if (!committed)
        {
            status = Status.ErrorOccurred;
        }
        else if (createdId != null)
        {
            // The ceiling has been added to the project.
            Domain.Analytics.ObjectLoadScope.Current?.NoteCreated(createdId.Value);
        }
    }

    /// <summary>
    /// Returns null when fewer than three distinct vertices remain. Otherwise it joins each vertex
    /// to the next, wrapping the last one back to the first; for four points the edges are 0-1,
    /// 1-2, 2-3 and 3-0.
    /// </summary>
    private CurveLoop? BuildLoop(List<Vector3> points, AffineTransform3 placement, Autodesk.Revit.DB.Transform transform)
    {
        // ValnoTec boundaries often carry a vertex that lies on top of the previous one (a double vertex).
        // Revit rejects those when it builds the curve loop, so they are taken out, measured against the Revit short-curve tolerance.
        var cleaned = GeometrySanitizer.RemoveZeroDistanceVertices(points, placement, 1.0, _activeDocument.Application.ShortCurveTolerance);
        // Anything that is left over cannot form a loop, so none is built.
        if (cleaned.Count < 3) return null;

        var loop = new CurveLoop();
        for (var index = 0; index < cleaned.Count; index++)
        {
            Vector3 from = cleaned[index];
            Vector3 to = cleaned[(index + 1) % cleaned.Count];
            var start = transform.OfPoint(new XYZ(from.X, from.Y, from.Z));
            var end = transform.OfPoint(new XYZ(to.X, to.Y, to.Z));
            loop.Append(Line.CreateBound(start, end));
        }
        return loop;
    }

    /// <summary>
    /// Builds the type name and reuses an existing type whose name matches exactly. For example, a
    /// material named Gypsum with a thickness of 0.04921 feet (15 mm) gives "Gypsum - 15mm
    /// Ceiling". If no such type exists, it tries to create one and then looks it up again by name,
    /// because CreateCeilingType only reports success.
    /// </summary>
    private (string, CeilingType?) GetCeilingType(Material material, double thickness, ref Status status)
    {
        // Use integer millimeters in the ceiling type name as decimals would round up strangely, i.e. 849mm would become 850mm.
        var thicknessInMm = UnitUtils.ConvertFromInternalUnits(thickness, UnitTypeId.Millimeters);
        var ceilingName = $"{material.Name} - {thicknessInMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}mm Ceiling";
        var ceilingType = FindCeilingType(ceilingName);
        // Once no template is known to exist, this returns a null type without trying to create
        // one.
        if (ceilingType != null || _noTemplateType) return (ceilingName, ceilingType);

        bool created;
        try
        {
            created = CreateCeilingType(ceilingName, material, thickness);
        }
        catch (Exception exception)
        {
            Log.Warning("Ceiling type '" + ceilingName + "' could not be created: " + exception.Message);
            created = false;
        }
        ceilingType = created ? FindCeilingType(ceilingName) : null;
        if (ceilingType == null) status = Status.ErrorOccurred;
        return (ceilingName, ceilingType);
    }

    private CeilingType? FindCeilingType(string ceilingName)
    {
        // The match is by exact name, and the first matching type is returned.
        using var typeCollector = new FilteredElementCollector(_activeDocument).OfClass(typeof(CeilingType));
        return typeCollector.FirstOrDefault(ct => ct.Name == ceilingName) as CeilingType;
    }

    private bool CreateCeilingType(string ceilingName, Material material, double thickness)
    {
        return RevitTransactionHelper.ExecuteSuppressedTransaction(_uiApplication, _activeDocument, UiStrings.TransactionImportCreateCeilingType(ceilingName), "Create Custom Ceiling Type: " + ceilingName, () =>
        {
            CeilingType? template;
            using (var typeCollector = new FilteredElementCollector(_activeDocument).OfClass(typeof(CeilingType)))
            {
                // The template is the first ceiling type, in collector order, that has a compound
                // structure; types without one are skipped.
                template = typeCollector.Cast<CeilingType>().FirstOrDefault(ct => ct.GetCompoundStructure() != null);
            }
            if (template == null)
            {
                _noTemplateType = true;
                Log.Error("Could not find any Ceiling type with a compound structure to use as a template; no native ceiling can be created in this project.");
                return false;
            }

            // The duplicate already carries the final name, so FindCeilingType can find it later.
            CeilingType newCeilingType = template.Duplicate(ceilingName) as CeilingType ?? throw new InvalidOperationException($"Failed to create the ceiling type \"{ceilingName}\".");

            var compoundStructure = newCeilingType.GetCompoundStructure();

            // Get the existing material or create it
            var newMaterial = _materialRepository.GetOrCreateMaterial(_activeDocument, ceilingName, material);

            // This single layer replaces all of the template's layers; its thickness stays in
            // Revit internal units, as received.
            List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>
                {
                 new CompoundStructureLayer(thickness, MaterialFunctionAssignment.Structure, newMaterial.Id)
                };

            compoundStructure.SetLayers(layers);

            // An invalid structure throws inside the transaction. GetCeilingType catches the
            // exception, logs it and treats the type as not created.
            if (!compoundStructure.IsValid(_activeDocument, out var compoundStructureErrors, out _))
            {
                Log.Error($"CompoundStructure validation failed for ceiling '{ceilingName}' with thickness {thickness}:");
                foreach (var error in compoundStructureErrors)
                {
                    Log.Error($"  - Layer {error.Key}: {error.Value}");
                }
                throw new InvalidOperationException($"The compound structure of ceiling type \"{ceilingName}\" is not valid.");
            }

            // Changes to the compound structure take effect only once it is set back on the type.
            newCeilingType.SetCompoundStructure(compoundStructure);
            return true;
        });
    }
}
