using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>
/// Imports every element the source read, in three passes. Pass 1 builds the host elements
/// (walls, curtain walls, floors, ceilings, roofs) and the generic entities: an entity routed to
/// a mesh goes in as a direct shape (or a mesh family), any other with a shape of its own as a
/// family whose nested entities are nested families, placed in the project at the end of the
/// pass; an entity without a shape of its own (a building, a storey) only holds the others. Pass 2 places the
/// windows and doors, which need the walls to host them. Pass 3 cuts the wall holes no window or
/// door took and fits the walls to the roofs. Each element is one progress step, each window and
/// door one more, and the end of the run one more.
/// </summary>
public sealed class ProcessAllEntitiesUseCase : IProcessAllEntitiesUseCase
{
    /// <summary>How many root components one placement transaction places.</summary>
    private const int PlacementBatchSize = 200;

    private readonly ITargetRepository _target;
    private readonly ISourceRepository _source;
    private readonly IProgressReporter _progress;
    private readonly IImportSettings _settings;
    private readonly ImportSelectionResult _selection;
    private readonly IShapeTypeResolver _shapeTypes;
    private readonly ImportMemoryGuard _memoryGuard;
    private readonly ILoadWallUseCase _walls;
    private readonly ILoadCurtainWallUseCase _curtainWalls;
    private readonly ILoadFloorUseCase _floors;
    private readonly ILoadCeilingUseCase _ceilings;
    private readonly ILoadRoofUseCase _roofs;
    private readonly ILoadWindowUseCase _windows;
    private readonly ILoadDoorUseCase _doors;
    private readonly ILoadEntityUseCase _entities;
    private readonly GeometryDedupCache _dedup = new();
    private readonly List<(FamilySymbolRef symbolRef, AffineTransform3 placement, EntityProductInformation entityInformation, double? baseElevationFeet, long sourceEntityId)> _rootPlacements = new();

    private ImportErrorReporter _reporter;
    private IFamilyDocument _project;
    private int _position;
    private int _total;

    public ProcessAllEntitiesUseCase(
        ITargetRepository target,
        ISourceRepository source,
        IProgressReporter progress,
        IImportSettings settings,
        ImportSelectionResult selection,
        IShapeTypeResolver shapeTypes,
        ImportMemoryGuard memoryGuard,
        ILoadWallUseCase walls,
        ILoadCurtainWallUseCase curtainWalls,
        ILoadFloorUseCase floors,
        ILoadCeilingUseCase ceilings,
        ILoadRoofUseCase roofs,
        ILoadWindowUseCase windows,
        ILoadDoorUseCase doors,
        ILoadEntityUseCase entities)
    {
        _target = target;
        _source = source;
        _progress = progress;
        _settings = settings;
        _selection = selection;
        _shapeTypes = shapeTypes;
        _memoryGuard = memoryGuard;
        _walls = walls;
        _curtainWalls = curtainWalls;
        _floors = floors;
        _ceilings = ceilings;
        _roofs = roofs;
        _windows = windows;
        _doors = doors;
        _entities = entities;
    }

    public int ProcessedElementCount { get; private set; }

    public bool RunIncomplete { get; private set; }

