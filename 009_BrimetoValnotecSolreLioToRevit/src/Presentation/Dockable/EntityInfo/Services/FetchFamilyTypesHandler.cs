using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services;

/// <summary>
/// Revit-thread external event that fetches the list of model-category element types with their
/// family names and preview images. An optional <see cref="CategoryIdValue"/> narrows the list to
/// types of that category.
/// </summary>
public sealed class FetchFamilyTypesHandler : IExternalEventHandler
{
    public Action<IReadOnlyList<FamilyTypeItem>>? Callback { get; set; }
    public System.Windows.Threading.Dispatcher? UiDispatcher { get; set; }

    /// <summary>
    /// Size of the preview image requested for each type.
    /// </summary>
    private static readonly Size PreviewSize = new Size(40, 40);

    /// <summary>
    /// Revit <see cref="ElementType.Category"/>.Id value to filter by, or -1 to list all types.
    /// </summary>
    public long CategoryIdValue { get; set; } = -1L;

    public string GetName() => "Trimble ValnoTec Fetch Family Types";

    public void Execute(UIApplication app)
    {
        // Both must be set before the event is raised; without either, nothing is fetched and no
        // callback runs.
        if (Callback == null || UiDispatcher == null)
            return;

        // Starts empty so the callback still receives a list when there is no valid document or
        // fetching throws.
        IReadOnlyList<FamilyTypeItem> items = Array.Empty<FamilyTypeItem>();
        try
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc != null && doc.IsValidObject)
                items = FetchTypes(doc);
        }
        catch (Exception ex)
        {
            Domain.Log.Error("[FetchFamilyTypes] Fetching family types", ex);
        }

        // Captured before posting so the UI work uses the callback set now, even if the property
        // is reassigned before the dispatch runs.
        Action<IReadOnlyList<FamilyTypeItem>> cb = Callback;
        UiDispatch.PostToUi(UiDispatcher, "[FetchFamilyTypes]",
            () => cb(items));
    }

    private IReadOnlyList<FamilyTypeItem> FetchTypes(Document doc)
    {
        IEnumerable<ElementType> types = new FilteredElementCollector(doc)
            .OfClass(typeof(ElementType))
            .Cast<ElementType>();

        // Category filter runs first; types without a category never match it.
        if (CategoryIdValue != -1L)
            types = types.Where(t => t.Category?.Id?.Value == CategoryIdValue);

        // Only model categories are kept, so annotation and other non-model types are left out
        // even when their category is requested.
        types = types.Where(t => t.Category is { CategoryType: CategoryType.Model });

        return types.Select(t =>
        {
            // For loadable families the Family's own name is preferred, falling back to FamilyName
            // and then to an empty string, so sorting never sees null.
            string family = t is FamilySymbol s
                ? s.Family?.Name ?? t.FamilyName ?? ""
                : t.FamilyName ?? "";

            byte[]? bytes = null;
            try
            {
                using Bitmap? thumb = t.GetPreviewImage(PreviewSize);
                if (thumb != null)
                {
                    using var ms = new MemoryStream();
                    thumb.Save(ms, ImageFormat.Png);
                    bytes = ms.ToArray();
                }
            }
            catch (Exception)
            {
                // Not every type exposes a preview image.
            }

            return new FamilyTypeItem
            {
                SymbolId = t.Id.Value,
                FamilyName = family,
                TypeName = t.Name,
                PreviewBytes = bytes
            };
        })
        .OrderBy(i => i.FamilyName, StringComparer.OrdinalIgnoreCase)
        .ThenBy(i => i.TypeName, StringComparer.OrdinalIgnoreCase)
        .ToList()
        .AsReadOnly();
    }
}
