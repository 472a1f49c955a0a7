using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// Fetches all non-solid FillPatternElements already loaded in the document and returns
/// a read-only snapshot with pattern grid data.
///
/// Designed to run on the Revit API thread, triggered by:
///   <c>DockablePageExternalEventBridge.FillPatternPicker.Raise()</c>
/// </summary>
public sealed class FillPatternPickerHandler : IExternalEventHandler
{
    private const string LogTag = "[FillPatternPicker]";

    /// <summary>
    /// Callback dispatched back on the WPF UI thread once the pattern list is ready.
    /// </summary>
    public Action<IReadOnlyList<FillPatternModel>>? Callback { get; set; }

    /// <summary>WPF dispatcher; required — must be set before raising the event.</summary>
    public Dispatcher? UiDispatcher { get; set; }

    /// <inheritdoc />
    public string GetName() => nameof(FillPatternPickerHandler);

    /// <inheritdoc />
    public void Execute(UIApplication app)
    {
        try
        {
            if (!ActiveDocumentGuard.TryGetModelDocument(app, out Document? doc)) return;
            // Neither a missing document nor a missing callback or dispatcher produces a callback,
            // so the panel gets no reply at all in those cases.
            if (Callback == null || UiDispatcher == null) return;

            using FilteredElementCollector patternCollector = new FilteredElementCollector(doc!)
                .OfClass(typeof(FillPatternElement));

            IEnumerable<PatternEntry?> entries = patternCollector
                .Cast<FillPatternElement>()
                .Select(TryBuildPattern);

            ReadOnlyCollection<FillPatternModel> patterns = entries
                .OfType<PatternEntry>()
                .OrderBy(e => !e.Target.HasValue) // concrete before none
                .ThenBy(e => e.Target)
                .ThenBy(e => e.Model.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => e.Model)
                .ToList()
                .AsReadOnly();

            // Copying the callback to a local means the posted lambda still calls the handler that
            // passed the guard, even if the property is reassigned afterwards.
            System.Action<IReadOnlyList<FillPatternModel>> cb = Callback;
            UiDispatch.PostToUi(UiDispatcher!, LogTag,
                () => cb(patterns));
        }
        catch (Exception ex)
        {
            Log.Error(LogTag + " Fetching fill patterns", ex);
        }
    }

    /// <summary>
    /// Returns null only for solid fills; if reading the pattern throws, an entry is still returned
    /// with no target and no grids, so it sorts last.
    /// </summary>
    private static PatternEntry? TryBuildPattern(FillPatternElement fp)
    {
        // Nullable to distinguish "unknown/error" from a concrete None target.
        FillPatternTarget? target = null;
        IReadOnlyList<FillGridData> fillGrids = Array.Empty<FillGridData>();

        try
        {
            FillPattern fillPattern = fp.GetFillPattern();

            // Solid fills are left out of the list entirely.
            if (fillPattern.IsSolidFill)
                return null; // solid fills are drawn with FillRegion, skip

            target = fillPattern.Target;

            List<FillGridData> gridList = [];
            foreach (FillGrid grid in fillPattern.GetFillGrids())
            {
                IList<double> segs = grid.GetSegments();
                // An empty segment list means a continuous line, so it maps to a shared empty
                // array rather than a new list.
                IReadOnlyList<double>? segments = segs.Count > 0
                    ? segs.ToList().AsReadOnly()
                    : (IReadOnlyList<double>)Array.Empty<double>();

                gridList.Add(new FillGridData(
                    Angle: grid.Angle,
                    Offset: grid.Offset,
                    Shift: grid.Shift,
                    Segments: segments));
            }

            fillGrids = gridList.AsReadOnly();
        }
        catch (Exception gridEx)
        {
            // Pattern data could not be read. Log and continue; the null target still
            // lets the pattern appear in the list so the entry is not silently dropped.
            Log.Warning(
                $"{LogTag} Could not read pattern data for '{fp.Name}' " +
                $"(id {fp.Id.Value}): {gridEx.Message}");
        }

        // The target is copied into a local after the try block, so the model and the sort key are
        // built from the same value.
        FillPatternTarget? capturedTarget = target;
        return new PatternEntry(
            capturedTarget,
            new FillPatternModel
            {
                Id = fp.Id.Value,
                Name = fp.Name,
                Target = capturedTarget.HasValue
                    ? MaterialAssetLabels.PatternTarget(capturedTarget.Value)
                    : UiStrings.MaterialsPatternNone,
                Grids = fillGrids,
            });
    }

    private sealed record PatternEntry(FillPatternTarget? Target, FillPatternModel Model);
}
