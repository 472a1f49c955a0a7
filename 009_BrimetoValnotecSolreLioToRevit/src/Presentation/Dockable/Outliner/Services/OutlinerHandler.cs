using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services
{
    /// <summary>
    /// Collects a Revit document's elements filtered by the Outliner's shared
    /// element-source decision box (<see cref="OutlinerElementSource"/>) and
    /// posts the resulting rows, together with the current selection, to the
    /// Outliner panel.
    /// Must be raised on the UI thread via ExternalEvent.
    /// </summary>
    public sealed class OutlinerHandler : IExternalEventHandler
    {
        /// <summary>
        /// Grouping mode: "Level", "Category", "Family", or "Phase".
        /// Set by the panel before each <see cref="ExternalEvent.Raise"/>.
        /// </summary>
        public string GroupingMode { get; set; } = "Level";

        /// <summary>
        /// Callback invoked on the UI thread (via Dispatcher) with the Outliner data.
        /// </summary>
        public Action<List<OutlinerItemModel>, bool, List<long>>? PopulateCallback { get; set; }

        /// <summary>
        /// Callback invoked on the UI thread (via Dispatcher) when Outliner data could not be loaded
        /// (no open document, or query exception). Lets the panel clear any stale-document placeholder
        /// instead of leaving it stuck on "Loading…".
        /// </summary>
        public Action? LoadFailedCallback { get; set; }

        /// <summary>
        /// Posts <see cref="LoadFailedCallback"/> to the UI thread entirely through
        /// <see cref="UiDispatch.PostToUi"/>, so the handler never blocks the Revit
        /// command thread waiting on the UI.
        /// </summary>
        private void PostLoadFailed()
        {
            // Copied to a local so a later reassignment of the property cannot change which
            // callback the posted delegate runs.
            var failedCallback = LoadFailedCallback;
            if (failedCallback == null || UiDispatcher == null) return;
            UiDispatch.PostToUi(UiDispatcher, "[Outliner]", () =>
            {
                failedCallback();
            });
        }

        /// <summary>
        /// Dispatcher for UI thread invocation.
        /// </summary>
        public System.Windows.Threading.Dispatcher? UiDispatcher { get; set; }
        /// <summary>
        /// Set by the caller before raising the event; read once and reset in Execute so the flag
        /// applies to exactly one rebuild.
        /// </summary>
        public bool IsDocumentSwitch { get; set; }

        public string GetName() => "OutlinerHandler";

        public void Execute(UIApplication app)
        {
            try
            {
                // Read and cleared first, so even an early return or exception consumes the switch
                // flag.
                bool wasDocumentSwitch = IsDocumentSwitch;
                IsDocumentSwitch = false;

                UIDocument? uidoc = app.ActiveUIDocument;
                if (uidoc == null)
                {
                    PostLoadFailed();
                    return;
                }

                Document? doc = uidoc.Document;
                // Family documents and invalidated documents are reported as load failures instead
                // of being enumerated.
                if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
                {
                    PostLoadFailed();
                    return;
                }

                // Without a callback or dispatcher there is nobody to receive rows, so the rebuild
                // is skipped without reporting a failure.
                if (PopulateCallback == null || UiDispatcher == null) return;

                var items = BuildOutlinerData(doc, uidoc.ActiveView);
                // Selection is captured in the same event as the rows, so the panel restores a
                // selection consistent with the rebuilt tree.
                var selectedIds = uidoc.Selection.GetElementIds().Select(id => id.Value).ToList();

                // Captured locally for the same reason as the failure callback: the posted
                // delegate runs later on the UI thread.
                var callback = PopulateCallback;
                UiDispatch.PostToUi(UiDispatcher, "[Outliner]", () =>
                {
                    callback(items, wasDocumentSwitch, selectedIds);
                });
            }
            catch (Exception ex)
            {
                Log.Error("[Outliner] Rebuilding Outliner tree", ex);
                // Clear the panel's stale-document placeholder too, so a query
                // failure doesn't leave it stuck on "Loading…".
                PostLoadFailed();
            }
        }

        /// <summary>
        /// Pure data pipeline extracted from <see cref="Execute"/>.
        /// Levels are bucketed by name through a dictionary built once so the
        /// per-element <c>ElementLevelResolver.Resolve</c> lookup is a dictionary
        /// hit; the element cache passed to <c>OutlinerElementSource.Enumerate</c>
        /// and <c>GetPhaseCreated</c> is shared per event invocation so the same
        /// element id is fetched at most once.
        /// </summary>
        internal static List<OutlinerItemModel> BuildOutlinerData(Document doc, View view)
        {
            var items = new List<OutlinerItemModel>();

            using var levelCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(Level));
            // Names that differ only by case collapse into one entry, keeping the first level
            // found; unnamed levels are left out.
            Dictionary<string, Level> levelsByName = levelCollector
                .Cast<Level>()
                .Where(l => !string.IsNullOrEmpty(l.Name))
                .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // One cache per rebuild, shared by enumeration, level resolution and phase lookup, so
            // a type or phase is fetched once.
            var elementCache = new Dictionary<ElementId, Element>();
            foreach (var info in OutlinerElementSource.Enumerate(doc, elementCache))
            {
                var holder = info.Element;
                var resolved = ElementLevelResolver.Resolve(doc, holder, levelsByName, elementCache);
                // An element with no resolved level gets double.MaxValue as elevation, so it sorts
                // after every real level.
                var model = new OutlinerItemModel
                {
                    ElementId = holder.Id.Value,
                    FamilyName = info.FamilyName,
                    TypeName = info.TypeName,
                    Category = holder.Category?.Name ?? UiStrings.OutlinerUnknownName,
                    Level = resolved.Level?.Name ?? UiStrings.EntityInfoNoLevel,
                    Source = info.Source,
                    PhaseCreated = GetPhaseCreated(doc, holder, elementCache),
                    IsSystemFamily = info.IsSystemFamily,
                    Kind = info.Kind,
                    IsHiddenInView = TryIsHidden(view, holder),
                    LevelElevation = resolved.Level?.Elevation ?? double.MaxValue
                };
                items.Add(model);
            }

            return items;
        }

        /// <summary>
        /// Whether an element is hidden in the given view, guarding the call so a
        /// stale / transient element can't crash the whole rebuild. A null view
        /// (no active view at snapshot time) or a failing query reports not hidden.
        /// </summary>
        private static bool TryIsHidden(View? view, Element element)
        {
            // A null view reports every element as visible rather than skipping the check per
            // element.
            if (view == null) return false;
            try
            {
                return element.IsHidden(view);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetPhaseCreated(Document doc, Element element, Dictionary<ElementId, Element> elementCache)
        {
            try
            {
                // Any failure reading the phase parameter falls through to the no-phase label, so
                // one bad element does not abort the rebuild.
                ElementId? phaseId = element.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId();
                if (phaseId != null && phaseId != ElementId.InvalidElementId)
                {
                    // An id that does not resolve to a Phase also yields the no-phase label.
                    if (RevitElementUtils.GetOrAdd(phaseId, elementCache, doc.GetElement) is Phase phase)
                        return phase.Name;
                }
            }
            catch (Exception) { }
            return UiStrings.OutlinerNoPhase;
        }
    }
}
