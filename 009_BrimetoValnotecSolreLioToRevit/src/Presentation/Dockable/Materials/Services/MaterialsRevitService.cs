/*
 * Implements the materials service by handing each request to Revit through an ExternalEvent,
 * because the Revit API can only be called from a handler that Revit runs. Requests that carry
 * data first store it on their handler, as a property for materials and material detail and
 * through Enqueue for edits and mapping. They then raise the event, and Revit calls the handler's
 * Execute later. The material manager, keynote and fill pattern requests carry no data, so only
 * their events are kept.
 */
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

internal sealed class MaterialsRevitService : IMaterialsService
{
    private readonly AllMaterialsHandler _allMaterialsHandler;
    private readonly ExternalEvent _allMaterialsEvent;

    private readonly MaterialDetailHandler _materialDetailHandler;
    private readonly ExternalEvent _materialDetailEvent;

    private readonly MaterialEditHandler _materialEditHandler;
    private readonly ExternalEvent _materialEditEvent;

    private readonly AppearanceEditHandler _appearanceEditHandler;
    private readonly ExternalEvent _appearanceEditEvent;

    private readonly ExternalEvent _openMaterialManagerEvent;

    private readonly MapMaterialsHandler _mapMaterialsHandler;
    private readonly ExternalEvent _mapMaterialsEvent;

    private readonly ExternalEvent _keynoteEntriesEvent;
    private readonly ExternalEvent _fillPatternPickerEvent;

    public MaterialsRevitService(
        AllMaterialsHandler allMaterialsHandler,
        ExternalEvent allMaterialsEvent,
        MaterialDetailHandler materialDetailHandler,
        ExternalEvent materialDetailEvent,
        MaterialEditHandler materialEditHandler,
        ExternalEvent materialEditEvent,
        AppearanceEditHandler appearanceEditHandler,
        ExternalEvent appearanceEditEvent,
        ExternalEvent openMaterialManagerEvent,
        MapMaterialsHandler mapMaterialsHandler,
        ExternalEvent mapMaterialsEvent,
        ExternalEvent keynoteEntriesEvent,
        ExternalEvent fillPatternPickerEvent)
    {
        // The dependencies are stored as given, and none is checked for null.
        _allMaterialsHandler = allMaterialsHandler;
        _allMaterialsEvent = allMaterialsEvent;
        _materialDetailHandler = materialDetailHandler;
        _materialDetailEvent = materialDetailEvent;
        _materialEditHandler = materialEditHandler;
        _materialEditEvent = materialEditEvent;
        _appearanceEditHandler = appearanceEditHandler;
        _appearanceEditEvent = appearanceEditEvent;
        _openMaterialManagerEvent = openMaterialManagerEvent;
        _mapMaterialsHandler = mapMaterialsHandler;
        _mapMaterialsEvent = mapMaterialsEvent;
        _keynoteEntriesEvent = keynoteEntriesEvent;
        _fillPatternPickerEvent = fillPatternPickerEvent;
    }

    public void RequestMaterials(long targetElementId)
    {
        // The id is stored before Raise so that it is in place when Revit later runs the handler.
        _allMaterialsHandler.TargetElementId = targetElementId;
        _allMaterialsEvent.Raise();
    }

    public void RequestMaterialDetail(long materialId)
    {
        _materialDetailHandler.MaterialId = materialId;
        _materialDetailEvent.Raise();
    }

    public void RequestMaterialEdit(MaterialEditRequest request)
    {
        // Edits go through Enqueue rather than a single property, and the event is then raised to
        // process them.
        _materialEditHandler.Enqueue(request);
        _materialEditEvent.Raise();
    }

    public void RequestAppearanceEdit(AppearanceEditRequest request)
    {
        _appearanceEditHandler.Enqueue(request);
        _appearanceEditEvent.Raise();
    }

    /// <summary>
    /// These three requests only raise their events and pass no data.
    /// </summary>
    public void RequestOpenMaterialManager() => _openMaterialManagerEvent.Raise();

    public void RequestMapMaterials(long materialId)
    {
        _mapMaterialsHandler.Enqueue(materialId);
        _mapMaterialsEvent.Raise();
    }

    public void RequestKeynoteEntries() => _keynoteEntriesEvent.Raise();

    public void RequestFillPatterns() => _fillPatternPickerEvent.Raise();
}