    public void Run(ImportErrorReporter reporter, ref Status status)
    {
        _reporter = reporter;
        // A run cancelled while the model was read does nothing; it counts as stopped early.
        if (status == Status.Cancelled || _progress.IsCancelled)
        {
            status = Status.Cancelled;
            RunIncomplete = true;
            return;
        }

        _memoryGuard.LogFigures("import start");
        _target.EnsureFamilyTemplatesExist();
        _target.EnsureEntityProductInformationBindings();
        _project = _target.GetActiveFamilyDocument();

        var openings = new List<IElement>();
        _total = _source.Elements.Sum(CountImported);

        // Pass 1: host elements and entities; windows and doors wait for their walls.
        foreach (IElement element in _source.Elements)
        {
            if (!ProcessPass1(element, openings, ref status))
                return;
        }
        PlaceRootComponents(ref status);
        _target.LogHoleRegistrySummary(ImportPhase.Pass1Complete);

        // Pass 2: windows and doors, each hosted by a wall where one takes it.
        int windowCount = openings.Count(o => o is WindowElement), doorCount = openings.Count - windowCount;
        int windowPosition = 0, doorPosition = 0;
        foreach (IElement opening in openings)
        {
            if (StopIfCancelled(ref status))
                return;
            _memoryGuard.Check(opening.Name);
            Load(opening, opening is DoorElement ? "Door" : "Window", 2, ref status, (ref Status s) =>
            {
                if (opening is WindowElement window)
                    _windows.Run(window, UiStrings.ProgressPass2Window(NameOf(window), ++windowPosition, windowCount), ref s);
                else
                    _doors.Run((DoorElement)opening, UiStrings.ProgressPass2Door(NameOf(opening), ++doorPosition, doorCount), ref s);
            });
            _progress.IncrementProgress();
        }
        _target.LogHoleRegistrySummary(ImportPhase.Pass2Complete);

        // Pass 3: the holes no window or door took, and the walls under the roofs.
        if (StopIfCancelled(ref status))
            return;
        _progress.SetProgressMessage(UiStrings.ProgressPass3WallOpenings);
        _target.CreateWallOpeningsForUnmatchedHoles(ref status);
        _target.FitWallsToRoofs(_progress);
        _target.LogHoleRegistrySummary(ImportPhase.Pass3Complete);
        _target.LogLevelSummary();

        _memoryGuard.LogFigures("import end");
        _memoryGuard.LogSummary();
        Log.Info($"[IMPORT] {ProcessedElementCount} element(s) processed; {_dedup.UniqueFamilies} shared famil(ies), {_dedup.Hits} reuse(s).");
        _progress.IncrementProgress();
    }

    /// <summary>How many of the element and its descendants are imported.</summary>
    private int CountImported(IElement element) =>
        (_selection.ShouldImport(element.Id) ? 1 : 0) + element.Children.Sum(CountImported);

    /// <summary>
    /// Imports the element and everything under it; an element left out of the import still has
    /// its children looked at. Returns false when the run stopped (cancelled).
    /// </summary>
    private bool ProcessPass1(IElement element, List<IElement> openings, ref Status status)
    {
        if (StopIfCancelled(ref status))
            return false;

        if (!_selection.ShouldImport(element.Id))
            return ProcessAll(element.Children, openings, ref status);

        _memoryGuard.Check(element.Name);
        _progress.SetProgressMessage(UiStrings.ProgressPass1Element(NameOf(element), _position + 1, _total));
        Step(element);
        if (!ProcessElement(element, openings, ref status))
            return false;
        // An entity takes care of its own children (nested, folded or imported beside it).
        return element is Entity || ProcessAll(element.Children, openings, ref status);
    }

    private bool ProcessAll(IEnumerable<IElement> elements, List<IElement> openings, ref Status status)
    {
        foreach (IElement element in elements.ToList())
        {
            if (!ProcessPass1(element, openings, ref status))
                return false;
        }

        return true;
    }

    /// <summary>One progress step and one processed element for an imported element.</summary>
    private void Step(IElement element)
    {
        if (!_selection.ShouldImport(element.Id))
            return;
        _position++;
        ProcessedElementCount++;
        _progress.IncrementProgress();
    }

    private bool ProcessElement(IElement element, List<IElement> openings, ref Status status)
    {
        switch (element)
        {
            case WindowElement or DoorElement:
                openings.Add(element);
                return true;

            case Wall wall:
                WallLoadResult wallResult = WallLoadResult.Built;
                Load(wall, "Wall", 1, ref status, (ref Status s) => wallResult = _walls.Run(wall, wall.GlobalPlacement, ref s));
                if (wallResult == WallLoadResult.Built || wall.Fallback == null)
                    return true;
                // The geometry the generic wall loses was held back until it is really used.
                if (wall.Fallback.DeferredLoss is { } loss)
                    GeometrySanitizer.Report(loss);
                return LoadEntity(wall.Fallback, openings, ref status);

            case CurtainWall curtainWall:
                CurtainWallLoadResult curtainResult = CurtainWallLoadResult.Built;
                Load(curtainWall, "CurtainWall", 1, ref status, (ref Status s) => curtainResult = _curtainWalls.Run(curtainWall, curtainWall.GlobalPlacement, ref s));
                return curtainResult == CurtainWallLoadResult.Built || curtainWall.Fallback == null || LoadEntity(curtainWall.Fallback, openings, ref status);

            case Floor floor:
                Load(floor, "Floor", 1, ref status, (ref Status s) => _floors.Run(floor, ref s));
                return true;

            case Ceiling ceiling:
                Load(ceiling, "Ceiling", 1, ref status, (ref Status s) => _ceilings.Run(ceiling, ref s));
                return true;

            case Roof roof:
                RoofLoadResult roofResult = RoofLoadResult.Built;
                Load(roof, "Roof", 1, ref status, (ref Status s) => roofResult = _roofs.Run(roof, ref s));
                if (roofResult == RoofLoadResult.Cancelled)
                {
                    status = Status.Cancelled;
                    RunIncomplete = true;
                    return false;
                }
                // A roof Revit would not build goes in as a mesh in the Roofs category.
                return roofResult == RoofLoadResult.Built || roof.Fallback == null
                    || LoadMesh(roof.Fallback, GeometryImportMode.DirectShape, ImportSelectionResult.RoofsCategoryId, openings, ref status);

            case Entity entity:
                return LoadEntity(entity, openings, ref status);

            default:
                return true;
        }
    }

