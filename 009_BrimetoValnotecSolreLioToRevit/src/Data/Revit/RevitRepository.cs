/*
 * Imports parsed building elements into the active Revit project and the family documents built
 * for them. The constructor creates a material repository, the solid (brep) and mesh builders on
 * top of it, and one repository per element kind. Those repositories share the hole registries,
 * the document wall lookup and the project levels, so state one of them writes is seen by the
 * others. Generic objects follow one path: create a family document, set its category, fill it
 * with geometry, load it into the project as a symbol, then place instances of that symbol.
 * Windows and doors first look for a host wall; when one is found, a wall-hosted template family
 * is built and placed on that wall, and otherwise the element falls back to a freeform family
 * placed at its source position. Mesh DirectShape types are memoized per type key, and
 * FitWallsToRoofs is meant to run once every roof exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Wall = Autodesk.Revit.DB.Wall;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Face = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;
using FacetedBRepWithTexture = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.FacetedBRepWithTexture;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit
{
    /// <summary>
    /// Only the constructor reads the UIApplication's active document; every later call works on
    /// that one captured document and on the helpers built around it, so one instance serves one
    /// import into one project.
    /// </summary>
    class RevitRepository : ITargetRepository
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _application;
        private readonly Document _activeDocument;
        private readonly UIApplication _uiApplication;
        private readonly BrepRepository _brepRepository;
        private readonly MeshShapeRepository _meshShapeRepository;
        private readonly WallRepository _wallRepository;
        private readonly FloorRepository _floorRepository;
        private readonly CeilingRepository _ceilingRepository;
        private readonly RoofRepository _roofRepository;
        private readonly WindowRepository _windowRepository;
        private readonly DoorRepository _doorRepository;
        private readonly CurtainWallRepository _curtainWallRepository;
        private readonly MaterialRepository _materialRepository;
        private readonly SharedParameterService _sharedParameterService;
        /// <summary>
        /// The same registry instances are handed to the wall, window and door repositories, so
        /// holes that one of them records are visible to the others and to LogHoleRegistrySummary.
        /// </summary>
        private readonly WallHoleRegistry _wallHoleRegistry;
        private readonly DoorHoleRegistry _doorHoleRegistry;
        /// <summary>
        /// Shared by the wall, window and door repositories; its Candidates are also passed to the
        /// opening lookup diagnostics after every window and door host search.
        /// </summary>
        private readonly DocumentWallLookup _documentWallLookup;
        /// <summary>
        /// Built from the active document in the constructor; PlaceFamilyInstancesBatch asks it
        /// whether an instance of the same symbol already stands at a placement origin, and skips
        /// that placement if so.
        /// </summary>
        private readonly PreImportInstanceIndex _preImportInstances;
        /// <summary>
        /// Read once from the document and the import settings; it chooses levels by elevation,
        /// records each choice and resolves the chosen level to a Level element.
        /// </summary>
        private readonly ProjectLevels _projectLevels;

        // Mesh DirectShape types are memoized per type key for this import run;
        // the run id keeps the shape library keys unique per run.
        private readonly Dictionary<string, (ElementId Shape, ElementId Category, string LibraryName)> _meshTypeCache = new();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens; it is appended to each type key to
        /// form the DirectShapeLibrary key, for example a type key "K" becomes "K_" followed by
        /// those 32 digits.
        /// </summary>
        private readonly string _meshImportRunId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// A named delegate is needed because the generic Func and Action types cannot declare a
        /// ref parameter, and the solid builders report through ref Status.
        /// </summary>
        private delegate (ISolidGeometry solid, Material material)? CreateOpeningSolidsDelegate(
            List<Face> faces, Material material, AffineTransform3 placement, double scaleFactor, ref Status status);

        /// <summary>
        /// Same reason as above: the per-kind window or door core must pass its Status by reference
        /// back to RunAuditedOpening's caller.
        /// </summary>
        private delegate void OpeningCoreDelegate(OpeningAudit audit, ref Status status);

        /// <summary>
        /// Construction order matters: the material repository comes first because the brep and
        /// mesh builders take it, the brep builder comes before the mesh builder, window and door
        /// repositories that take it, and the levels and wall lookup exist before the repositories
        /// that receive them.
        /// </summary>
        public RevitRepository(UIApplication application,
                               WallHoleRegistry wallHoleRegistry,
                               DoorHoleRegistry doorHoleRegistry,
                               IImportSettings importUserSettings,
                               SharedParameterService sharedParameterService)
        {
            _application = application.Application;
            _activeDocument = application.ActiveUIDocument.Document;
            _uiApplication = application;

            _wallHoleRegistry = wallHoleRegistry;
            _doorHoleRegistry = doorHoleRegistry;

            // Levels are read before any repository is built, because the wall, floor, ceiling,
            // roof and curtain wall repositories all receive this same instance.
            _projectLevels = ProjectLevels.Read(_activeDocument, importUserSettings);
            _sharedParameterService = sharedParameterService;
            _documentWallLookup = new DocumentWallLookup(_activeDocument);
            _preImportInstances = new PreImportInstanceIndex(_activeDocument);

            _materialRepository = new MaterialRepository(_application);
            _brepRepository = new BrepRepository(_materialRepository);
            _meshShapeRepository = new MeshShapeRepository(_materialRepository, _brepRepository);

            _wallRepository = new WallRepository(
                    _activeDocument, _uiApplication, _materialRepository,
                    _wallHoleRegistry, _doorHoleRegistry, _projectLevels,
                    importUserSettings.DefaultSeparateLayerThickness, _documentWallLookup);

            _floorRepository = new FloorRepository(_activeDocument, _uiApplication, _materialRepository, _projectLevels);
            _ceilingRepository = new CeilingRepository(_activeDocument, _uiApplication, _materialRepository, _projectLevels);
            _roofRepository = new RoofRepository(_activeDocument, _uiApplication, _materialRepository, _projectLevels);
            _windowRepository = new WindowRepository(_activeDocument, _uiApplication, _materialRepository, _brepRepository, _wallHoleRegistry, _documentWallLookup);
            _doorRepository = new DoorRepository(_activeDocument, _uiApplication, _materialRepository, _brepRepository, _doorHoleRegistry, _documentWallLookup);
            // The curtain wall type id from the settings is wrapped as is; it is not checked here
            // against the document.
            _curtainWallRepository = new CurtainWallRepository(_activeDocument, _uiApplication, _materialRepository, new ElementId(importUserSettings.CurtainWallTypeElementId), _projectLevels);

            // Open the hosting diagnostics session for this import run.
            Diagnostics.HostingDiagnostics.BeginSession(_activeDocument);
        }
        /// <summary>
        /// Checks every template path up front and throws on the first one absent, so an import can
        /// stop before any family is built instead of failing part way through.
        /// </summary>
        public void EnsureFamilyTemplatesExist()
        {
            foreach (var path in IfcCategoryMapper.GetAllFamilyTemplatePaths())
            {
                if (!File.Exists(path))
                    throw new FamilyTemplateMissingException(path);
            }
        }
        /// <summary>
        /// The transaction is already started when returned; callers must commit or roll it back
        /// and dispose it, which is why every caller here wraps it in a using block.
        /// </summary>
        public ITransaction StartNewTransaction(string transactionName, IFamilyDocument familyDoc)
        {
            var transaction = new Transactions.RevitTransaction(transactionName, familyDoc, _uiApplication);
            transaction.Start();
            return transaction;
        }
        /// <summary>
        /// Revit's short curve tolerance, in the application's internal length unit (feet); edges
        /// shorter than this are rejected by Revit geometry creation.
        /// </summary>
        public double GetShortCurveTolerance()
        {
            return _activeDocument.Application.ShortCurveTolerance;
        }
        /// <summary>
        /// The name is made unique among the Family elements of the family document's underlying
        /// Revit document.
        /// </summary>
        public string GetUniqueFamilyName(IFamilyDocument familyDoc, string baseName)
        {
            return RevitUtils.GetUniqueName(familyDoc.AsRevitDocument().Document, baseName, typeof(Family));
        }
        /// <summary>
        /// Wraps the project document itself; placement code tests for this type to choose between
        /// the project creation API with levels and product parameters, and the family creation API
        /// used inside family documents.
        /// </summary>
        public IFamilyDocument GetActiveFamilyDocument()
        {
            return new Model.ActiveFamilyDocument(_activeDocument);
        }
        /// <summary>
        /// A null IFC class name still asks RevitUtils for a template path; the template must exist
        /// on disk or FamilyTemplateMissingException is thrown, and the callers that build hosted
        /// openings let that exception through their catch filters.
        /// </summary>
        public IFamilyDocument NewFamilyDocument(string name, string ifcClassName = null)
        {
            var templatePath = RevitUtils.GetFamilyTemplatePath(ifcClassName);
            if (!File.Exists(templatePath))
                throw new FamilyTemplateMissingException(templatePath);

            // Window and door templates contain a host wall and are opened as documents rather than used as templates.
            if (string.Equals(ifcClassName, "IFCDOOR") || string.Equals(ifcClassName, "IFCWINDOW"))
            {
                return new Model.FamilyDocument(_application.OpenDocumentFile(templatePath), name);
            }

            return new Model.FamilyDocument(_application.NewFamilyDocument(templatePath), name);
        }
        /// <summary>
        /// Prepares a wall-hosted window or door template: it deletes every Opening element the
        /// template holds and then rebuilds the placeholder wall and cuts the new opening, all in
        /// one transaction. On an exception the transaction is rolled back and the exception
        /// rethrown, which makes the caller fall back to a freeform placement. The bool returned by
        /// UpdateHostWallAndCreateOpening is not inspected, so the transaction commits whether or
        /// not an opening was cut.
        /// </summary>
        private void CleanFamilyDocument(IFamilyDocument familyDocument, WallSegment wallSegment, AffineTransform3 affineTransform3, List<Vector3> boundary, GeometryType? ifcClassName = null, SillHeightReading sillHeight = default, OpeningAudit audit = null, double? hostLevelZ = null)
        {
            var familyDoc = familyDocument.AsRevitDocument().Document;
            // Converted with the same factor of 1 used for every ToTransform call in this class.
            var transform = affineTransform3.ToTransform(1);
            using var emptyFamilyTransaction = StartNewTransaction("Clean and Configure Window Family", familyDocument);
            try
            {
                using var collector = new FilteredElementCollector(familyDoc);
                // ToElements collects the openings into a list first, so deleting them in the loop
                // does not change the collection being iterated.
                var openings = collector.OfClass(typeof(Opening)).ToElements();
                foreach (var opening in openings)
                {
                    familyDoc.Delete(opening.Id);
                }

                // Update host wall and set new origin point
                UpdateHostWallAndCreateOpening(familyDoc, wallSegment, boundary, transform, ifcClassName, sillHeight, audit, hostLevelZ);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to configure the opening family; rolling back so later elements are unaffected", ex);
                emptyFamilyTransaction.Rollback();
                throw;
            }

            emptyFamilyTransaction.Commit();
        }

        /// <summary>
        /// Must run inside an open transaction on the family document, as NewFreeformFamilyDocument
        /// does. An explicit override is cast straight to a BuiltInCategory; otherwise the IFC
        /// class name is mapped, and an unmapped name becomes Generic Model. The assigner may still
        /// fall back when Revit refuses the category for a family, which is logged and counted but
        /// does not stop the import.
        /// </summary>
        public void SetCategory(IFamilyDocument domainFamilyDoc, string ifcClassName, string guid, long? revitCategoryOverride = null)
        {
            var revitDoc = domainFamilyDoc.AsRevitDocument();
            var familyDoc = revitDoc.Document;

            var builtInCategory = revitCategoryOverride.HasValue
                ? (BuiltInCategory)revitCategoryOverride.Value
                : (RevitUtils.FindBuiltinCategory(ifcClassName) ?? BuiltInCategory.OST_GenericModel);

            var assignment = FamilyCategoryAssigner.Assign(revitDoc, builtInCategory);
            if (assignment.FellBack)
            {
                // The requested category is not allowed for a family; the import continues as Generic Model.
                Log.Warning($"Family '{domainFamilyDoc.Name}' ('{ifcClassName}'): Revit does not allow the category '{assignment.RequestedName}' for a family; imported as Generic Model instead.");
                ImportDiagnostics.Current?.RecordCategoryFallback(assignment.RequestedName);
            }

            var fm = familyDoc.FamilyManager;

            // The text parameter is looked up first so a second call does not add it twice; the
            // false argument makes it a type parameter rather than an instance parameter.
            var guidParameter = fm.get_Parameter("Interoperability_Component_GUID") ?? fm.AddParameter("Interoperability_Component_GUID", GroupTypeId.IdentityData, SpecTypeId.String.Text, false);

            if (guidParameter != null)
            {
                // FamilyManager.Set writes into the current type, so a family with no types gets a
                // "Default" type first.
                if (fm.CurrentType == null)
                {
                    fm.NewType("Default");
                }
                // A null or empty guid leaves the parameter in place but unset.
                if (!string.IsNullOrEmpty(guid))
                {
                    fm.Set(guidParameter, guid);
                }
            }
        }
        /// <summary>
        /// Returns the first symbol whose family name and type name both match exactly, or null
        /// when none does; the match is case sensitive.
        /// </summary>
        public FamilySymbolRef? FindFamilySymbol(IFamilyDocument hostFamilyDoc, string name, string typeName)
        {
            var hostDoc = hostFamilyDoc.AsRevitDocument().Document;
            var fs = hostDoc.Query(fec => fec.OfClass(typeof(FamilySymbol))
                                             .Cast<FamilySymbol>()
                                             .FirstOrDefault(x => x.FamilyName == name && x.Name == typeName));
            return fs == null ? null : ToRef(fs);
        }
        /// <summary>
        /// Loads the nested family into the host document, then renames the family and its first
        /// symbol and activates that symbol inside a transaction that suppresses dialogs. Returns
        /// null when the loaded family has no symbol; the family stays loaded in that case. The
        /// returned reference carries only an element id, valid in the host document.
        /// </summary>
        public FamilySymbolRef? CreateFamilySymbol(IFamilyDocument hostFamilyDoc, IFamilyDocument nestedFamilyDoc, string name, string typeName, ref Status status)
        {
            var nestedFamilyDoc2 = nestedFamilyDoc.AsRevitDocument().Document;
            var hostDoc = hostFamilyDoc.AsRevitDocument().Document;
            var family = nestedFamilyDoc2.LoadFamily(hostDoc, new SimpleFamilyLoadOptions());

            // Building the type must never prompt the user, so it runs in a suppressed transaction.
            return Transactions.RevitTransactionHelper.ExecuteSuppressedTransaction(
                _uiApplication,
                hostDoc,
                UiStrings.TransactionImportCreateFamilySymbol,
                "Create Family Symbol",
                () =>
                {
                    family.Name = Utils.SanitizeName(name);
                    // Only the first symbol id is used; any further types of the loaded family are
                    // left untouched.
                    var fsId = family.GetFamilySymbolIds().FirstOrDefault();
                    var fs = fsId != null ? hostDoc.GetElement(fsId) as FamilySymbol : null;
                    if (fs != null)
                    {
                        fs.Name = Utils.SanitizeName(typeName);

                        // Revit refuses to create instances of an inactive symbol, so it is
                        // activated here before any placement.
                        if (!fs.IsActive)
                        {
                            fs.Activate();
                        }
                    }

                    // Applied to the loaded Family element in the host document: the parameter
                    // read by the first raw id is set to 1 and the one read by the second to 0,
                    // when present and writable.
                    TurnOffAlwaysVerticalProperty(family);
                    return fs == null ? (FamilySymbolRef?)null : ToRef(fs);
                });
        }

        /// <summary>
        /// The reference stores only the numeric element id, so it is meaningful only in the
        /// document the symbol lives in; Resolve returns null once that id no longer names a
        /// FamilySymbol, which the placement methods log and treat as a failed placement.
        /// </summary>
        private static FamilySymbolRef ToRef(FamilySymbol symbol) => new FamilySymbolRef(symbol.Id.Value);
        private static FamilySymbol Resolve(Document doc, FamilySymbolRef symbolRef) => doc.GetElement(new ElementId(symbolRef.Id)) as FamilySymbol;

        public void EnsureEntityProductInformationBindings()
        {
            _sharedParameterService.EnsureBindings(_uiApplication, _activeDocument);
        }

        /// <summary>
        /// Passes no base elevation, so in the project document the level is chosen from the
        /// placement origin's Z.
        /// </summary>
        public void PlaceFamilyInstance(
            IFamilyDocument hostFamilyDoc,
            FamilySymbolRef symbolRef,
            AffineTransform3 placement,
            EntityProductInformation entityInformation,
            ref Status status)
        {
            PlaceFamilyInstanceCore(hostFamilyDoc, symbolRef, placement, entityInformation, null, out _, ref status);
        }

        /// <summary>
        /// Places one instance inside a suppressed transaction. projectInstanceId is set only when
        /// the transaction reports success and the host is the project document. When the instance
        /// still resolves after commit it is noted in the current load scope, and status becomes
        /// ErrorOccurred only when the transaction body did not succeed.
        /// </summary>
        private void PlaceFamilyInstanceCore(
            IFamilyDocument hostFamilyDoc,
            FamilySymbolRef symbolRef,
            AffineTransform3 placement,
            EntityProductInformation entityInformation,
            double? baseElevationFeet,
            out ElementId projectInstanceId,
            ref Status status)
        {
            var hostDoc = hostFamilyDoc.AsRevitDocument().Document;

            ElementId placedId = null;
            var created = Transactions.RevitTransactionHelper.ExecuteSuppressedTransaction(
                _uiApplication,
                hostDoc,
                UiStrings.TransactionImportPlaceFamilyInstance,
                "Place Family Instance",
                () =>
                {
                    // Regenerates first so the placement works on an up-to-date document after the
                    // family load and symbol activation that precede it.
                    hostDoc.Regenerate();

                    var symbol = Resolve(hostDoc, symbolRef);
                    if (symbol == null)
                    {
                        Log.Error($"Cannot place family instance: FamilySymbol {symbolRef.Id} is no longer valid in the host document.");
                        return false;
                    }

                    // A fresh cache per single placement, so a SketchPlane is created for this
                    // placement's plane.
                    var planeCache = new Dictionary<string, SketchPlane>();
                    if (!TryCreateFamilyInstanceInTransaction(hostDoc, hostFamilyDoc, symbol, placement, baseElevationFeet, planeCache, out var instanceId))
                    {
                        return false;
                    }

                    // Product information parameters are written only in the project document;
                    // instances placed inside family documents get none.
                    if (hostFamilyDoc is Model.ActiveFamilyDocument && instanceId != null)
                    {
                        EntityProductInformationParameterWriter.Apply(hostDoc, instanceId, entityInformation);
                    }

                    placedId = instanceId;
                    return true;
                });

            // placedId is assigned inside the transaction body, so it is trusted only when the
            // helper returns true.
            projectInstanceId = created ? placedId : null;

            // Only an instance that still resolves in the model is counted as created.
            if (projectInstanceId != null)
            {
                var placedInstance = hostDoc.GetElement(projectInstanceId);
                if (placedInstance != null && placedInstance.IsValidObject)
                {
                    ObjectLoadScope.Current?.NoteCreated(projectInstanceId.Value);
                }
            }

            if (!created)
            {
                status = Status.ErrorOccurred;
                return;
            }
        }

        /// <summary>
        /// Places many instances in one suppressed transaction. An empty list returns at once
        /// without touching the document or status. Entries whose symbol no longer resolves, or
        /// whose creation fails, are skipped and reported as objects not placed; entries matching
        /// an instance that existed before the import are skipped silently. Status becomes
        /// ErrorOccurred when the transaction yields nothing, or when diagnostics report that none
        /// of the placed instances survived the commit.
        /// </summary>
        public void PlaceFamilyInstancesBatch(
            IFamilyDocument hostFamilyDoc,
            IReadOnlyList<(FamilySymbolRef symbolRef, AffineTransform3 placement, EntityProductInformation entityInformation, double? baseElevationFeet, long sourceEntityId)> placements,
            ref Status status)
        {
            if (placements.Count == 0)
            {
                return;
            }

            var hostDoc = hostFamilyDoc.AsRevitDocument().Document;

            // One transaction for the whole batch instead of one per instance.
            var placedObjects = new List<(long entityId, long revitId, string name)>();
            var created = Transactions.RevitTransactionHelper.ExecuteSuppressedTransaction(
                _uiApplication,
                hostDoc,
                UiStrings.TransactionImportPlaceFamilyInstances(placements.Count),
                $"Place {placements.Count} Family Instances",
                () =>
                {
                    hostDoc.Regenerate();

                    // One cache for the whole batch, so placements lying in the same plane share a
                    // single SketchPlane instead of creating one each.
                    var planeCache = new System.Collections.Generic.Dictionary<string, Autodesk.Revit.DB.SketchPlane>();
                    int skippedCount = 0;
                    // Cleared at the start of the body, so the list only holds entries from the
                    // run of the body whose result is returned.
                    placedObjects.Clear();
                    // Returned as the transaction result; even an empty list is non-null, which
                    // the caller reads as a committed transaction.
                    var placedInstances = new List<(Autodesk.Revit.DB.ElementId instance, EntityProductInformation information)>();
                    foreach (var (symbolRef, placement, entityInformation, baseElevationFeet, sourceEntityId) in placements)
                    {
                        var symbol = Resolve(hostDoc, symbolRef);
                        if (symbol == null)
                        {
                            Log.Error($"Skipping placement: FamilySymbol {symbolRef.Id} is no longer valid in the host document.");
                            ImportDiagnostics.Current?.RecordObjectNotPlaced(sourceEntityId, entityInformation?.Name);
                            skippedCount++;
                            continue;
                        }

                        // An instance of the same type already standing at this origin before the
                        // import is not placed again.
                        var transform = placement.ToTransform(1);
                        // Matching is by symbol id and transform origin only, so an earlier
                        // instance of the same type at the same point counts as already placed
                        // whatever its rotation.
                        if (_preImportInstances.WasAlreadyPlaced(symbol.Id, transform.Origin))
                        {
                            skippedCount++;
                            continue;
                        }

                        if (!TryCreateFamilyInstanceInTransaction(hostDoc, hostFamilyDoc, symbol, placement, baseElevationFeet, planeCache, out var instanceId))
                        {
                            ImportDiagnostics.Current?.RecordObjectNotPlaced(sourceEntityId, entityInformation?.Name);
                            skippedCount++;
                            continue;
                        }

                        // A family-document host leaves instanceId null even on success, so
                        // nothing is written or recorded for such placements.
                        if (instanceId != null)
                        {
                            EntityProductInformationParameterWriter.Apply(hostDoc, instanceId, entityInformation);
                            placedInstances.Add((instanceId, entityInformation));
                            placedObjects.Add((sourceEntityId, instanceId.Value, entityInformation?.Name));
                        }
                    }
                    // Worked example: 10 placements with 2 skipped log "8/10 placed (2 skipped)".
                    Log.Info($"SketchPlane cache: {planeCache.Count} unique planes, {placements.Count - skippedCount}/{placements.Count} placed ({skippedCount} skipped).");
                    return placedInstances;
                });

            if (created == null)
            {
                // The transaction rolled back the whole batch.
                status = Status.ErrorOccurred;
                return;
            }

            // A committed transaction does not guarantee that its instances survived the commit.
            if (ImportDiagnostics.Current?.RecordRootPlacements(placedObjects, id =>
                {
                    var element = hostDoc.GetElement(new ElementId(id));
                    return element != null && element.IsValidObject;
                })
                ?? false)
            {
                Log.Warning($"[PLACE] None of the {placedObjects.Count} placed family instances survived the commit; the batch is lost.");
                status = Status.ErrorOccurred;
            }
        }

        /// <summary>
        /// Creates one instance inside a transaction the caller already opened. The SketchPlane is
        /// looked up by a key built from the placement plane and created only on a cache miss. In
        /// the project document the level is chosen, recorded and written to the schedule level; in
        /// a family document the instance is created with the family creation API and
        /// projectInstanceId stays null. Returns false only when Revit returns no instance.
        /// </summary>
        private bool TryCreateFamilyInstanceInTransaction(
            Document targetDocument,
            IFamilyDocument hostFamilyDoc,
            FamilySymbol familySymbol,
            AffineTransform3 placement,
            double? baseElevationFeet,
            Dictionary<string, SketchPlane> sketchPlaneCache,
            out ElementId projectInstanceId)
        {
            projectInstanceId = null;
            var transform = placement.ToTransform(1);
            var plane = RevitExtensions.GetPlane(transform);
            var planeKey = RevitExtensions.BuildPlaneKey(plane);
            if (!sketchPlaneCache.TryGetValue(planeKey, out var sketchPlane))
            {
                sketchPlane = SketchPlane.Create(targetDocument, plane);
                sketchPlaneCache[planeKey] = sketchPlane;
            }

            var isProjectDocument = hostFamilyDoc is Model.ActiveFamilyDocument;
            var instance = isProjectDocument
                ? targetDocument.Create.NewFamilyInstance(transform.Origin, familySymbol, sketchPlane, StructuralType.NonStructural)
                : targetDocument.FamilyCreate.NewFamilyInstance(transform.Origin, familySymbol, sketchPlane, StructuralType.NonStructural);
            if (instance == null)
            {
                Log.Error("Unable to create " + (isProjectDocument ? "family" : "nested family") + " instance");
                return false;
            }

            if (isProjectDocument)
            {
                // A given base elevation wins over the origin's Z; for example a freeform window
                // whose origin is at 10 ft but whose own lowest point is at 3 ft is given the
                // level chosen for 3 ft.
                var levelPlacement = _projectLevels.ChooseFor(baseElevationFeet ?? transform.Origin.Z);
                _projectLevels.Record(levelPlacement);
                // The level is resolved in _activeDocument; project-document hosts made by
                // GetActiveFamilyDocument wrap that same document, so the level belongs to the
                // document the instance is in.
                var level = _projectLevels.Resolve(_activeDocument, levelPlacement.Level);
                if (level != null)
                {
                    TrySetScheduleLevel(instance, level);
                }
                else
                {
                    Log.Warning("[Level] Family instance placed without schedule level: the level is not available.");
                }
                projectInstanceId = instance.Id;
            }

            return true;
        }

        /// <summary>
        /// Places an instance of a loaded symbol on a wall and reports whether it is in the model
        /// afterwards. A refusal by the orientation check and a removal by Revit during commit both
        /// return false while leaving status unchanged; only other failures set ErrorOccurred. On
        /// success the wall repository is told where the wall was cut, using the opening centre
        /// when given and the location otherwise, together with the extent corners.
        /// </summary>
        public bool PlaceWallHostedFamilyInstance(
            Wall hostWall,
            FamilySymbolRef symbolRef,
            XYZ location,
            EntityProductInformation entityInformation,
            ref Status status,
            XYZ openingCentre = null,
            HostedOpeningFrame frame = null,
            IReadOnlyList<Vector3> extentCorners = null)
        {
            // Set from inside the transaction, read once it has closed.
            string frameRefusal = null;

            var instanceId = Transactions.RevitTransactionHelper.ExecuteSuppressedTransaction(
                _uiApplication,
                _activeDocument,
                UiStrings.TransactionImportPlaceWallHostedWindow,
                "Place Wall-Hosted Window",
                () =>
                {
                    var symbol = Resolve(_activeDocument, symbolRef);
                    if (symbol == null)
                    {
                        Log.Error($"Cannot place wall-hosted family instance: FamilySymbol {symbolRef.Id} is no longer valid in the host document.");
                        return null;
                    }

                    // The instance takes the wall's own level; when the wall's LevelId resolves to
                    // no Level, the import level is used instead.
                    var level = _activeDocument.GetElement(hostWall.LevelId) as Level;
                    if (level == null)
                    {
                        level = _projectLevels.Resolve(_activeDocument, _projectLevels.ImportLevel);
                    }

                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        // The regenerate after activation lets the new instance see the activated
                        // symbol's geometry.
                        _activeDocument.Regenerate();
                    }

                    var instance = _activeDocument.Create.NewFamilyInstance(location, symbol, hostWall, level, StructuralType.NonStructural);

                    if (instance == null)
                    {
                        Log.Error("Unable to create wall-hosted window instance");
                        return null;
                    }

                    if (frame != null)
                    {
                        // The instance orientation is normalised against the wall's frame; an instance
                        // whose axes cannot be put right is removed again.
                        HostedOrientation normalised;
                        try
                        {
                            normalised = HostedInstanceOrientation.Normalize(_activeDocument, instance, frame);
                        }
                        catch (Exception ex)
                        {
                            // A check that throws is recorded as "unchecked" and the true flag
                            // keeps the instance, so an exception in the orientation check never
                            // removes an opening.
                            normalised = new HostedOrientation("unchecked", true, $"the check failed ({ex.GetType().Name}: {ex.Message})");
                        }
                        Diagnostics.HostingDiagnostics.NoteHostedFrame(normalised.Label);
                        if (!normalised.Keep)
                        {
                            frameRefusal = $"its axes do not follow wall {hostWall.Id} and no flip puts them right";
                            // The instance is deleted inside the same transaction, so the commit
                            // leaves no trace of it; frameRefusal lets the code after the
                            // transaction tell this case apart from a real failure.
                            _activeDocument.Delete(instance.Id);
                            return null;
                        }
                    }

                    if (level != null)
                    {
                        TrySetScheduleLevel(instance, level);
                    }

                    EntityProductInformationParameterWriter.Apply(_activeDocument, instance.Id, entityInformation);
                    return instance.Id;
                });

            Diagnostics.HostingDiagnostics.LogHostedPlacementResult(
                _activeDocument, hostWall, instanceId, location);

            if (instanceId == null)
            {
                if (frameRefusal != null)
                {
                    Log.Warning($"[HOST] The opening placed on wall {hostWall.Id} was not kept: {frameRefusal}.");
                    return false;
                }
                status = Status.ErrorOccurred;
                return false;
            }

            // Revit may remove an instance that fails the host's checks during the commit.
            if (!(_activeDocument.GetElement(instanceId) is FamilyInstance))
            {
                Log.Warning($"The opening placed on wall {hostWall.Id} at " +
                            $"({location.X:F3}, {location.Y:F3}, {location.Z:F3}) was removed by Revit during the " +
                            $"transaction and is not in the model.");
                return false;
            }

            _wallRepository.NoteWallCutByHostedFamily(hostWall.Id, openingCentre ?? location, extentCorners);
            ObjectLoadScope.Current?.NoteCreated(instanceId.Value);
            return true;
        }

        /// <summary>
        /// Deletes the whole family of the symbol, not only that type, inside a suppressed
        /// transaction. When the symbol or its family no longer resolves nothing is deleted. Any
        /// exception is logged as a warning and swallowed, so this clean-up never turns a failed
        /// placement into an import failure.
        /// </summary>
        private void RemoveUnusedFamily(FamilySymbolRef symbolRef)
        {
            // The family loaded for a failed placement is removed from the project again.
            try
            {
                Transactions.RevitTransactionHelper.ExecuteSuppressedTransaction(
                    _uiApplication,
                    _activeDocument,
                    UiStrings.TransactionImportPlaceWallHostedWindow,
                    "Remove unused hosted family",
                    () =>
                    {
                        var family = Resolve(_activeDocument, symbolRef)?.Family;
                        if (family == null || !family.IsValidObject)
                        {
                            return false;
                        }
                        _activeDocument.Delete(family.Id);
                        return true;
                    });
            }
            catch (Exception ex)
            {
                Log.Warning("Could not remove the unused family after a failed hosted placement: " + ex.Message);
            }
        }

        /// <summary>
        /// This method and the solid and freeform methods after it forward their arguments
        /// unchanged to the shared brep builder; the ref Status is passed through, so that builder
        /// decides when status changes.
        /// </summary>
        public IReadOnlyList<ISolidGeometry> CreateSolidsForFaces(
            List<Face> faces,
            AffineTransform3 placement,
            double scaleFactor,
            double shortCurveTolerance,
            ref Status status)
        {
            return _brepRepository.CreateSolidsForFaces(faces, placement, scaleFactor, shortCurveTolerance, ref status);
        }

        public void CreateSolidForLines(
            IFamilyDocument document,
            AffineTransform3 placement,
            List<Segment3> lines,
            string progressMessage,
            ref Status status)
        {
            _brepRepository.CreateSolidForLines(document, placement, lines, progressMessage, ref status);
        }

        public void CreateSolidForArcs(
            IFamilyDocument document,
            AffineTransform3 placement,
            List<Arc3> arcs,
            string progressMessage,
            ref Status status)
        {
            _brepRepository.CreateSolidForArcs(document, placement, arcs, progressMessage, ref status);
        }

        public ISolidGeometry CreateSolidForSweptDisks(
            List<SweptDiskSolid> sweptDisks,
            AffineTransform3 placement,
            double scaleFactor,
            ref Status status)
        {
            return _brepRepository.CreateSolidForSweptDisks(sweptDisks, placement, scaleFactor, ref status);
        }

        public void CreateFreeform(IFamilyDocument familyDocument, ISolidGeometry solid, string layer, Material material, ref Status status)
        {
            _brepRepository.CreateFreeform(familyDocument, solid, layer, material, ref status);
        }

        /// <summary>
        /// Builds the mesh shape inside the given family document through the mesh builder; unlike
        /// CreateMeshDirectShapes there is no type memoization on this path.
        /// </summary>
        public bool CreateMeshDirectShape(IFamilyDocument familyDoc, Entity entity, ref Status status)
        {
            return _meshShapeRepository.CreateMeshDirectShape(familyDoc, entity, ref status);
        }

        public bool CreateTexturedShell(IFamilyDocument familyDoc, FacetedBRepWithTexture geometry, ref Status status)
        {
            return _meshShapeRepository.CreateTexturedShellDirectShape(familyDoc, geometry, ref status);
        }

        /// <summary>
        /// Creates a DirectShape instance in the project from a memoized or newly built
        /// DirectShapeType, inside one transaction with Revit dialogs suppressed. False means no
        /// instance was kept (no geometry, every object rejected, a failed commit or an exception),
        /// and the log messages name a FreeForm family as the other route. On success the type is
        /// memoized under typeKey, status is raised to the build status, losses are recorded and
        /// the new element id is reported to diagnostics.
        /// </summary>
        public bool CreateMeshDirectShapes(Entity entity, string typeName, string typeKey, long? categoryOverride, ref Status status)
        {
            var buildStatus = Status.Succeeded;
            var losses = new MeshShapeRepository.MeshBuildLosses();
            long? producedElementId = null;
            (ElementId Shape, ElementId Category, string LibraryName) shapeType;
            // Suppression is enabled before the transaction starts and disabled in finally, so it
            // is switched off again on every exit path.
            var suppression = new Transactions.RevitDialogSuppressionHandler(_uiApplication);
            using var transaction = Transactions.RevitTransactionHelper.CreateSuppressedTransaction(_activeDocument, UiStrings.TransactionImportCreateMesh(entity.Name));
            try
            {
                suppression.EnableSuppression();
                transaction.Start();

                if (!TryResolveMeshType(entity, typeName, typeKey, categoryOverride, ref buildStatus, losses, out shapeType))
                {
                    // Rolling back here also removes a DirectShapeType created before all of its
                    // geometry was rejected.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                    return false;
                }

                // The instance is created from the library key under which the type was
                // registered, and placed by the entity's global placement.
                var shape = DirectShape.CreateElementInstance(_activeDocument, shapeType.Shape, shapeType.Category, shapeType.LibraryName, entity.GlobalPlacement.ToTransform(1));
                shape.SetTypeId(shapeType.Shape);
                shape.SetName(entity.Name);
                producedElementId = shape.Id.Value;

                EntityProductInformationParameterWriter.Apply(shape, entity.EntityInformation);

                // A commit can fail without throwing; the type is then not memoized, because its
                // ids were rolled back with the transaction.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    Log.Warning($"mesh transaction rolled back for '{entity.Name}' - using a FreeForm family");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"mesh DirectShape failed for '{entity.Name}'", ex);
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                return false;
            }
            finally
            {
                suppression.DisableSuppression();
            }

            // Written only after a successful commit, so the cache never holds a type that was
            // rolled back; a second entity with the same type key then reuses the stored ids and
            // only a new instance is created.
            _meshTypeCache[typeKey] = shapeType;
            // Status is only ever raised, never lowered: it takes buildStatus only when that is
            // the larger enum value. When the type came from the cache, buildStatus stays
            // Succeeded and the losses stay empty.
            if (buildStatus > status)
            {
                status = buildStatus;
            }
            MeshShapeRepository.RecordLosses(entity, losses, buildStatus);

            if (producedElementId.HasValue)
            {
                ImportDiagnostics.Current?.RecordObjectElements(entity.Id, new[] { producedElementId.Value });
            }

            return true;
        }

        /// <summary>
        /// Resolves the memoized mesh Type for this import run or builds and memoizes
        /// one. A failed build memoizes nothing, so the next mesh with the same key
        /// builds again.
        /// </summary>
        private bool TryResolveMeshType(
            Entity entity,
            string typeName,
            string typeKey,
            long? categoryOverride,
            ref Status buildStatus,
            MeshShapeRepository.MeshBuildLosses losses,
            out (ElementId Shape, ElementId Category, string LibraryName) shapeType)
        {
            if (_meshTypeCache.TryGetValue(typeKey, out shapeType))
            {
                return true;
            }

            // The run id makes the library key unique per run, so library entries registered by
            // another repository instance do not collide with this run's keys.
            var libraryKey = typeKey + "_" + _meshImportRunId;
            var created = CreateMeshDirectShapeType(entity, typeName, libraryKey, categoryOverride, ref buildStatus, losses);
            if (!created.HasValue)
            {
                return false;
            }

            shapeType = (created.Value.Shape, created.Value.Category, libraryKey);
            return true;
        }

        /// <summary>
        /// Chooses the category (explicit override, then the IFC class mapping, then Generic
        /// Model), falling back to Generic Model when DirectShape does not accept it. It builds the
        /// mesh geometry, creates a uniquely named DirectShapeType and keeps only the objects the
        /// type accepts. The type is registered in the DirectShapeLibrary under libraryKey. Returns
        /// null when no geometry remains, which the caller answers by rolling back its transaction.
        /// </summary>
        private (ElementId Shape, ElementId Category)? CreateMeshDirectShapeType(
            Entity entity,
            string typeName,
            string libraryKey,
            long? categoryOverride,
            ref Status buildStatus,
            MeshShapeRepository.MeshBuildLosses losses)
        {
            var category = categoryOverride != null
                ? (BuiltInCategory)categoryOverride.Value
                : (RevitUtils.FindBuiltinCategory(entity.IfcClassName) ?? BuiltInCategory.OST_GenericModel);

            if (!DirectShape.IsValidCategoryId(new ElementId(category), _activeDocument))
            {
                Log.Warning($"category {category} is not valid for DirectShape - using GenericModel for '{entity.Name}'");
                category = BuiltInCategory.OST_GenericModel;
            }

            var categoryId = new ElementId(category);
            var geometry = _meshShapeRepository.BuildShape(_activeDocument, category, entity.Name, entity, ref buildStatus, losses);
            if (geometry.Count == 0)
            {
                Log.Warning($"no mesh geometry produced for '{entity.Name}' - using a FreeForm family");
                return null;
            }

            // Uniqueness is checked among existing DirectShapeType names, so two distinct type
            // keys with the same type name still get distinct Revit names.
            var uniqueName = RevitUtils.GetUniqueName(_activeDocument, typeName, typeof(DirectShapeType));
            var shapeType = DirectShapeType.Create(_activeDocument, uniqueName, categoryId);
            if (!shapeType.IsValidShape(geometry))
            {
                // Each object is tested on its own, so only the rejected ones are dropped; for
                // example with 5 objects of which 2 are rejected, dropped is 2, 3 objects are kept
                // and buildStatus becomes ErrorOccurred.
                var dropped = geometry.RemoveAll(o => !shapeType.IsValidShape(new List<GeometryObject> { o }));
                Log.Warning($"'{entity.Name}': DirectShape rejected {dropped} geometry object(s)");
                buildStatus = Status.ErrorOccurred;
                if (geometry.Count == 0)
                {
                    return null;
                }
            }

            shapeType.SetShape(geometry);
            DirectShapeLibrary.GetDirectShapeLibrary(_activeDocument).AddDefinitionType(libraryKey, shapeType.Id);
            return (shapeType.Id, categoryId);
        }

        public WallBuildOutcome CreateWallGeometry(
            WallSegment segment,
            Material material,
            AffineTransform3 placement,
            Material exteriorFinishMaterial,
            Material interiorFinishMaterial,
            bool isSeparateLayer,
            bool isSingleFaceGeometry,
            List<Vector3> singleFaceOuterBoundary,
            EntityProductInformation entityInformation,
            string preferredTypeName,
            ref Status status)
        {
            return _wallRepository.CreateWallGeometry(
                segment,
                material,
                placement,
                exteriorFinishMaterial,
                interiorFinishMaterial,
                isSeparateLayer,
                isSingleFaceGeometry,
                singleFaceOuterBoundary,
                entityInformation,
                preferredTypeName,
                ref status);
        }

        /// <summary>
        /// True only when the id resolves in the project document to an element that is still
        /// valid; an id that resolves to nothing gives false.
        /// </summary>
        public bool ElementExists(long elementId)
        {
            var element = _activeDocument.GetElement(new ElementId(elementId));
            return element != null && element.IsValidObject;
        }

        public void RemoveWalls(IReadOnlyCollection<long> wallIds)
        {
            _wallRepository.RemoveWalls(wallIds);
        }

        public void CreateWallOpeningsForUnmatchedHoles(ref Status status)
        {
            _wallRepository.CreateWallOpeningsForUnmatchedHoles(ref status);
        }

        public bool TryFindHostWallForWindow(
            List<Vector3> boundary,
            AffineTransform3 globalPlacement,
            Vector3 centroid,
            out Wall hostWall,
            out XYZ insertionPoint,
            out WallSegment wallSegment,
            out (List<Vector3> exterior, List<Vector3> interior) holeBoundary,
            out AffineTransform3? affineTransform3,
            IReadOnlyList<Vector3> elementExtents = null,
            IReadOnlyList<Vector3> openingExtent = null)
        {
            return _windowRepository.TryFindHostWall(boundary, globalPlacement, centroid, out hostWall, out insertionPoint, out wallSegment, out holeBoundary, out affineTransform3, elementExtents, openingExtent);
        }

        public void CreateFloorGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, string preferredTypeName, ref Status status)
        {
            _floorRepository.CreateFloorGeometry(
                segment, material, placement,
                entityInformation,
                preferredTypeName,
                ref status);
        }

        public void CreateCeilingGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, ref Status status)
        {
            _ceilingRepository.CreateCeilingGeometry(
                segment, material, placement,
                entityInformation,
                ref status);
        }

        public RoofBuildResult TryCreateRoof(RoofBuildRequest request)
        {
            return _roofRepository.TryCreateRoof(request);
        }

        /// <summary>
        /// Fits the walls to the roofs as they ended up in the model. Called once every
        /// roof exists, because the fit depends on the final pitch of the roof over a wall.
        /// </summary>
        public void FitWallsToRoofs(IProgressReporter progressReporter)
        {
            // The walls to fit and the native roof ids are read from the two repositories when
            // this runs, so walls or roofs created afterwards are not fitted.
            new FamilyRepository.WallRoofFitter(_activeDocument, _uiApplication)
                .Run(_wallRepository.WallsToFit, _roofRepository.NativeRoofIds, progressReporter);
        }

        public long? CreateCurtainWallGeometry(CurtainWallSegment segment, Material panelMaterial, Material mullionMaterial, CurtainWallPieceGrid grid, AffineTransform3 placement, EntityProductInformation entityInformation, string preferredTypeName, ref Status status)
        {
            return _curtainWallRepository.CreateCurtainWallGeometry(
                segment, panelMaterial, mullionMaterial, grid,
                placement,
                entityInformation,
                preferredTypeName,
                ref status);
        }

        public void RemoveCurtainWalls(IReadOnlyCollection<long> wallIds)
        {
            _curtainWallRepository.RemoveCurtainWalls(wallIds);
        }

        /// <summary>
        /// Runs the window core inside the shared audit envelope; the lambda spells out its
        /// parameter types because the delegate takes Status by reference.
        /// </summary>
        public void CreateWindowGeometry(
            WindowElement window,
            IProgressReporter progressReporter,
            string progressMessage,
            ref Status status)
        {
            RunAuditedOpening("Window", window.Id, window.Name,
                (OpeningAudit audit, ref Status s) => CreateWindowGeometryCore(window, progressReporter, progressMessage, audit, ref s),
                ref status);
        }

        /// <summary>
        /// Chooses how a window enters the model. With no geometry nothing is placed. Without
        /// native geometry, or when the window lies in a roof opening, it is placed freeform.
        /// Otherwise a host wall is looked up; when one is found a wall-hosted family is built and
        /// placed, and if that fails for any reason other than a missing template the window falls
        /// back to freeform. A missing template escapes to RunAuditedOpening, which records the
        /// window as lost and rethrows.
        /// </summary>
        private void CreateWindowGeometryCore(
            WindowElement window,
            IProgressReporter progressReporter,
            string progressMessage,
            OpeningAudit audit,
            ref Status status)
        {
            var globalPlacement = window.GlobalPlacement;
            // Extent and corners are stored before any early return, so every audit carries them
            // whatever the outcome.
            audit.Extent = OpeningQuery.WorldExtent(window.CombinedBoundingBox, globalPlacement);
            audit.ExtentCorners = OpeningQuery.WorldCorners(window.CombinedBoundingBox, globalPlacement);

            if (window.Geometries.Count == 0)
            {
                // The source object has no shape, so there is nothing to place.
                Diagnostics.HostingDiagnostics.NoteSkipped(audit, "the source has no geometry for this window");
                Log.Info($"[HOST] Window '{window.Name}': the source has no geometry for it, so nothing is placed");
                return;
            }

            // The window's own box comes from its geometries alone, unlike the combined bounding
            // box; with no box the own corners stay null.
            var ownBox = OpeningQuery.OwnBox(window.Geometries);
            audit.OwnExtentCorners = ownBox.HasValue ? OpeningQuery.WorldCorners(ownBox.Value, globalPlacement) : null;

            // Only the first native geometry drives the host search; all geometries are still
            // built into the family below.
            var nativeGeometry = window.Geometries.FirstOrDefault(g => g.Segment.RevitGeometryType == RevitGeometryType.NativeGeometry);

            if (nativeGeometry == null)
            {
                audit.Outcome = "freeform";
                audit.Note = "no native geometry, so no host is looked up";
                PlaceWindowFreeform(window, audit, progressReporter, progressMessage, "Successfully placed window family instance at origin", ref status);
                return;
            }

            // A window lying in a roof opening is not hosted by a wall.
            var exemptRoof = window.RoofOpeningHost;
            if (exemptRoof != null)
            {
                Log.Info($"[HOST] Window '{window.Name}': it lies in an opening of roof '{exemptRoof}', so no host wall is looked up; placing it freeform");
                audit.Outcome = "freeform";
                audit.Note = $"lies in an opening of roof '{exemptRoof}', so no host wall is looked up";
                PlaceWindowFreeform(window, audit, progressReporter, progressMessage, "Successfully placed window family instance in active document", ref status);
                return;
            }

            var nativeSegment = nativeGeometry.Segment;
            var localPlacement = nativeGeometry.LocalPlacement;
            audit.NativePlacementIsIdentity = OpeningQuery.IsIdentity(localPlacement);

            // The query carries the native boundary, its centre and the extent corners in entity
            // space; the host search and the diagnostics both work from it.
            var query = OpeningQuery.Build(nativeSegment.Boundary, localPlacement, window.CombinedBoundingBox, ownBox);

            var foundHost = false;
            Wall hostWall = null;
            XYZ insertionPoint = null;
            WallSegment wallSegment = null;
            (List<Vector3> exterior, List<Vector3> interior) holeBoundary = default;
            AffineTransform3? wallTransform = null;
            try
            {
                foundHost = TryFindHostWallForWindow(query.BoundaryInEntitySpace, globalPlacement, query.CentreInEntitySpace, out hostWall, out insertionPoint, out wallSegment, out holeBoundary, out wallTransform,
                    query.ExtentCornersInEntitySpace, query.OwnExtentCornersInEntitySpace);
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException ex)
            {
                Log.Warning($"TryFindHostWall failed with InvalidObjectException for window '{window.Name}': {ex.Message}");
                foundHost = false;
            }

            var worldBoundary = Geometry3D.Transform(query.BoundaryInEntitySpace, globalPlacement);
            Diagnostics.HostingDiagnostics.LogOpeningLookup(
                "Window", window.Name, worldBoundary,
                Geometry3D.Tranform(query.CentreInEntitySpace, globalPlacement),
                foundHost, hostWall?.Id, _documentWallLookup.Candidates);

            // All four outputs must be present; a reported host with any of them missing still
            // ends on the freeform path.
            if (foundHost && wallSegment != null && wallTransform != null && holeBoundary.exterior != null)
            {
                Diagnostics.HostingDiagnostics.NoteHost(hostWall, holeBoundary.exterior);

                progressReporter.SetProgressMessage(UiStrings.ProgressStepCreatingWallHostedWindow(progressMessage));

                // Eight hex digits of a fresh GUID keep the family name unique, for example
                // "Window_W1_" followed by eight digits.
                var nestedFamilyName = $"Window_{window.Name}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                var nestedTypeName = $"{nestedFamilyName}_Native_Type";
                IFamilyDocument nestedFamilyDoc = null;
                string failureNote = null;
                try
                {
                    nestedFamilyDoc = NewFamilyDocument(nestedFamilyName, window.IfcClassName);
                    // Windows pass the sill reading, the audit and the host wall's level
                    // elevation, so the family's default sill height can be set; doors pass none
                    // of these.
                    CleanFamilyDocument(nestedFamilyDoc, wallSegment, wallTransform.Value, holeBoundary.exterior, GeometryType.Window, window.SillHeight, audit, HostLevelElevation(hostWall));

                    foreach (var geomData in window.Geometries)
                    {
                        var seg = geomData.Segment;
                        var boundary = Geometry3D.Transform(Geometry3D.Transform(seg.Boundary, geomData.LocalPlacement), globalPlacement);
                        var mat = geomData.Material ?? Material.GetDefault();
                        CreateWindowAsNativeGeometry(nestedFamilyDoc, nestedFamilyName, nestedTypeName, geomData.Layer, seg, mat, geomData.LocalPlacement, globalPlacement, geomData.ScaleFactor,
                                                      hostWall, insertionPoint, wallSegment, wallTransform.Value, boundary, progressMessage, ref status);
                    }

                    // FinalizeWindowFamily closes the family document itself, whether or not the
                    // placement survives.
                    if (FinalizeWindowFamily(nestedFamilyDoc, nestedFamilyName, nestedTypeName, hostWall, insertionPoint, worldBoundary, window.EntityInformation, audit, ref status))
                    {
                        audit.Outcome = "hosted";
                        return;
                    }

                    failureNote = $"the hosted placement in wall {hostWall?.Id} did not survive";
                }
                catch (Exception ex) when (ex is not FamilyTemplateMissingException)
                {
                    failureNote = $"the hosted family could not be built ({ex.GetType().Name}: {ex.Message})";
                    // Closes the half-built document without saving; a null document, from an
                    // exception inside NewFamilyDocument, is tolerated.
                    CloseFamilyDocumentQuietly(nestedFamilyDoc);
                }

                Log.Warning($"[HOST] Window '{window.Name}': {failureNote}; placing it freeform at its source position instead");
                Diagnostics.HostingDiagnostics.NoteFallback(audit, failureNote);
                PlaceWindowFreeform(window, audit, progressReporter, progressMessage, "Successfully placed window family instance in active document", ref status);
                return;
            }

            audit.Outcome = "freeform";
            audit.Note = "no wall can host it";
            PlaceWindowFreeform(window, audit, progressReporter, progressMessage, "Successfully placed window family instance in active document", ref status);
        }

        /// <summary>
        /// Records an opening whose freeform placement left nothing in the model as lost.
        /// </summary>
        private static void FinishFreeformPlacement(bool placed, OpeningAudit audit)
        {
            if (placed)
            {
                return;
            }
            Diagnostics.HostingDiagnostics.NoteLost(audit, null);
            Log.Warning($"[HOST] {audit.Kind} '{audit.Name}': the freeform placement left nothing in the model; the element is lost");
        }

        /// <summary>
        /// Returns the instance id only when it still resolves to a family instance in the
        /// model; Revit may discard an instance inside the transaction and hand back an id
        /// that no longer resolves.
        /// </summary>
        private ElementId KeepIfInModel(ElementId instanceId, OpeningAudit audit)
        {
            // A null id means nothing was placed; a non-null id that no longer resolves to a
            // FamilyInstance is logged and also reported as null.
            if (instanceId == null)
            {
                return null;
            }
            if (_activeDocument.GetElement(instanceId) is FamilyInstance)
            {
                return instanceId;
            }
            Log.Warning($"[HOST] {audit.Kind} '{audit.Name}': the freeform instance {instanceId} was discarded by Revit during the transaction and is not in the model");
            return null;
        }

        /// <summary>
        /// Creates the family document for a freeform window or door and sets its category.
        /// On failure the half-built document is closed without saving.
        /// </summary>
        private IFamilyDocument NewFreeformFamilyDocument(
            string kind,
            IElement element,
            long? categoryOverride,
            string familyName)
        {
            var nestedFamilyDoc = NewFamilyDocument(familyName);
            try
            {
                using (var transaction = StartNewTransaction($"Create family for {kind} '{element.Name}'", nestedFamilyDoc))
                {
                    try
                    {
                        SetCategory(nestedFamilyDoc, element.IfcClassName, familyName, categoryOverride);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch
            {
                CloseFamilyDocumentQuietly(nestedFamilyDoc);
                throw;
            }

            return nestedFamilyDoc;
        }

        /// <summary>
        /// Close(false) discards unsaved changes; a failure to close is only logged, so it never
        /// replaces the exception that led here.
        /// </summary>
        private static void CloseFamilyDocumentQuietly(IFamilyDocument familyDoc)
        {
            if (familyDoc == null)
            {
                return;
            }
            try
            {
                familyDoc.Close(false);
            }
            catch (Exception ex)
            {
                Log.Warning("Could not close the family document after a failure: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a freeform family from every geometry of the window, loads it into the project
        /// and places one instance at the window's global placement. The level is chosen from the
        /// window's own lowest point. The family document is closed in finally, and the outcome is
        /// recorded even when no instance survives.
        /// </summary>
        private void PlaceWindowFreeform(WindowElement window, OpeningAudit audit, IProgressReporter progressReporter, string progressMessage, string successLog, ref Status status)
        {
            var transform = window.GlobalPlacement;

            // A sill height from the source is not applied to a freeform window.
            if (window.SillHeight.Feet is { } freeformSill)
            {
                // The value is shown in millimetres by multiplying the foot value by
                // UnitConversion.MillimetresPerFoot.
                Log.Warning($"[SILL] Window '{window.Name}': the source gives a Sill Height of {freeformSill * UnitConversion.MillimetresPerFoot:F0}mm, but the window is placed freeform at its source position, so the value is not applied");
            }

            progressReporter.SetProgressMessage(UiStrings.ProgressStepCreatingFreeformWindow(progressMessage));

            var nestedFamilyName = $"Window_{window.Name}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            var nestedTypeName = $"{nestedFamilyName}_FreeForm_Type";

            var nestedFamilyDoc = NewFreeformFamilyDocument("window", window, window.RevitCategoryOverride, nestedFamilyName);
            ElementId instanceId = null;
            try
            {
                // Each geometry is built in its own transaction; one that fails sets status to
                // ErrorOccurred but does not stop the remaining geometries or the placement.
                foreach (var geomData in window.Geometries)
                {
                    var seg = geomData.Segment;
                    var mat = geomData.Material ?? Material.GetDefault();
                    CreateWindowGeometryAsFreeForm(nestedFamilyDoc, nestedFamilyName, nestedTypeName, geomData.Layer, seg, mat, geomData.LocalPlacement, geomData.ScaleFactor, progressMessage, ref status);
                }

                var activeFamilyDoc = GetActiveFamilyDocument();
                var symbolRef = CreateFamilySymbol(activeFamilyDoc, nestedFamilyDoc, nestedFamilyName, nestedTypeName, ref status);
                if (symbolRef.HasValue)
                {
                    // The level is chosen from the element's own lowest point.
                    PlaceFamilyInstanceCore(activeFamilyDoc, symbolRef.Value, transform, window.EntityInformation,
                                            ElementElevation.OwnLowestZ(window),
                                            out instanceId, ref status);
                    instanceId = KeepIfInModel(instanceId, audit);
                }
            }
            finally
            {
                // The family has already been loaded into the project at this point, so the family
                // document can be closed without saving.
                nestedFamilyDoc?.Close(false);
            }
            // Receives null when no instance survived, so the diagnostics see the lost case too.
            Diagnostics.HostingDiagnostics.RecordFreeformPlacement(_activeDocument, instanceId);
            FinishFreeformPlacement(instanceId != null, audit);
        }

        /// <summary>
        /// For windows the local and global placements are combined into the solid placement and
        /// the child instance is placed at identity in the opening family; doors instead keep the
        /// local placement for the solid and place the child at the global placement.
        /// </summary>
        private void CreateWindowAsNativeGeometry(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            string layerName,
            Segment segment,
            Material instanceMaterial,
            AffineTransform3 localPlacement,
            AffineTransform3 globalPlacement,
            double scaleFactor,
            Wall hostWall,
            XYZ insertionPoint,
            WallSegment wallSegment,
            AffineTransform3 affineTransform3,
            List<Vector3> boundary,
            string progressMessage,
            ref Status status)
        {
            CreateNativeOpeningChildGeometry(
                familyDoc,
                familyName,
                typeName,
                layerName,
                segment,
                instanceMaterial,
                Transform3Factory.Combine(localPlacement, globalPlacement),
                AffineTransform3.Identity,
                scaleFactor,
                false,
                (List<Face> faces, Material material, AffineTransform3 placement, double sf, ref Status st) =>
                    _windowRepository.CreateSolidsForWindowFaces(faces, material, placement, sf, ref st),
                ref status);
        }

        /// <summary>
        /// Thin window wrapper; the shared finalizer does the origin, loading, hosted placement and
        /// clean-up.
        /// </summary>
        private bool FinalizeWindowFamily(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            Wall hostWall,
            XYZ insertionPoint,
            List<Vector3> boundary,
            EntityProductInformation entityInformation,
            OpeningAudit audit,
            ref Status status)
        {
            return FinalizeWallHostedOpeningFamily(
                familyDoc,
                familyName,
                typeName,
                hostWall,
                insertionPoint,
                boundary,
                "Window",
                entityInformation,
                audit,
                ref status);
        }

        private void CreateWindowGeometryAsFreeForm(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            string layerName,
            Segment segment,
            Material instanceMaterial,
            AffineTransform3 localPlacement,
            double scaleFactor,
            string progressMessage,
            ref Status status)
        {
            CreateOpeningGeometryAsFreeFormCore(
                familyDoc,
                familyName,
                typeName,
                layerName,
                segment,
                instanceMaterial,
                localPlacement,
                scaleFactor,
                false,
                (List<Face> faces, Material material, AffineTransform3 placement, double sf, ref Status st) =>
                    _windowRepository.CreateSolidsForWindowFaces(faces, material, placement, sf, ref st),
                ref status);
        }

        /// <summary>
        /// Runs the door core inside the same audit envelope as windows.
        /// </summary>
        public void CreateDoorGeometry(
            DoorElement door,
            IProgressReporter progressReporter,
            string progressMessage,
            ref Status status)
        {
            RunAuditedOpening("Door", door.Id, door.Name,
                (OpeningAudit audit, ref Status s) => CreateDoorGeometryCore(door, progressReporter, progressMessage, audit, ref s),
                ref status);
        }

        /// <summary>
        /// Follows the window core with three differences: a door with no native geometry is
        /// skipped rather than placed freeform, there is no roof-opening exemption, and the hosted
        /// template gets no sill data. A host found with all its outputs leads to the hosted
        /// family, with a freeform fallback when that fails; no host leads straight to freeform.
        /// </summary>
        private void CreateDoorGeometryCore(
            DoorElement door,
            IProgressReporter progressReporter,
            string progressMessage,
            OpeningAudit audit,
            ref Status status)
        {
            var globalPlacement = door.GlobalPlacement;
            audit.Extent = OpeningQuery.WorldExtent(door.CombinedBoundingBox, globalPlacement);
            audit.ExtentCorners = OpeningQuery.WorldCorners(door.CombinedBoundingBox, globalPlacement);

            if (door.Geometries.Count == 0)
            {
                // The source declared this door with no shape, so nothing is placed.
                Diagnostics.HostingDiagnostics.NoteSkipped(audit, "the source has no geometry for this door");
                Log.Info($"[HOST] Door '{door.Name}': the source has no geometry for it, so nothing is placed");
                return;
            }

            var nativeGeometry = door.Geometries.FirstOrDefault(g => g.Segment.RevitGeometryType == RevitGeometryType.NativeGeometry);

            if (nativeGeometry == null)
            {
                Diagnostics.HostingDiagnostics.NoteSkipped(audit, "no native geometry");
                return;
            }

            var nativeSegment = nativeGeometry.Segment;
            var localPlacement = nativeGeometry.LocalPlacement;
            audit.NativePlacementIsIdentity = OpeningQuery.IsIdentity(localPlacement);

            // The query is built without an own box, and the host search receives only the
            // combined extent corners.
            var query = OpeningQuery.Build(nativeSegment.Boundary, localPlacement, door.CombinedBoundingBox);

            var foundHost = false;
            Wall hostWall = null;
            XYZ insertionPoint = null;
            WallSegment wallSegment = null;
            (List<Vector3> exterior, List<Vector3> interior) holeBoundary = default;
            AffineTransform3? wallTransform = null;
            try
            {
                foundHost = TryFindHostWallForDoor(query.BoundaryInEntitySpace, globalPlacement, query.CentreInEntitySpace, out hostWall, out insertionPoint, out wallSegment, out holeBoundary, out wallTransform, query.ExtentCornersInEntitySpace);
            }
            catch (Autodesk.Revit.Exceptions.InvalidObjectException ex)
            {
                Log.Warning($"TryFindHostWallForDoor failed with InvalidObjectException for door '{door.Name}': {ex.Message}");
                foundHost = false;
            }

            var worldBoundary = Geometry3D.Transform(query.BoundaryInEntitySpace, globalPlacement);
            Diagnostics.HostingDiagnostics.LogOpeningLookup(
                "Door", door.Name, worldBoundary,
                Geometry3D.Tranform(query.CentreInEntitySpace, globalPlacement),
                foundHost, hostWall?.Id, _documentWallLookup.Candidates);

            if (foundHost && wallSegment != null && wallTransform != null && holeBoundary.exterior != null)
            {
                Diagnostics.HostingDiagnostics.NoteHost(hostWall, holeBoundary.exterior);

                progressReporter.SetProgressMessage(UiStrings.ProgressStepCreatingWallHostedDoor(progressMessage));

                var nestedFamilyName = $"Door_{door.Name}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                var nestedTypeName = $"{nestedFamilyName}_Native_Type";
                IFamilyDocument nestedFamilyDoc = null;
                string failureNote = null;
                try
                {
                    nestedFamilyDoc = NewFamilyDocument(nestedFamilyName, door.IfcClassName);
                    // No sill reading, audit or level elevation is passed, so the sill parameter
                    // block in UpdateHostWallAndCreateOpening does not run for doors.
                    CleanFamilyDocument(nestedFamilyDoc, wallSegment, wallTransform.Value, holeBoundary.exterior, GeometryType.Door);

                    foreach (var geomData in door.Geometries)
                    {
                        var seg = geomData.Segment;
                        var boundary = Geometry3D.Transform(Geometry3D.Transform(seg.Boundary, geomData.LocalPlacement), globalPlacement);
                        var mat = geomData.Material ?? Material.GetDefault();
                        CreateDoorAsNativeGeometry(nestedFamilyDoc, nestedFamilyName, nestedTypeName, geomData.Layer, seg, mat, geomData.LocalPlacement, globalPlacement, geomData.ScaleFactor,
                                                    hostWall, insertionPoint, wallSegment, wallTransform.Value, boundary, progressMessage, ref status);
                    }

                    if (FinalizeDoorFamily(nestedFamilyDoc, nestedFamilyName, nestedTypeName, hostWall, insertionPoint, worldBoundary, door.EntityInformation, audit, ref status))
                    {
                        audit.Outcome = "hosted";
                        return;
                    }

                    failureNote = $"the hosted placement in wall {hostWall?.Id} did not survive";
                }
                catch (Exception ex) when (ex is not FamilyTemplateMissingException)
                {
                    failureNote = $"the hosted family could not be built ({ex.GetType().Name}: {ex.Message})";
                    CloseFamilyDocumentQuietly(nestedFamilyDoc);
                }

                Log.Warning($"[HOST] Door '{door.Name}': {failureNote}; placing it freeform at its source position instead");
                Diagnostics.HostingDiagnostics.NoteFallback(audit, failureNote);
                PlaceDoorFreeform(door, audit, progressReporter, progressMessage, ref status);
                return;
            }

            audit.Outcome = "freeform";
            audit.Note = "no wall can host it";
            PlaceDoorFreeform(door, audit, progressReporter, progressMessage, ref status);
        }

        /// <summary>
        /// Same steps as PlaceWindowFreeform except for the sill warning, which doors do not have;
        /// the level is chosen from the door's own lowest point.
        /// </summary>
        private void PlaceDoorFreeform(DoorElement door, OpeningAudit audit, IProgressReporter progressReporter, string progressMessage, ref Status status)
        {
            var transform = door.GlobalPlacement;

            progressReporter.SetProgressMessage(UiStrings.ProgressStepCreatingFreeformDoor(progressMessage));

            var nestedFamilyName = $"Door_{door.Name}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            var nestedTypeName = $"{nestedFamilyName}_FreeForm_Type";

            var nestedFamilyDoc = NewFreeformFamilyDocument("door", door, door.RevitCategoryOverride, nestedFamilyName);
            ElementId instanceId = null;
            try
            {
                foreach (var geomData in door.Geometries)
                {
                    var seg = geomData.Segment;
                    var mat = geomData.Material ?? Material.GetDefault();
                    CreateDoorGeometryAsFreeForm(nestedFamilyDoc, nestedFamilyName, nestedTypeName, geomData.Layer, seg, mat, geomData.LocalPlacement, geomData.ScaleFactor, progressMessage, ref status);
                }

                var activeFamilyDoc = GetActiveFamilyDocument();
                var symbolRef = CreateFamilySymbol(activeFamilyDoc, nestedFamilyDoc, nestedFamilyName, nestedTypeName, ref status);
                if (symbolRef.HasValue)
                {
                    // The level is chosen from the element's own lowest point.
                    PlaceFamilyInstanceCore(activeFamilyDoc, symbolRef.Value, transform, door.EntityInformation,
                                            ElementElevation.OwnLowestZ(door),
                                            out instanceId, ref status);
                    instanceId = KeepIfInModel(instanceId, audit);
                }
            }
            finally
            {
                nestedFamilyDoc?.Close(false);
            }
            Diagnostics.HostingDiagnostics.RecordFreeformPlacement(_activeDocument, instanceId);
            FinishFreeformPlacement(instanceId != null, audit);
        }

        private bool TryFindHostWallForDoor(
            List<Vector3> boundary,
            AffineTransform3 globalPlacement,
            Vector3 centroid,
            out Wall hostWall,
            out XYZ insertionPoint,
            out WallSegment wallSegment,
            out (List<Vector3> exterior, List<Vector3> interior) holeBoundary,
            out AffineTransform3? affineTransform3,
            IReadOnlyList<Vector3> elementExtents = null)
        {
            return _doorRepository.TryFindHostWallForDoor(boundary, globalPlacement, centroid, out hostWall, out insertionPoint, out wallSegment, out holeBoundary, out affineTransform3, elementExtents);
        }

        /// <summary>
        /// Builds the child geometry family with the solid at the local placement and places the
        /// child instance at the global placement, unlike the window variant.
        /// </summary>
        private void CreateDoorAsNativeGeometry(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            string layerName,
            Segment segment,
            Material instanceMaterial,
            AffineTransform3 localPlacement,
            AffineTransform3 globalPlacement,
            double scaleFactor,
            Wall hostWall,
            XYZ insertionPoint,
            WallSegment wallSegment,
            AffineTransform3 affineTransform3,
            List<Vector3> boundary,
            string progressMessage,
            ref Status status)
        {
            CreateNativeOpeningChildGeometry(
                familyDoc,
                familyName,
                typeName,
                layerName,
                segment,
                instanceMaterial,
                localPlacement,
                globalPlacement,
                scaleFactor,
                true,
                (List<Face> faces, Material material, AffineTransform3 placement, double sf, ref Status st) =>
                    _doorRepository.CreateSolidsForDoorFaces(faces, material, placement, sf, ref st),
                ref status);
        }

        private bool FinalizeDoorFamily(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            Wall hostWall,
            XYZ insertionPoint,
            List<Vector3> boundary,
            EntityProductInformation entityInformation,
            OpeningAudit audit,
            ref Status status)
        {
            return FinalizeWallHostedOpeningFamily(
                familyDoc,
                familyName,
                typeName,
                hostWall,
                insertionPoint,
                boundary,
                "Door",
                entityInformation,
                audit,
                ref status);
        }

        private void CreateDoorGeometryAsFreeForm(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            string layerName,
            Segment segment,
            Material instanceMaterial,
            AffineTransform3 localPlacement,
            double scaleFactor,
            string progressMessage,
            ref Status status)
        {
            CreateOpeningGeometryAsFreeFormCore(
                familyDoc,
                familyName,
                typeName,
                layerName,
                segment,
                instanceMaterial,
                localPlacement,
                scaleFactor,
                true,
                (List<Face> faces, Material material, AffineTransform3 placement, double sf, ref Status st) =>
                    _doorRepository.CreateSolidsForDoorFaces(faces, material, placement, sf, ref st),
                ref status);
        }

        /// <summary>
        /// The per-wall audit runs only for the exact phase string "Pass 1 Complete" and the audit
        /// summary only for "Pass 3 Complete"; every other phase gets just the registry summaries,
        /// the session counters and the wall inventory.
        /// </summary>
        public void LogHoleRegistrySummary(string phase)
        {
            _wallHoleRegistry.LogSummary(phase);
            _doorHoleRegistry.LogSummary(phase);
            Diagnostics.HostingDiagnostics.LogSessionCounters(phase);
            Diagnostics.HostingDiagnostics.LogDocumentWallInventory(_activeDocument, phase);
            // Per-wall audit after Pass 1, audit summary after Pass 3.
            if (phase == "Pass 1 Complete")
            {
                Diagnostics.HostingDiagnostics.LogWallAudit(_activeDocument, phase);
            }
            else if (phase == "Pass 3 Complete")
            {
                Diagnostics.HostingDiagnostics.LogAuditSummary(phase);
            }
        }

        public void LogLevelSummary()
        {
            _projectLevels.LogSummary();
        }

        /// <summary>
        /// Shared envelope for the two opening placement paths (window, door).
        ///
        /// Opens the opening audit, runs the supplied per-kind core, records an
        /// opening lost to an exception and guarantees EndOpening runs even when
        /// the core throws.
        /// </summary>
        private static void RunAuditedOpening(string kind, int entityId, string name, OpeningCoreDelegate core, ref Status status)
        {
            var audit = Diagnostics.HostingDiagnostics.BeginOpening(kind, entityId, name);
            try
            {
                core(audit, ref status);
            }
            catch (Exception ex)
            {
                Diagnostics.HostingDiagnostics.NoteLostByException(audit, ex);
                // A bare throw keeps the original stack trace, and the finally block still ends
                // the opening audit.
                throw;
            }
            finally
            {
                Diagnostics.HostingDiagnostics.EndOpening();
            }
        }

        /// <summary>
        /// Turns a built opening family into a wall-hosted instance. A host wall without a usable
        /// straight location line ends the attempt at once. The family origin is chosen and
        /// adjusted for the sill, the family origin and rotation are moved in the family document,
        /// and the family is loaded into the project and placed on the wall. Every exception is
        /// logged and sets ErrorOccurred. The family document is always closed here, and a loaded
        /// family that was not placed is deleted again.
        /// </summary>
        private bool FinalizeWallHostedOpeningFamily(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            Wall hostWall,
            XYZ insertionPoint,
            List<Vector3> boundary,
            string geometryType,
            EntityProductInformation entityInformation,
            OpeningAudit audit,
            ref Status status)
        {
            var placed = false;
            FamilySymbolRef? symbolRef = null;
            try
            {
                var hostLine = hostWall != null ? ReadHostLine(hostWall) : null;

                // The check only applies when there is a host wall; with none, hostLine stays null
                // and the flow reaches the "No host wall found" warning below.
                if (hostWall != null && hostLine == null)
                {
                    Log.Warning($"[HOST] The {geometryType.ToLowerInvariant()} '{familyName}' cannot be hosted: wall {hostWall.Id} has no " +
                        $"straight location line with a horizontal length to take its direction from");
                    return false;
                }

                // resolvedOrigin becomes the family's origin; placementPoint, the insertion point
                // and the extent corners are the values used for the hosted placement.
                var resolvedOrigin = ChooseFamilyOrigin(hostLine, boundary, audit.ExtentCorners, out var originSource);
                var placementPoint = resolvedOrigin;
                var hostedInsertionPoint = insertionPoint;
                IReadOnlyList<Vector3> extentCorners = audit.ExtentCorners;

                var sill = audit.Sill;
                if (sill != null)
                {
                    // A null result leaves the origin's Z unchanged; otherwise the origin is moved
                    // to the computed sill height and its source text says so.
                    var sillZ = WindowOrigin.SillZ(audit.OwnExtentCorners, audit.ExtentCorners, boundary, audit.HostWallZ);
                    if (sillZ is { } originSillFt)
                    {
                        resolvedOrigin = new XYZ(resolvedOrigin.X, resolvedOrigin.Y, originSillFt);
                        placementPoint = resolvedOrigin;
                        originSource += " at the sill";
                    }

                    // The placement stands on the sill's bottom; the insertion point and the
                    // extent corners move by the same shift.
                    if (sill.PlacementBottomZ is { } originBottom)
                    {
                        // Worked example: an origin at 3.0 ft with a placement bottom of 2.5 ft
                        // gives a shift of -0.5 ft, so the instance is placed at Z 2.5 and the
                        // insertion point and every extent corner move down by 0.5 ft. The family
                        // origin itself stays at 3.0 ft.
                        var shift = originBottom - resolvedOrigin.Z;
                        placementPoint = new XYZ(resolvedOrigin.X, resolvedOrigin.Y, originBottom);
                        audit.SillShiftFt = shift;
                        hostedInsertionPoint = insertionPoint == null ? null
                            : new XYZ(insertionPoint.X, insertionPoint.Y, insertionPoint.Z + shift);
                        extentCorners = audit.ExtentCorners?.Select(c => new Vector3(c.X, c.Y, c.Z + shift)).ToList();
                    }

                    if (HostLevelElevation(hostWall) is { } sillLevelZ)
                    {
                        // The expected sill is the placement height above the wall's level, for
                        // example 2.5 ft on a level at 0.0 ft gives 2.5 ft; it is skipped when the
                        // wall has no level.
                        audit.SillExpectedFt = placementPoint.Z - sillLevelZ;
                    }
                }

                // With no host line the rotation is 0; a host wall without a line has already
                // returned above, so this only happens without a host wall.
                var rotation = hostLine.HasValue ? hostLine.Value.Frame.RotationRadians : 0.0;

                using (var transaction = StartNewTransaction("Set New Origin", familyDoc))
                {
                    var nestedFamilyDocument = familyDoc.AsRevitDocument().Document;
                    // The family origin uses resolvedOrigin, not the sill-shifted placement point.
                    _windowRepository.SetNewOrigin(nestedFamilyDocument, resolvedOrigin, rotation);
                    transaction.Commit();
                }

                var instanceSymbolRef = CreateFamilySymbol(GetActiveFamilyDocument(), familyDoc, familyName, typeName, ref status);
                symbolRef = instanceSymbolRef;
                if (instanceSymbolRef.HasValue)
                {
                    // Without an insertion point nothing is placed and only a warning is logged;
                    // status is not changed.
                    if (hostWall != null && insertionPoint != null)
                    {
                        placed = PlaceWallHostedFamilyInstance(hostWall, instanceSymbolRef.Value, placementPoint, entityInformation, ref status, hostedInsertionPoint, hostLine?.Frame, extentCorners);
                        if (!placed)
                        {
                            Log.Warning($"[HOST] The wall-hosted {geometryType.ToLowerInvariant()} '{familyName}' is not in the model; it was not placed on wall {hostWall.Id}");
                        }
                    }
                    else
                    {
                        Log.Warning($"No host wall found - cannot place {geometryType.ToLowerInvariant()} '{familyName}'");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error finalizing {geometryType.ToLowerInvariant()} family '{familyName}'", ex);
                status = Status.ErrorOccurred;
            }
            finally
            {
                // The family document is always closed here, so callers must not use it after this
                // method returns.
                familyDoc?.Close(false);
            }

            // symbolRef is set only after loading succeeded, so a family is removed only when it
            // was loaded into the project but not placed.
            if (!placed && symbolRef is { } unusedSymbol)
            {
                RemoveUnusedFamily(unusedSymbol);
            }

            return placed;
        }

        /// <summary>
        /// Elevation of the wall's level, or null when the wall's LevelId
        /// resolves to no Level.
        /// </summary>
        private double? HostLevelElevation(Wall hostWall)
        {
            var level = hostWall == null
                ? null
                : _activeDocument.GetElement(hostWall.LevelId) as Level;
            return level != null ? level.Elevation : null;
        }

        /// <summary>
        /// The hosting wall's straight location line with its placement frame, or null when
        /// there is no straight location line or no frame can be built from it.
        /// </summary>
        private static (HostedOpeningFrame Frame, Vector3 Start, Vector3 End)? ReadHostLine(Wall hostWall)
        {
            if (hostWall.Location is not LocationCurve locationCurve
                || locationCurve.Curve is not Line line)
            {
                return null;
            }

            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            var startVector = new Vector3(start.X, start.Y, start.Z);
            var endVector = new Vector3(end.X, end.Y, end.Z);
            // HostedOpeningFrame.For may return null, which the caller reports as a wall with no
            // line whose horizontal length can give a direction.
            var frame = HostedOpeningFrame.For(startVector, endVector);
            return frame == null ? null : (frame, startVector, endVector);
        }

        /// <summary>
        /// With a host line and extent corners, the origin comes from HostedOpeningFrame.OriginOf
        /// along the wall line; when that gives nothing, or there is no line or no corners, the
        /// origin is the plain average of the boundary points. For example the boundary (0,0,0),
        /// (2,0,0), (2,0,3), (0,0,3) gives (1,0,1.5). A boundary of fewer than 3 points gives the
        /// origin (0,0,0).
        /// </summary>
        private static XYZ ChooseFamilyOrigin((HostedOpeningFrame Frame, Vector3 Start, Vector3 End)? hostLine,
                                              List<Vector3> boundary,
                                              IReadOnlyList<Vector3> extentCorners,
                                              out string source)
        {
            // With a host line, the origin is the extent centre taken along the line;
            // otherwise the boundary centroid.
            if (hostLine.HasValue)
            {
                var (frame, start, end) = hostLine.Value;
                if (extentCorners is { Count: > 0 })
                {
                    var centre = HostedOpeningFrame.OriginOf(extentCorners, start, end);
                    if (centre != null)
                    {
                        source = "extent centre";
                        return new XYZ(centre.Value.X, centre.Value.Y, centre.Value.Z);
                    }
                }
            }

            source = "boundary centroid";
            if (boundary == null || boundary.Count < 3)
            {
                return XYZ.Zero;
            }

            return new XYZ(boundary.Average(p => p.X), boundary.Average(p => p.Y), boundary.Average(p => p.Z));
        }

        /// <summary>
        /// Fills one freeform family with the solid of one segment inside a single transaction. A
        /// segment with no faces is skipped before the transaction opens; a null solid rolls the
        /// transaction back and returns. Any exception is logged, sets ErrorOccurred and rolls
        /// back, so the caller moves on to the next segment.
        /// </summary>
        private void CreateOpeningGeometryAsFreeFormCore(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            string layerName,
            Segment segment,
            Material instanceMaterial,
            AffineTransform3 localPlacement,
            double scaleFactor,
            bool isDoor,
            CreateOpeningSolidsDelegate createSolids,
            ref Status status)
        {
            var geometryKind = isDoor ? "Door" : "Window";
            if (segment.Faces.Count == 0)
            {
                Log.Warning($"{geometryKind} segment has no faces - skipping");
                return;
            }

            using (var transaction = StartNewTransaction(familyName, familyDoc))
            {
                try
                {
                    // The solid builder may itself change status through the ref argument even
                    // when it returns a solid.
                    var solidResult = createSolids(segment.Faces, instanceMaterial, localPlacement, scaleFactor, ref status);
                    if (solidResult == null)
                    {
                        Log.Warning($"No solid created for {geometryKind.ToLowerInvariant()} '{familyName}' - skipping");
                        transaction?.Rollback();
                        return;
                    }

                    var (solidGeometry, instanceMaterial_) = solidResult.Value;
                    // The solid is scaled by the reciprocal of the scale factor; for example a
                    // factor of 1000 gives a copy scaled by 0.001.
                    var scaledSolid = solidGeometry.ScaledCopy(1.0 / scaleFactor);
                    CreateFreeform(familyDoc, scaledSolid, layerName, instanceMaterial_, ref status);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    Log.Error($"Error creating {(isDoor ? "door" : "window")} family '{familyName}': {ex.Message}", ex);
                    status = Status.ErrorOccurred;
                    transaction?.Rollback();
                }
            }
        }

        /// <summary>
        /// Builds one child family per segment: a default-template family holding the segment's
        /// solid as a freeform, loaded into the opening family and placed there at
        /// placeChildSymbolInParent. The opening family is a family document, so the child instance
        /// gets no level and no product parameters. The child document is closed on every path:
        /// after a failed solid, after loading, and in the catch.
        /// </summary>
        private void CreateNativeOpeningChildGeometry(
            IFamilyDocument familyDoc,
            string familyName,
            string typeName,
            string layerName,
            Segment segment,
            Material instanceMaterial,
            AffineTransform3 solidPlacement,
            AffineTransform3 placeChildSymbolInParent,
            double scaleFactor,
            bool isDoor,
            CreateOpeningSolidsDelegate createSolids,
            ref Status status)
        {
            // Each segment gets its own child family with an eight-digit GUID suffix, so several
            // segments of one opening never share a name.
            var nativeChildFamilyName = $"{familyName}_Geometry_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            var nativeChildLabel = isDoor ? "child door geometry" : "child geometry";
            var geometryKind = isDoor ? "Door" : "Window";
            if (segment.Faces.Count == 0)
            {
                Log.Warning($"{geometryKind} segment has no faces - skipping");
                return;
            }

            IFamilyDocument nativeChildFamilyDoc = null;
            try
            {
                nativeChildFamilyDoc = NewFamilyDocument(nativeChildFamilyName);

                var solidGenerated = false;
                using (var transaction = StartNewTransaction("Create Geometry - " + nativeChildFamilyName, nativeChildFamilyDoc))
                {
                    var solidResult = createSolids(segment.Faces, instanceMaterial, solidPlacement, scaleFactor, ref status);
                    if (solidResult == null)
                    {
                        Log.Warning($"No solid created for {geometryKind.ToLowerInvariant()} geometry '{nativeChildFamilyName}' - skipping");
                        transaction.Rollback();
                    }
                    else
                    {
                        var (solidGeometry, nativeMaterial) = solidResult.Value;
                        var scaledSolid = solidGeometry.ScaledCopy(1.0 / scaleFactor);
                        CreateFreeform(nativeChildFamilyDoc, scaledSolid, layerName, nativeMaterial, ref status);
                        transaction.Commit();
                        solidGenerated = true;
                    }
                }
                // No solid means the child family is not loaded; the document is closed and set to
                // null so the catch block does not close it a second time.
                if (!solidGenerated)
                {
                    nativeChildFamilyDoc.Close(false);
                    nativeChildFamilyDoc = null;
                    return;
                }

                var nativeChildTypeName = $"{nativeChildFamilyName}_Type";
                var nativeChildSymbolRef = CreateFamilySymbol(familyDoc, nativeChildFamilyDoc, nativeChildFamilyName, nativeChildTypeName, ref status);
                if (nativeChildSymbolRef.HasValue)
                {
                    PlaceFamilyInstance(familyDoc, nativeChildSymbolRef.Value, placeChildSymbolInParent, null, ref status);
                }

                nativeChildFamilyDoc?.Close(false);
                nativeChildFamilyDoc = null;
            }
            catch (Exception ex)
            {
                Log.Error($"Error creating {nativeChildLabel} '{nativeChildFamilyName}': {ex.Message}", ex);
                status = Status.ErrorOccurred;
                nativeChildFamilyDoc?.Close(false);
            }
        }

        /// <summary>
        /// Writes the parameter read by the first raw id to 1 and the one read by the second raw id
        /// to 0, each only when the element has it and it is writable; otherwise that parameter is
        /// left as it is.
        /// </summary>
        private void TurnOffAlwaysVerticalProperty(Element element)
        {
            var alwaysVertical = element.get_Parameter((BuiltInParameter)(-1012833));
            if (alwaysVertical != null && !alwaysVertical.IsReadOnly)
            {
                alwaysVertical.Set(1);
            }

            var stretchP1P2 = element.get_Parameter((BuiltInParameter)(-1012808));
            if (stretchP1P2 != null && !stretchP1P2.IsReadOnly)
            {
                stretchP1P2.Set(0);
            }
        }
        /// <summary>
        /// Stores the resolved sill on the audit, where FinalizeWallHostedOpeningFamily later reads
        /// it through audit.Sill; a fallback reason is logged with the sill height from the
        /// geometry in millimetres.
        /// </summary>
        private static void ReportWindowSill(OpeningAudit audit, WindowSill sill)
        {
            if (audit != null)
            {
                audit.Sill = sill;
            }
            if (sill.FallbackReason != null)
            {
                Log.Warning($"[SILL] Window '{audit?.Name ?? "?"}': {sill.FallbackReason}; the sill is taken from the geometry " +
                    $"({sill.Feet * UnitConversion.MillimetresPerFoot:F0}mm above the wall base)");
            }
        }

        /// <summary>
        /// Reshapes the template's placeholder wall to the host wall segment and cuts the opening
        /// in it. It sets the wall height, moves its location line onto the transformed segment and
        /// lifts its base. It then measures the boundary, resolves the sill and writes the family's
        /// default sill, height and width. Finally it projects the boundary onto the wall's plane,
        /// clamps it along the axis and cuts the opening. True is also returned when cutting is
        /// skipped on purpose; false only when no wall exists or the opening fails.
        /// </summary>
        private bool UpdateHostWallAndCreateOpening(Document familyDoc, WallSegment wallSegment, List<Vector3> boundary, Transform transform, GeometryType? ifcClassName, SillHeightReading sillHeight = default, OpeningAudit audit = null, double? hostLevelZ = null)
        {
            // The first wall in the family document is taken as the template's host wall.
            var hostWall = familyDoc.Query(fec => fec.OfClass(typeof(Wall)).Cast<Wall>().FirstOrDefault());
            if (hostWall == null)
            {
                Log.Warning("No host wall found in window family document");
                return false;
            }

            var heightParam = hostWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            if (heightParam != null && !heightParam.IsReadOnly)
            {
                heightParam.Set(wallSegment.Height);
            }

            // The segment endpoints go through the host wall's transform, so the placeholder wall
            // runs where the real host wall runs.
            var segmentStart = transform.OfPoint(wallSegment.Start.AsXYZ(1));
            var segmentEnd = transform.OfPoint(wallSegment.End.AsXYZ(1));
            var locationCurve = hostWall.Location as LocationCurve;
            if (locationCurve != null)
            {
                var newLine = Line.CreateBound(segmentStart, segmentEnd);
                locationCurve.Curve = newLine;
            }

            // Lay the wall body down at its segment's base.
            LiftWallBodyToSegmentBase(familyDoc, hostWall, Math.Min(segmentStart.Z, segmentEnd.Z));

            var elementZ = Math.Min(segmentStart.Z, segmentEnd.Z);
            var minZ = 0.0;
            double? windowHeight = null;
            double? windowWidth = null;
            var hasBoundary = false;
            // A boundary needs at least 3 points. Its height is the Z span, for example Z from 0.9
            // to 2.1 ft gives 1.2 ft, and its width is measured along the wall whose location line
            // was just moved, so the moves above must come first.
            if (boundary != null && boundary.Count >= 3)
            {
                hasBoundary = true;
                minZ = boundary.Min(p => p.Z);
                windowHeight = boundary.Max(p => p.Z) - minZ;
                windowWidth = MeasureWidthAlongWall(hostWall, boundary);
            }

            // Combines the source sill reading with the boundary's lowest point, the segment base,
            // the opening height, the wall height and the host level; every warning it produces is
            // logged before any parameter is set.
            var sill = WindowSillResolver.Resolve(sillHeight, hasBoundary, minZ, elementZ, windowHeight, wallSegment.Height, hostLevelZ);
            foreach (var warning in sill.Warnings)
            {
                Log.Warning(warning);
            }

            var familyManager = familyDoc.FamilyManager;

            if (ifcClassName == GeometryType.Window)
            {
                // The built-in sill parameter first, then any parameter named "Sill Height".
                var sillHeightParamMetric = familyManager.get_Parameter((BuiltInParameter)(-1001361));
                if (sillHeightParamMetric == null)
                {
                    sillHeightParamMetric = familyManager.Parameters.Cast<FamilyParameter>()
                        .FirstOrDefault(p => p.Definition.Name.Contains("Sill Height") || p.Definition.Name.Equals("Sill Height"));
                }
                if (sillHeightParamMetric != null)
                {
                    try
                    {
                        // The exception filter only catches a failure when the sill came from a
                        // source property; any other failure propagates to CleanFamilyDocument,
                        // which rolls back and rethrows.
                        familyManager.Set(sillHeightParamMetric, sill.DefaultFeet);
                    }
                    catch (Exception ex) when (sill.Source == SillHeightSource.Property)
                    {
                        Log.Warning($"[SILL] Window '{audit?.Name ?? "?"}': Revit refused {sill.DefaultFeet * UnitConversion.MillimetresPerFoot:F0}mm as the " +
                            $"family's default Sill Height ({ex.GetType().Name}: {ex.Message})");
                    }
                }
                else
                {
                    Log.Warning("Could not find 'Sill Height' parameter in family to set default value");
                }
                ReportWindowSill(audit, sill);
            }

            var heightParamMetric = familyManager.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM);
            if (heightParamMetric == null)
            {
                heightParamMetric = familyManager.Parameters
                    .Cast<FamilyParameter>()
                    .FirstOrDefault(p => p.Definition.Name.Equals("Height", StringComparison.OrdinalIgnoreCase));
            }
            // Height is written only when the boundary gave one; without a boundary the warning is
            // logged even when the parameter exists.
            if (heightParamMetric != null && windowHeight.HasValue)
            {
                familyManager.Set(heightParamMetric, windowHeight.Value);
            }
            else
            {
                Log.Warning("Could not find 'Height' parameter in family to set default value");
            }

            var widthParamMetric = familyManager.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM);
            if (widthParamMetric == null)
            {
                widthParamMetric = familyManager.Parameters
                    .Cast<FamilyParameter>()
                    .FirstOrDefault(p => p.Definition.Name.Equals("Width", StringComparison.OrdinalIgnoreCase));
            }
            if (widthParamMetric != null && windowWidth.HasValue)
            {
                familyManager.Set(widthParamMetric, windowWidth.Value);
            }
            else
            {
                Log.Warning("Could not find 'Width' parameter in family to set default value");
            }

            // Without a usable boundary the family keeps the template's dimensions and no opening
            // is cut, and this still returns true.
            if (boundary == null || boundary.Count < 3)
            {
                Log.Warning("Boundary is null or has fewer than 3 vertices - skipping opening creation");
                return true;
            }

            // Width and height below 0.001 ft count as absent. The message names the width first,
            // so a width of 0.0004 ft gives "no extent along the wall" whatever the height is.
            if (!windowHeight.HasValue || !windowWidth.HasValue || windowHeight.Value < 0.001 || windowWidth.Value < 0.001)
            {
                var missing = windowWidth.GetValueOrDefault() < 0.001 ? "no extent along the wall" : "no height";
                Log.Warning($"Opening profile has {missing} (width={windowWidth.GetValueOrDefault():F4}ft, height={windowHeight.GetValueOrDefault():F4}ft): the " +
                            $"element's boundary is not a wall face, so no opening is cut. The element is still placed.");
                return true;
            }

            var points = ProjectOntoWallCentrePlane(hostWall, boundary);
            if (points == null)
            {
                // The profile lies outside the wall along its axis; no opening is cut.
                return true;
            }
            var curveArray = new CurveArray();

            // The modulo closes the loop; for 4 points the edges are 0-1, 1-2, 2-3 and 3-0.
            for (int i = 0; i < points.Count; i++)
            {
                var startPoint = points[i];
                var endPoint = points[(i + 1) % points.Count];
                var line = Line.CreateBound(startPoint, endPoint);
                curveArray.Append(line);
            }

            try
            {
                Diagnostics.HostingDiagnostics.LogFamilyOpeningAttempt(hostWall, points);
                var newOpening = familyDoc.FamilyCreate.NewOpening(hostWall, curveArray);
                Diagnostics.HostingDiagnostics.LogFamilyOpeningResult(newOpening);
                if (newOpening != null)
                {
                    return true;
                }
                Log.Error("Failed to create opening - returned null");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Error creating opening from boundary", ex);
                return false;
            }
        }

        /// <summary>
        /// Sets the placeholder wall's base offset so that its body starts at the
        /// segment base, relative to the wall's level.
        /// </summary>
        private static void LiftWallBodyToSegmentBase(Document familyDoc, Wall hostWall, double baseZ)
        {
            // A wall whose level does not resolve is treated as sitting on a level at 0 ft; for
            // example a base at 3.0 ft over a level at 1.0 ft gives an offset of 2.0 ft.
            var level = familyDoc.GetElement(hostWall.LevelId) as Level;
            var levelZ = level != null ? level.Elevation : 0.0;
            var baseOffset = baseZ - levelZ;

            var baseOffsetParam = hostWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            if (baseOffsetParam == null || baseOffsetParam.IsReadOnly)
            {
                Log.Warning("Could not set the placeholder wall's base offset: the parameter is missing or read-only.");
                return;
            }
            if (!baseOffsetParam.Set(baseOffset))
            {
                Log.Warning($"Setting the placeholder wall's base offset to {baseOffset:F4} was rejected.");
                return;
            }

            // Regenerates only after a successful set, so the geometry read afterwards sees the
            // moved wall.
            familyDoc.Regenerate();
        }

        /// <summary>
        /// Measures the boundary's extent along the wall's horizontal direction. For a wall along
        /// X, points with X from 1 to 3 give 2 ft. For a wall along (1,1), the points (0,0) and
        /// (1,1) project to 0 and about 1.414, giving about 1.414 ft. Without a straight line, or
        /// for a vertical line, the larger of the X and Y spans is used.
        /// </summary>
        private static double MeasureWidthAlongWall(Wall hostWall, List<Vector3> boundary)
        {
            // Without a straight wall line the larger horizontal extent is used.
            var xRange = boundary.Max(p => p.X) - boundary.Min(p => p.X);
            var yRange = boundary.Max(p => p.Y) - boundary.Min(p => p.Y);

            if (hostWall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line line)
            {
                return Math.Max(xRange, yRange);
            }

            var axis = line.GetEndPoint(1) - line.GetEndPoint(0);
            var horizontal = new XYZ(axis.X, axis.Y, 0.0);
            if (horizontal.GetLength() < 1e-9)
            {
                return Math.Max(xRange, yRange);
            }

            var direction = horizontal.Normalize();
            var distances = boundary.Select(p => p.X * direction.X + p.Y * direction.Y).ToList();
            return distances.Max() - distances.Min();
        }

        /// <summary>
        /// Moves the whole profile along the wall's horizontal normal so its centroid lies in the
        /// vertical plane through the location line, then clamps it along the axis. For example
        /// with normal (0,1,0), a line at Y 0 and a centroid at Y 0.4, every point moves by -0.4 in
        /// Y. Without a straight line, or when the line is vertical, the points are returned
        /// unmoved.
        /// </summary>
        private static List<XYZ> ProjectOntoWallCentrePlane(Wall hostWall, List<Vector3> boundary)
        {
            var points = boundary.Select(p => p.AsXYZ(1)).ToList();

            if (hostWall.Location is not LocationCurve locationCurve || locationCurve.Curve is not Line line)
            {
                return points;
            }

            var origin = line.GetEndPoint(0);
            var axis = line.GetEndPoint(1) - origin;

            // Horizontal normal of the wall: perpendicular to the wall direction, in the XY plane.
            var normalSeed = new XYZ(-axis.Y, axis.X, 0.0);
            if (normalSeed.GetLength() < 1e-9)
            {
                return points;
            }

            var normal = normalSeed.Normalize();

            var pointsCentroid = new XYZ(
                points.Average(p => p.X),
                points.Average(p => p.Y),
                points.Average(p => p.Z));

            var offset = (pointsCentroid - origin).DotProduct(normal);
            if (Math.Abs(offset) > 1e-9)
            {
                points = points.Select(p => p - normal * offset).ToList();
            }

            return ClampProfileAlongWall(points, origin, axis);
        }

        /// <summary>
        /// Keeps the opening profile inside the wall body along the wall's axis.
        /// A profile that cannot be clamped returns null and no opening is cut.
        /// </summary>
        private static List<XYZ> ClampProfileAlongWall(List<XYZ> points, XYZ origin, XYZ axis)
        {
            // The caller has already returned for a vertical line, so the axis length is never
            // zero here and the division is defined.
            var axisLength = axis.GetLength();
            var unit = axis / axisLength;
            var alongList = points.Select(p => (p - origin).DotProduct(unit)).ToList();
            var along = alongList.Min();
            var far = alongList.Max();

            // A 1e-9 ft tolerance at each end keeps profiles that touch the wall ends from being
            // treated as overhanging.
            if (along >= -1e-9 && far <= axisLength + 1e-9)
            {
                return points;
            }

            // The matcher gives a target position along the axis for each point, or null when none
            // fits; each point then moves along the axis by its target minus its current position,
            // so a point at -1 ft given a target of 0 moves 1 ft toward the wall.
            var shifts = HostWallMatcher.ClampAlongWall(alongList, axisLength);
            if (shifts == null)
            {
                Log.Warning($"Opening profile lies outside the wall along its axis (profile spans " +
                            $"[{along:F3}, {far:F3}] ft of a {axisLength:F3} ft wall); no opening is cut.");
                return null;
            }

            var result = new List<XYZ>(points.Count);
            for (var i = 0; i < points.Count; i++)
            {
                result.Add(points[i] + unit * (shifts[i] - alongList[i]));
            }

            // For a profile spanning -1 to 2 ft on a 10 ft wall, the log reads an overhang of
            // [-1.000, 0.000] ft.
            Log.Warning($"Opening profile overhung the wall by [{Math.Min(0.0, along):F3}, {Math.Max(0.0, far - axisLength):F3}] ft " +
                        $"along its axis and was clipped to the wall body; the opening is narrower than the element.");
            return result;
        }

        /// <summary>
        /// Writes the chosen level into the schedule level parameter by its id.
        /// </summary>
        internal static void TrySetScheduleLevel(Element element, Level level)
        {
            // Succeeds only when the parameter exists, is writable and accepts the level's id;
            // then nothing is logged.
            var scheduleLevel = element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
            if (scheduleLevel is { IsReadOnly: false } && scheduleLevel.Set(level.Id))
            {
                return;
            }

            // An element that has a level of its own needs no warning.
            if (element.LevelId != ElementId.InvalidElementId)
            {
                return;
            }

            // The reason names the first failing condition: absent, read-only, or a set that was
            // refused.
            var reason = scheduleLevel == null ? "is not available"
                       : scheduleLevel.IsReadOnly ? "is read-only"
                       : "rejected the level";
            Log.Warning($"[Level] Schedule Level {reason} on element {element.Id}; the level '{level.Name}' was not recorded.");
        }

    }
}
