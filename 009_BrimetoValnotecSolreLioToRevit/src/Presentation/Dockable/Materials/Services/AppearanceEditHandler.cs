/*
 * Applies queued appearance edit requests on Revit's API thread, writing each request's values
 * into its material's appearance asset and reporting the re-read material back to the UI. Enqueue
 * may be called from any thread because the queue is concurrent, while Execute drains it inside an
 * AppearanceAssetEditScope plus a Transaction per request. Fixed Generic fields are written first,
 * then the request's free-form Edits. The typed setters look properties up by name in a snapshot
 * of the asset and report whether a write happened, which decides whether the failure dialog
 * appears. After a request is processed, including one that threw, the Callback gets fresh detail
 * through the UI Dispatcher.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

using System.Collections.Concurrent;
using System.Windows.Threading;

using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// Applies pending <see cref="AppearanceEditRequest"/>s to a Revit material's own appearance
/// asset; one Execute() drains whatever is queued. Callers pass already-converted values in this
/// app's internal representation. Writes target the Generic appearance schema's property names.
/// </summary>
public sealed class AppearanceEditHandler : IExternalEventHandler
{
    /// <summary>
    /// FIFO shared between Enqueue callers and Execute, so requests are applied in the order they
    /// were queued.
    /// </summary>
    private readonly ConcurrentQueue<AppearanceEditRequest> _queue = new();

    /// <summary>
    /// Receives the re-read material detail and the request's EditSequence; Callback and
    /// UiDispatcher must both be set or no refresh is posted.
    /// </summary>
    public Action<MaterialDetailModel, long>? Callback { get; set; }
    public Dispatcher?                        UiDispatcher { get; set; }

    public void Enqueue(AppearanceEditRequest request) => _queue.Enqueue(request);

    public string GetName() => nameof(AppearanceEditHandler);

    public void Execute(UIApplication app)
    {
        // Without a model document, the pending requests are discarded rather than kept for a
        // later run.
        if (!ActiveDocumentGuard.TryGetModelDocument(app, out var doc))
        {
            _queue.Clear();
            return;
        }

        if (_queue.IsEmpty) return;

        // Each request is handled on its own; a skipped or failed request does not stop the rest
        // of the queue.
        while (_queue.TryDequeue(out var request))
        {
            var materialId = new ElementId(request.MaterialId);
            // Ids that no longer resolve to a Material are dropped without logging.
            if (doc.GetElement(materialId) is not Autodesk.Revit.DB.Material revitMaterial)
                continue;

            if (revitMaterial.AppearanceAssetId == ElementId.InvalidElementId)
            {
                Log.Error($"[AppearanceEdit] Material {request.MaterialId} has no appearance asset");
                continue;
            }

            var matNameStr = revitMaterial.Name;
            try
            {
                // Both using declarations dispose at the end of this try block, so a continue
                // after Start leaves the scope uncommitted.
                using var editScope = new AppearanceAssetEditScope(doc);
                var editAsset = editScope.Start(revitMaterial.AppearanceAssetId);
                if (editAsset == null)
                {
                    Log.Error($"[AppearanceEdit] editScope.Start returned null for asset {revitMaterial.AppearanceAssetId}");
                    continue;
                }

                using var tx = new Transaction(doc, UiStrings.TransactionEditAppearance);
                var txStatus = tx.Start();
                if (txStatus != TransactionStatus.Started)
                {
                    Log.Error($"[AppearanceEdit] Could not start a transaction for material {request.MaterialId}");
                    continue;
                }

                // Case-insensitive snapshot of the asset's properties, so setter names match
                // regardless of casing; if a name repeats, the last index wins.
                var props = new Dictionary<string, AssetProperty>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < editAsset.Size; i++)
                    props[editAsset[i].Name] = editAsset[i];

                // Only typed setters feed this flag. SetString results are not counted, so a
                // request that changes only the description or keywords still leaves it false.
                bool anyApplied = false;

                // Null or empty strings are skipped, which leaves the current description and
                // keywords untouched.
                SetString(props, SchemaCommon.Description, request.AppearanceDescription);
                SetString(props, SchemaCommon.Keyword,     KeywordsFormatter.ToStorage(request.AppearanceKeywords));
                // Channels arrive as 0–255 and are scaled to 0–1, so 128 becomes about 0.502;
                // SetColor4 keeps the existing alpha.
                anyApplied |= SetColor4(props, "generic_diffuse",                      request.GenericColorR  / 255.0, request.GenericColorG  / 255.0, request.GenericColorB  / 255.0);
                anyApplied |= SetDouble(props, "generic_diffuse_image_fade",           request.GenericImageFade);
                anyApplied |= SetDouble(props, "generic_glossiness",                   request.GenericGlossiness);
                anyApplied |= SetBool  (props, "generic_is_metal",                     request.GenericIsMetal);
                anyApplied |= SetDouble(props, "generic_refraction_index",             request.TransparencyRefractionValue);
                // When self-illumination is disabled, luminance is written as 0.0 instead of the
                // request's SiLuminance.
                anyApplied |= SetDouble(props, "generic_self_illum_luminance",         request.SelfIlluminationEnabled ? request.SiLuminance : 0.0);
                anyApplied |= SetDouble(props, "generic_self_illum_color_temperature", request.SiColorTemperature);
                anyApplied |= SetColor4(props, "generic_self_illum_filter_map",        request.SiFilterColorR / 255.0, request.SiFilterColorG / 255.0, request.SiFilterColorB / 255.0);

                // Free-form edits run after the fixed fields, so an edit naming the same property
                // overwrites them. Missing nullable values fall back to 0 or false, and unknown
                // kinds count as not applied.
                foreach (var edit in request.Edits)
                {
                    anyApplied |= edit.Kind switch
                    {
                        AppearancePropertyKind.Double  => SetDouble (props, edit.RevitPropertyName, edit.DoubleValue.GetValueOrDefault()),
                        AppearancePropertyKind.Boolean => SetBool   (props, edit.RevitPropertyName, edit.BoolValue.GetValueOrDefault()),
                        AppearancePropertyKind.Color4  => SetColor4 (props, edit.RevitPropertyName,
                            edit.ColorR.GetValueOrDefault() / 255.0, edit.ColorG.GetValueOrDefault() / 255.0, edit.ColorB.GetValueOrDefault() / 255.0),
                        AppearancePropertyKind.Integer => SetInteger(props, edit.RevitPropertyName, edit.IntValue.GetValueOrDefault()),
                        _                              => false
                    };
                }

                // Commit the nested appearance-asset edit scope BEFORE ending the outer transaction.
                editScope.Commit(true);

                // A commit is attempted only while the transaction is still open; a status other
                // than Committed is logged, but processing of this request goes on.
                if (!tx.HasEnded())
                {
                    var status = tx.Commit();
                    if (status != TransactionStatus.Committed)
                        Log.Error($"[AppearanceEdit] Transaction ended as {status} for material {request.MaterialId}");
                }

                Log.Info($"[AppearanceEdit] Committed appearance changes for material {request.MaterialId}");

                // The log records why nothing was written: either an empty snapshot, or keys from
                // another schema, which it lists; the user gets a short dialog.
                if (!anyApplied)
                {
                    var reason = props.Count == 0
                        ? "the asset resolved to zero properties (unresolvable/empty asset)"
                        : "none of its property names matched this handler's Generic-schema keys (asset likely uses a different schema). " +
                          $"Asset keys: {string.Join(", ", props.Keys)}";
                    Log.Error($"[AppearanceEdit] No properties were actually written for material {request.MaterialId} ({matNameStr}) — {reason}.");
                    new TaskDialog(UiStrings.AppearanceEditFailedTitle)
                    {
                        MainInstruction = UiStrings.AppearanceEditFailedInstruction(matNameStr),
                        MainContent     = UiStrings.AppearanceEditUnsupportedSchema
                    }.Show();
                }

                // Detail is re-read from the document after the commit. Callback is copied to a
                // local so the posted lambda uses the delegate present at this point.
                if (Callback != null && UiDispatcher != null)
                {
                    var detail = MaterialExtractor.GetMaterialDetail(doc, materialId);
                    var cb     = Callback;
                    var seq    = request.EditSequence;
                    UiDispatch.PostToUi(UiDispatcher, "[AppearanceEdit]", () => cb(detail, seq));
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[AppearanceEdit] processing material {request.MaterialId}", ex);
                // The user sees the exception message, and the UI is still refreshed afterwards so
                // it shows the material's actual state after the failed edit.
                new TaskDialog(UiStrings.AppearanceEditFailedTitle)
                {
                    MainInstruction = UiStrings.AppearanceEditFailedInstruction(matNameStr),
                    MainContent     = UiStrings.AppearanceEditUnexpectedError(ex.Message)
                }.Show();

                // A failure while refreshing is caught here and logged only as a warning, so it
                // does not escape Execute.
                try
                {
                    if (Callback != null && UiDispatcher != null)
                    {
                        var detail = MaterialExtractor.GetMaterialDetail(doc, materialId);
                        var cb     = Callback;
                        var seq    = request.EditSequence;
                        UiDispatch.PostToUi(UiDispatcher, "[AppearanceEdit]", () => cb(detail, seq));
                    }
                }
                catch (Exception refreshEx)
                {
                    Log.Warning($"[AppearanceEdit] Could not refresh after the failed edit: {refreshEx.Message}");
                }
            }
        }
    }

    // ---- per-property setters ----
    private static bool TrySet<TProperty>(Dictionary<string, AssetProperty> props, string name, string kind, Action<TProperty> apply)
        where TProperty : AssetProperty
    {
        // Writes only when the name exists and the property is a TProperty. Any exception from the
        // lookup or from apply is swallowed and reported as false, which lets SetDouble go on to
        // try the distance type.
        try
        {
            if (props.TryGetValue(name, out var raw) && raw is TProperty typed)
            {
                apply(typed);
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    private static void SetString(Dictionary<string, AssetProperty> props, string name, string? value)
    {
        // Unlike the other setters, this one also checks IsReadOnly and IsValidValue before
        // writing, and it reports no result.
        if (string.IsNullOrEmpty(value)) return;
        try
        {
            if (props.TryGetValue(name, out var raw) && raw is AssetPropertyString typed
                && !typed.IsReadOnly
                && typed.IsValidValue(value))
                typed.Value = value;
        }
        catch (Exception) { }
    }

    // Some properties are stored as AssetPropertyDistance rather than a plain AssetPropertyDouble,
    // so the distance form is tried as a fallback.
    private static bool SetDouble(Dictionary<string, AssetProperty> props, string name, double value) =>
        TrySet<AssetPropertyDouble>(props, name, "double", p => p.Value = value)
        || TrySet<AssetPropertyDistance>(props, name, "distance", p => p.Value = value);

    private static bool SetBool(Dictionary<string, AssetProperty> props, string name, bool value) =>
        TrySet<AssetPropertyBoolean>(props, name, "bool", p => p.Value = value);

    private static bool SetInteger(Dictionary<string, AssetProperty> props, string name, int value) =>
        TrySet<AssetPropertyInteger>(props, name, "integer", p => p.Value = value);

    private static bool SetColor4(Dictionary<string, AssetProperty> props, string name, double r, double g, double b)
    {
        return TrySet<AssetPropertyDoubleArray4d>(props, name, "color", p =>
        {
            var existing = p.GetValueAsDoubles();
            // Alpha is kept from the existing array when it has at least four values, otherwise it
            // becomes 1.0; for example, existing [0.2, 0.3, 0.4, 0.5] with new 1, 0, 0 gives [1,
            // 0, 0, 0.5].
            double alpha = existing != null && existing.Count >= 4 ? existing[3] : 1.0;
            p.SetValueAsDoubles(new List<double> { r, g, b, alpha });
        });
    }
}