    /// <summary>An entity goes in as a mesh when it is routed to one and has meshable geometry, otherwise as a family.</summary>
    private bool LoadEntity(Entity entity, List<IElement> openings, ref Status status)
    {
        GeometryImportMode mode = _shapeTypes.ShapeTypeFor(entity.Id, entity.IfcClassName);
        if (mode.UsesMesh() && (GeometryRoutingPolicy.HasMeshableOwnGeometry(entity) || GeometryRoutingPolicy.HasMeshableDescendant(entity, IsMeshRouted)))
            return LoadMesh(entity, mode, CategoryOverride(entity.Id), openings, ref status);

        // An entity with no shape of its own (a building, a storey, a group) is no family: what
        // it holds is imported on its own.
        if (entity.Geometries.Count == 0)
            return ProcessAll(entity.Children, openings, ref status);

        LoadFamily(entity, ref status);
        return ProcessBesideFamily(entity, openings, ref status);
    }

    /// <summary>The elements under an entity's family that are not nested in it: walls, windows, doors … at any depth.</summary>
    private bool ProcessBesideFamily(Entity entity, List<IElement> openings, ref Status status)
    {
        foreach (IElement child in entity.Children.ToList())
        {
            if (child is not Entity nested)
            {
                if (!ProcessPass1(child, openings, ref status))
                    return false;
                continue;
            }

            // The nested entity was built into the family (or has nothing to build).
            Step(nested);
            if (!ProcessBesideFamily(nested, openings, ref status))
                return false;
        }

        return true;
    }

    private bool IsMeshRouted(Entity entity) =>
        _selection.ShouldImport(entity.Id)
        && _shapeTypes.ShapeTypeFor(entity.Id, entity.IfcClassName).UsesMesh()
        && GeometryRoutingPolicy.HasMeshableOwnGeometry(entity);

    private long? CategoryOverride(int elementId) =>
        _selection.TryGetOverride(elementId, out ImportObjectSelection selection) ? selection.RevitCategoryId : null;

    /// <summary>
    /// Folds the entity's mesh-routed descendants into it and builds the whole as one direct
    /// shape, or as a family holding one mesh; what does not fold is imported on its own.
    /// </summary>
    private bool LoadMesh(Entity entity, GeometryImportMode mode, long? categoryOverride, List<IElement> openings, ref Status status)
    {
        var absorbed = new List<Entity>();
        MeshFolding.FoldResult fold = MeshFolding.Fold(entity, child =>
        {
            bool folds = IsMeshRouted(child) || child.Geometries.Count == 0 && GeometryRoutingPolicy.HasMeshableDescendant(child, IsMeshRouted);
            if (folds)
                absorbed.Add(child);
            return folds;
        });
        Entity composite = fold.Entity with { IfcClassName = GeometryRoutingPolicy.FamilyIfcClassFor(entity.IfcClassName, fold.GeometryIfcClasses) };
        foreach (Entity child in absorbed)
        {
            Step(child);
            ImportDiagnostics.Current?.RecordNestedIn(entity.Id, child.Id, child.Name);
        }

        bool built = false;
        if (mode == GeometryImportMode.DirectShape)
        {
            string typeName = Utils.SanitizeName(NameOf(composite));
            string typeKey = GeometryDedupCache.IsEligible(composite) || GeometryDedupCache.IsMultiGeometryEligible(composite)
                ? GeometryDedupCache.BuildMultiGeometryKey(composite, composite.IfcClassName)
                : $"entity-{composite.Id}";
            Load(composite, "Entity", 1, ref status, (ref Status s) =>
                ElementLoad.Run(composite.Id, composite.Name, ref s, (ref Status shape) =>
                    built = _target.CreateMeshDirectShapes(composite, typeName, typeKey, categoryOverride, ref shape)));
        }

        // A mesh family, or a direct shape Revit did not take: a family of the folded entity.
        if (!built)
            LoadFamily(composite with { Children = new List<IElement>() }, ref status, mesh: true, categoryOverride);

        return ProcessAll(fold.Entity.Children, openings, ref status);
    }

    /// <summary>
    /// Builds the entity's family (own geometry, entity children as nested families) and queues
    /// its instance for the placement at the end of pass 1. Families of identical single shapes
    /// are built once; a family over the shape budget is split into parts.
    /// </summary>
    private void LoadFamily(Entity entity, ref Status status, bool mesh = false, long? categoryOverride = null)
    {
        categoryOverride ??= CategoryOverride(entity.Id);
        List<Entity> nested = entity.Children.OfType<Entity>().Where(HasGeometry).ToList();
        if (entity.Geometries.Count == 0 && nested.Count == 0)
            return;

        if (nested.Count == 0 && GeometryDedupCache.IsEligible(entity))
        {
            string key = GeometryDedupCache.BuildKey(entity, entity.IfcClassName);
            AffineTransform3 placement = GeometryDedupCache.ComposeInstancePlacement(entity.GlobalPlacement, entity.Geometries[0].LocalPlacement);
            if (!_dedup.TryGet(_project, key, out FamilySymbolRef shared))
            {
                FamilySymbolRef? built = null;
                Entity stripped = GeometryDedupCache.StripLocalPlacement(entity);
                Load(entity, "Entity", 1, ref status, (ref Status s) => built = BuildFamily(_project, stripped, NameOf(entity), mesh, categoryOverride, ref s));
                if (built is not { } symbol)
                    return;
                _dedup.Cache(_project, key, symbol);
                shared = symbol;
            }
            _rootPlacements.Add((shared, placement, entity.EntityInformation, ElementElevation.OwnLowestZ(entity), entity.Id));
            return;
        }

        List<List<IGeometry>> parts = FamilyShapeBudget.IsOversized(entity.Geometries.Count, 0, _settings.MaxShapesPerFamily)
            ? FamilyShapeBudget.Chunk(entity.Geometries, _settings.MaxShapesPerFamily).ToList()
            : new List<List<IGeometry>> { entity.Geometries };
        for (int i = 0; i < parts.Count; i++)
        {
            // Nested families go with the first part only.
            Entity part = entity with { Geometries = parts[i], Children = i == 0 ? entity.Children : new List<IElement>() };
            string familyName = FamilyShapeBudget.PartFamilyName(NameOf(entity), i, parts.Count);
            FamilySymbolRef? built = null;
            Load(entity, "Entity", 1, ref status, (ref Status s) => built = BuildFamily(_project, part, familyName, mesh, categoryOverride, ref s));
            if (built is { } symbol)
                _rootPlacements.Add((symbol, entity.GlobalPlacement, entity.EntityInformation, ElementElevation.OwnLowestZ(entity), entity.Id));
        }
    }

    private bool HasGeometry(Entity entity) =>
        _selection.ShouldImport(entity.Id) && entity.Geometries.Count > 0
        || entity.Children.OfType<Entity>().Any(HasGeometry);

    /// <summary>The family of the entity, loaded into <paramref name="host"/>; null when it could not be built.</summary>
    private FamilySymbolRef? BuildFamily(IFamilyDocument host, Entity entity, string baseName, bool mesh, long? categoryOverride, ref Status status)
    {
        string familyName = _target.GetUniqueFamilyName(host, baseName);
        _progress.SetProgressMessage(UiStrings.ProgressProcessingEntity(NameOf(entity), familyName));
        IFamilyDocument familyDoc = _target.NewFamilyDocument(familyName);
        try
        {
            using (ITransaction transaction = _target.StartNewTransaction($"Create family '{familyName}'", familyDoc))
            {
                _target.SetCategory(familyDoc, entity.IfcClassName, entity.ObjectType, categoryOverride);
                transaction.Commit();
            }

            if (entity.Geometries.Count > 0 && _selection.ShouldImport(entity.Id))
            {
                using ITransaction transaction = _target.StartNewTransaction($"Create geometry '{familyName}'", familyDoc);
                // A mesh family holds one direct shape; one its geometry does not make falls back to solids.
                if (!mesh || !_target.CreateMeshDirectShape(familyDoc, entity, ref status))
                    _entities.Run(familyDoc, entity, familyName, ref status);
                transaction.Commit();
            }

            foreach (Entity child in entity.Children.OfType<Entity>().Where(HasGeometry))
            {
                FamilySymbolRef? childSymbol = BuildFamily(familyDoc, child, NameOf(child), mesh, CategoryOverride(child.Id), ref status);
                if (childSymbol is not { } nestedSymbol)
                    continue;
                AffineTransform3 relative = Transform3Factory.Combine(child.GlobalPlacement, entity.GlobalPlacement.GetInversed());
                _target.PlaceFamilyInstance(familyDoc, nestedSymbol, relative, null, ref status);
                ImportDiagnostics.Current?.RecordNestedIn(entity.Id, child.Id, child.Name);
            }

            _progress.SetProgressMessage(host.IsActive
                ? UiStrings.ProgressLoadingFamilyIntoProject(familyName, entity.Geometries.Count)
                : UiStrings.ProgressLoadingFamilyIntoFamily(familyName, host.Name, entity.Geometries.Count));
            FamilySymbolRef? symbol = _target.CreateFamilySymbol(host, familyDoc, familyName, familyName + "_Type", ref status);
            if (symbol == null)
            {
                _progress.SetProgressMessage(UiStrings.ProgressEntityFamilyFailed(familyName));
                status = Status.ErrorOccurred;
            }
            return symbol;
        }
        finally
        {
            familyDoc.Close(false);
        }
    }

    /// <summary>Places the queued root components, a batch a transaction.</summary>
    private void PlaceRootComponents(ref Status status)
    {
        for (int first = 0; first < _rootPlacements.Count; first += PlacementBatchSize)
        {
            var batch = _rootPlacements.Skip(first).Take(PlacementBatchSize).ToList();
            _progress.SetProgressMessage(UiStrings.ProgressPlacingRootComponents(first + 1, first + batch.Count, _rootPlacements.Count));
            _target.PlaceFamilyInstancesBatch(_project, batch, ref status);
        }
        _rootPlacements.Clear();
    }

    /// <summary>
    /// Runs one element's load with a status of its own: a clean load counts the object as in
    /// Revit, a failed one is reported; the worse status is kept. A throw fails the element only.
    /// </summary>
    private void Load(IElement element, string kind, int pass, ref Status status, ElementLoadAction load)
    {
        Status attempt = Status.Succeeded;
        try
        {
            load(ref attempt);
        }
        catch (Exception ex) when (ex is not FamilyTemplateMissingException and not OutOfMemoryException)
        {
            Log.Error($"[IMPORT] {kind} '{element.Name}' (entity {element.Id}) failed", ex);
            _reporter?.RecordEntityFailure(element.Id, kind, element.IfcClassName, element.Name, ex, null, pass);
            attempt = Status.ErrorOccurred;
        }

        if (attempt == Status.Succeeded)
        {
            ImportDiagnostics.Current?.RecordCleanObject(element.Id);
            _reporter?.RecordEntitySuccess(kind);
        }
        else if (attempt == Status.ErrorOccurred)
        {
            _reporter?.RecordEntityFailure(kind, element.IfcClassName, element.Name, null, $"{kind} was not fully built", pass);
        }

        if (attempt > status)
            status = attempt;
    }

    private bool StopIfCancelled(ref Status status)
    {
        if (!_progress.IsCancelled)
            return false;
        status = Status.Cancelled;
        RunIncomplete = true;
        return true;
    }

    private static string NameOf(IElement element) =>
        string.IsNullOrWhiteSpace(element.Name) ? UiStrings.ProgressUnnamedElement : element.Name;
}
