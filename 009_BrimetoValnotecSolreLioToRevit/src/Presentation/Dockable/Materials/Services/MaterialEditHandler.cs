using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

/// <summary>
/// The dock pushes a <see cref="MaterialEditRequest"/> via
/// <see cref="ExternalEvent.Raise"/>; on the UI thread we open one transaction,
/// apply the change for the requested section, commit, then post the fresh
/// <see cref="MaterialInfoModel"/> back to the dock so the open card shows the
/// new values.
/// </summary>
public sealed class MaterialEditHandler : IExternalEventHandler
{
    /// <summary>
    /// One queued edit; the dock posts a request per user action and the
    /// handler drains the queue FIFO on the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<MaterialEditRequest> _queue = new();

    /// <summary>Labels reported when the material has no physical asset to edit.</summary>
    private static readonly string[] PhysicalFieldLabels =
    {
        "Physical Name", "Physical Description", "Keywords", "Subclass", "Source", "Source URL",
        "Density", "Thermal Expansion Coefficient", "Young's Modulus", "Poisson's Ratio", "Shear Modulus", "Strength"
    };

    /// <summary>Labels reported when the material has no thermal asset to edit.</summary>
    private static readonly string[] ThermalFieldLabels =
    {
        "Thermal Name", "Thermal Description", "Keywords", "Subclass", "Source", "Source URL",
        "Thermal Conductivity", "Specific Heat", "Density", "Emissivity"
    };

    /// <summary>
    /// Optional callback to deliver a refreshed <see cref="MaterialInfoModel"/>
    /// after an edit. Wired by the dock at construction; the
    /// callback itself dispatches to the UI thread.
    /// </summary>
    public Action<MaterialInfoModel>? Callback { get; set; }

    /// <summary>
    /// Dispatcher used to bounce the post-edit refresh back onto the UI
    /// thread. Wired by the dock at construction.
    /// </summary>
    public System.Windows.Threading.Dispatcher? UiDispatcher { get; set; }

    /// <summary>
    /// Enqueue an edit for processing on the next ExternalEvent raise.
    /// </summary>
    public void Enqueue(MaterialEditRequest request) => _queue.Enqueue(request);

    /// <summary>
    /// UI-thread entry point. Drains the queue, applies each request, and
    /// posts a refreshed <see cref="MaterialInfoModel"/> back to the dock
    /// through <see cref="Callback"/>.
    /// </summary>
    public void Execute(UIApplication app)
    {
        // The UIDocument can be null when the user raised the external event from a
        // document they have since closed; never let that escalate into a hard fault.
        if (!ActiveDocumentGuard.TryGetModelDocument(app, out var doc))
        {
            // Requests queued against a document that is no longer the active model are discarded
            // rather than carried over. They would otherwise be applied to whatever document is
            // active on the next raise.
            _queue.Clear();
            return;
        }

        // A raise with nothing queued, for example a second raise after the queue was already
        // drained, returns without touching the document.
        if (_queue.IsEmpty)
        {
            return;
        }

        while (_queue.TryDequeue(out var req))
        {
            var matId = new ElementId(req.MaterialId);
            if (doc.GetElement(matId) is not Material mat)
            {
                Log.Error($"[MaterialEdit] MaterialId {req.MaterialId} not found or not a Material (section={req.Section})");
                // An unknown or non-material id is logged and dropped. No dialog and no refresh
                // are produced for it.
                continue;
            }
            // The name is captured before any rename runs, so failure dialogs name the material as
            // the user knew it.
            var materialName = mat.Name;
            try
            {
                using var t = new Transaction(doc, UiStrings.TransactionEditMaterial);
                if (t.Start() != TransactionStatus.Started)
                {
                    Log.Error($"[MaterialEdit] Could not start a transaction for material {req.MaterialId}");
                    // Continuing skips this request only. Later requests in the queue are still
                    // attempted in their own transactions.
                    continue;
                }
                // Dispatch once: a readable map of section → apply function, then a
                // single pipeline (apply → commit → refresh → notify).
                var failedFields = req.Section switch
                {
                    MaterialEditSection.Identity => ApplyIdentity(mat, req),
                    MaterialEditSection.Rename => ApplyRename(mat, req),
                    MaterialEditSection.Physical => ApplyPhysical(doc, mat, req),
                    MaterialEditSection.Thermal => ApplyThermal(doc, mat, req),
                    MaterialEditSection.Graphics => ApplyGraphics(mat, req),
                    _ => new List<string>(),
                };
                // All field setters above have run inside this one transaction, so one commit
                // covers the whole request. Fields that were rejected individually do not roll
                // back the others.
                var status = t.Commit();
                Log.Info($"[MaterialEdit] Applied {req.Section} edits to material {req.MaterialId} ({mat.Name}), status={status}");
                if (req.Section == MaterialEditSection.Graphics)
                {
                    // Any Graphics edit can affect what's rendered in the model; refresh
                    // the active view so the change shows immediately.
                    app.ActiveUIDocument?.RefreshActiveView();
                }
                // A commit failure takes precedence. The rejected-field dialog is shown only when
                // the commit succeeded, so at most one dialog appears per request.
                if (!TransactionLogging.CheckCommit(status, "MaterialEdit", $"Edit Material {req.MaterialId} ({mat.Name})"))
                {
                    // Not reporting a commit that didn't happen would leave the
                    // dialog claiming success — say so explicitly.
                    ShowMaterialEditFailure(materialName, UiStrings.MaterialEditNotCommitted);
                }
                else if (failedFields.Count > 0)
                {
                    Log.Error($"[MaterialEdit] Fields rejected for material {req.MaterialId} ({mat.Name}): {string.Join(", ", failedFields)}");
                    ShowMaterialEditFailure(materialName, UiStrings.MaterialEditFieldsRejected(MaterialAssetLabels.EditFieldList(failedFields)));
                }
                // The refresh is posted on every path that reaches a started transaction, whether
                // it succeeded or failed, so the card shows what the document actually holds.
                PostMaterialInfo(doc, matId);
            }
            catch (Exception ex)
            {
                Log.Error($"[MaterialEdit] processing material {req.MaterialId}", ex);
                ShowMaterialEditFailure(materialName, UiStrings.ReasonGeneric);
                // A request that threw is still refreshed, so the card drops values that Revit did
                // not keep. The loop then moves on to the next queued request.
                PostMaterialInfo(doc, matId);
            }
        }
    }

    /// <summary>Name of this external event handler.</summary>
    public string GetName() => "MaterialEditHandler";

    /// <summary>Shows a modal warning when a material edit could not be applied.</summary>
    /// <param name="materialName">Human-readable name of the material being edited.</param>
    /// <param name="content">The reason shown as the dialog's main content.</param>
    private static void ShowMaterialEditFailure(string materialName, string content) =>
        new TaskDialog(UiStrings.MaterialEditFailedTitle)
        {
            MainInstruction = UiStrings.MaterialEditFailedInstruction(materialName),
            MainContent = content
        }.Show();

    /// <summary>
    /// Reads back the post-edit <see cref="MaterialInfoModel"/> and pushes it
    /// through <see cref="Callback"/> on the dock's UI thread. Without this,
    /// the open card never sees the committed values so the editor
    /// appears to silently fail.
    /// </summary>
    private void PostMaterialInfo(Document doc, ElementId matId)
    {
        // Both properties must be wired. Without a dispatcher there is no way to reach the dock's
        // thread, so the refresh is skipped rather than run here.
        if (Callback is null || UiDispatcher is null)
        {
            return;
        }
        try
        {
            var info = MaterialExtractor.GetMaterialInfo(doc, matId);
            // A null from the extractor means no refresh is sent, and the card keeps its previous
            // values.
            if (info is null)
            {
                return;
            }
            // Capture the current callback so a later change of the property
            // doesn't affect the queued post.
            var cb = Callback;
            // Posting the callback keeps the dock's update off this thread. The lambda captures
            // this particular info instance.
            UiDispatch.PostToUi(UiDispatcher, "[MaterialEdit]", () => cb(info));
        }
        catch (Exception ex)
        {
            // A refresh failure is only a warning. The edit itself has already been committed at
            // this point.
            Log.Warning($"[MaterialEdit] Could not refresh material {matId.Value} after the edit: {ex.Message}");
        }
    }

    /// <summary>
    /// Name-only edit: renames the Revit Material element when the new name is
    /// non-empty and differs from the current one. Returns the labels of fields
    /// Revit rejected (normally none) so the handler can surface a dialog.
    /// </summary>
    /// <param name="mat">Target material.</param>
    /// <param name="req">Edit request; <see cref="MaterialEditRequest.NewMaterialName"/> is the only field read.</param>
    private static List<string> ApplyRename(Material mat, MaterialEditRequest req)
    {
        var failed = new List<string>();
        // A blank name or the current name leaves the element untouched, so an unchanged identity
        // card never triggers a rename.
        if (!string.IsNullOrWhiteSpace(req.NewMaterialName) && req.NewMaterialName != mat.Name)
        {
            try
            {
                mat.Name = req.NewMaterialName;
            }
            catch (Exception ex)
            {
                Log.Error($"[MaterialEdit] Renaming material {mat.Id.Value} to '{req.NewMaterialName}'", ex);
                failed.Add("Name");
            }
        }
        return failed;
    }

    /// <summary>
    /// Identity-section edit: applies the rename plus all material identity
    /// metadata fields (class, description, comments, manufacturer, model,
    /// URL, mark, keynote, cost). An empty class and a blank cost are skipped.
    /// </summary>
    /// <param name="mat">Target material.</param>
    /// <param name="req">Edit request; all identity fields are read.</param>
    private static List<string> ApplyIdentity(Material mat, MaterialEditRequest req)
    {
        // Identity reuses the rename result list, so a rename failure and metadata failures are
        // reported together.
        var failed = ApplyRename(mat, req);
        // An empty class leaves the current class in place. Unlike the name, a whitespace-only
        // class is still written.
        if (!string.IsNullOrEmpty(req.NewMaterialClass))
        {
            try
            {
                mat.MaterialClass = req.NewMaterialClass;
            }
            catch (Exception ex)
            {
                Log.Error($"[MaterialEdit] Setting Class (material {mat.Id.Value})", ex);
                failed.Add("Class");
            }
        }
        if (!SetParam(mat, BuiltInParameter.ALL_MODEL_DESCRIPTION, req.NewDescription)) failed.Add("Description");
        if (!SetParam(mat, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, req.NewComments)) failed.Add("Comments");
        if (!SetParam(mat, BuiltInParameter.ALL_MODEL_MANUFACTURER, req.NewManufacturer)) failed.Add("Manufacturer");
        if (!SetParam(mat, BuiltInParameter.ALL_MODEL_MODEL, req.NewModel)) failed.Add("Model");
        if (!SetParam(mat, BuiltInParameter.ALL_MODEL_URL, req.NewUrl)) failed.Add("URL");
        if (!SetParam(mat, BuiltInParameter.ALL_MODEL_MARK, req.NewMark)) failed.Add("Mark");
        if (!SetParam(mat, BuiltInParameter.KEYNOTE_PARAM, req.NewKeynote)) failed.Add("Keynote");
        try
        {
            var costParam = mat.get_Parameter(BuiltInParameter.ALL_MODEL_COST);
            // A missing cost parameter or a blank entry is skipped without counting as a failure.
            if (costParam is not null && !string.IsNullOrWhiteSpace(req.NewCost))
            {
                bool set;
                // Cost may be stored as text or as a number. Text is written as typed, and a
                // number must parse first.
                if (costParam.StorageType == StorageType.String)
                {
                    set = costParam.Set(req.NewCost);
                }
                else if (costParam.StorageType == StorageType.Double
                    && UiFormat.TryParseDouble(req.NewCost, out var costValue))
                {
                    set = costParam.Set(costValue);
                }
                else
                {
                    // Any other storage type, or text that does not parse as a number, is reported
                    // as a rejected Cost.
                    set = false;
                }
                if (!set)
                {
                    Log.Error($"[MaterialEdit] Parameter.Set returned false for Cost (material {mat.Id.Value})");
                    failed.Add("Cost");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Setting Cost (material {mat.Id.Value})", ex);
            failed.Add("Cost");
        }
        return failed;
    }

    /// <summary>
    /// Graphics-section edit: applies shading colour, transparency, shininess,
    /// smoothness, surface/cut pattern colours and the foreground /
    /// background surface and cut pattern selections. A non-positive pattern id
    /// means "no pattern" and clears that slot via
    /// <see cref="ElementId.InvalidElementId"/>.
    /// </summary>
    private static List<string> ApplyGraphics(Material mat, MaterialEditRequest req)
    {
        var failed = new List<string>();
        // Each setter is isolated, so a rejected colour or pattern does not stop the remaining
        // graphics slots from being written.
        TrySet(mat, m => m.Color = new Color(req.NewColorR, req.NewColorG, req.NewColorB), "Color", failed);
        // The values are clamped before assignment, so out-of-range input is silently limited:
        // transparency and smoothness to 0 to 100, and shininess to 0 to 128.
        TrySet(mat, m => m.Transparency = Math.Clamp(req.NewTransparency, 0, 100), "Transparency", failed);
        TrySet(mat, m => m.Shininess = Math.Clamp(req.NewShininess, 0, 128), "Shininess", failed);
        TrySet(mat, m => m.Smoothness = Math.Clamp(req.NewSmoothness, 0, 100), "Smoothness", failed);
        TrySet(mat, m => m.UseRenderAppearanceForShading = req.NewUseRenderAppearance, "Use Render Appearance", failed);
        TrySet(mat, m => m.SurfaceForegroundPatternColor = new Color(req.NewSurfaceFgColorR, req.NewSurfaceFgColorG, req.NewSurfaceFgColorB), "Surface Foreground Pattern Color", failed);
        TrySet(mat, m => m.SurfaceBackgroundPatternColor = new Color(req.NewSurfaceBgColorR, req.NewSurfaceBgColorG, req.NewSurfaceBgColorB), "Surface Background Pattern Color", failed);
        TrySet(mat, m => m.CutForegroundPatternColor = new Color(req.NewCutFgColorR, req.NewCutFgColorG, req.NewCutFgColorB), "Cut Foreground Pattern Color", failed);
        TrySet(mat, m => m.CutBackgroundPatternColor = new Color(req.NewCutBgColorR, req.NewCutBgColorG, req.NewCutBgColorB), "Cut Background Pattern Color", failed);
        // A pattern id of 0 or below clears this slot rather than failing.
        TrySet(mat, m => m.SurfaceForegroundPatternId = ToPatternId(req.NewSurfaceFgPatternId), "Surface Foreground Pattern", failed);
        TrySet(mat, m => m.SurfaceBackgroundPatternId = ToPatternId(req.NewSurfaceBgPatternId), "Surface Background Pattern", failed);
        TrySet(mat, m => m.CutForegroundPatternId = ToPatternId(req.NewCutFgPatternId), "Cut Foreground Pattern", failed);
        TrySet(mat, m => m.CutBackgroundPatternId = ToPatternId(req.NewCutBgPatternId), "Cut Background Pattern", failed);
        return failed;
    }

    /// <summary>Applies one Material setter, isolating its failure so one rejected slot doesn't drop the rest.</summary>
    /// <param name="mat">Target material.</param>
    /// <param name="setter">The assignment to perform.</param>
    /// <param name="label">Label surfaced on failure.</param>
    /// <param name="failed">Accumulator that receives the label on failure.</param>
    private static void TrySet(Material mat, Action<Material> setter, string label, List<string> failed)
    {
        try
        {
            setter(mat);
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Setting {label} (material {mat.Id.Value})", ex);
            failed.Add(label);
        }
    }

    /// <summary>
    /// Converts a pattern id from the request JSON to an <see cref="ElementId"/>.
    /// A non-positive value maps to <see cref="ElementId.InvalidElementId"/>,
    /// which is Revit's documented "no pattern" sentinel for <c>Material</c>.
    /// </summary>
    /// <param name="patternIdValue">Raw id value from the JSON; non-positive clears the slot.</param>
    private static ElementId ToPatternId(long patternIdValue)
        => patternIdValue > 0 ? new ElementId(patternIdValue) : ElementId.InvalidElementId;

    /// <summary>
    /// Sets a String-storage parameter, skipping parameters known to be
    /// read-only so Revit doesn't fire an unrecoverable read-only-set
    /// exception. Returns <c>true</c> on success and <c>false</c> on any
    /// failure; every failure path logs an error so the file log
    /// always explains why a particular field was skipped.
    /// </summary>
    private static bool TrySetStringParam(Func<Parameter?> resolve, string value, string label, long elementId)
    {
        try
        {
            var p = resolve();
            if (p is null)
            {
                // SetParam and SetKeywords both depend on this: a parameter that the element lacks
                // is not reported as a rejected field.
                return true; // not present — nothing to set, not an error
            }
            // IsReadOnly is checked first, so Set is never called on a read-only parameter. A
            // read-only parameter and a false from Set are reported the same way.
            if (p.IsReadOnly || !p.Set(value))
            {
                Log.Error($"[MaterialEdit] Could not set {label} (element {elementId}) — read-only or Set() returned false");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Setting {label} (element {elementId})", ex);
            return false;
        }
    }

    /// <summary>
    /// Sets a string <see cref="BuiltInParameter"/> on the given element. Absent
    /// parameters are skipped (not an error); present-but-unsettable ones return
    /// <c>false</c> via <see cref="TrySetStringParam"/>.
    /// </summary>
    /// <param name="elem">Element to mutate.</param>
    /// <param name="bip">Parameter to set.</param>
    /// <param name="value">New string value.</param>
    private static bool SetParam(Element elem, BuiltInParameter bip, string value)
        => TrySetStringParam(() => elem.get_Parameter(bip), value, bip.ToString(), elem.Id.Value);

    /// <summary>
    /// Writes the Keywords value into the element's Keywords parameter,
    /// skipping the write when the displayed value is unchanged so an
    /// untouched keyword field isn't rewritten (see
    /// <see cref="KeywordsFormatter.ToStorage"/>).
    /// </summary>
    /// <param name="elem">Element to mutate.</param>
    /// <param name="value">New keywords value as the user typed it.</param>
    private static bool SetKeywords(Element elem, string value)
    {
        var existing = MaterialExtractor.FindKeywordsParameter(elem);
        // The stored value and the typed value are compared in display form after trimming.
        // Without this check, an untouched keywords field would be rewritten in storage form even
        // though nothing changed.
        if (existing is not null
            && string.Equals(KeywordsFormatter.ToDisplay(existing.AsString() ?? string.Empty), value.Trim(), StringComparison.Ordinal))
        {
            return true;
        }
        // When the element has no keywords parameter, the resolver returns null, TrySetStringParam
        // treats that as success, and nothing is written.
        return TrySetStringParam(() => existing, KeywordsFormatter.ToStorage(value), "Keywords", elem.Id.Value);
    }

    /// <summary>
    /// Edits the Material element's attached Physical StructuralAsset asset
    /// element via its <see cref="PropertySetElement"/> parameters. Non-isotropic
    /// assets use the axis-tagged parameters for the single-value inputs
    /// (Young's modulus, Poisson's ratio, shear modulus, thermal expansion);
    /// the Y / Z inputs always target their axis-tagged parameters.
    /// </summary>
    /// <param name="doc">Revit document.</param>
    /// <param name="mat">Target material.</param>
    /// <param name="req">Edit request; empty strings and the structural asset's actual material class gate which fields apply.</param>
    private static List<string> ApplyPhysical(Document doc, Material mat, MaterialEditRequest req)
    {
        var failed = new List<string>();
        // With no physical asset, every physical label is reported as rejected, because none of
        // the requested values could be applied.
        if (mat.StructuralAssetId == ElementId.InvalidElementId ||
            doc.GetElement(mat.StructuralAssetId) is not PropertySetElement physPse)
        {
            failed.AddRange(PhysicalFieldLabels);
            return failed;
        }

        TrySetStructuralAssetName(physPse, req.NewPhysicalName, mat, failed);
        if (!SetParam(physPse, BuiltInParameter.PROPERTY_SET_DESCRIPTION, req.NewPhysicalDescription)) failed.Add("Physical Description");

        // Non-isotropic assets need the axis-tagged parameters.
        var asset = physPse.GetStructuralAsset();
        // A missing structural asset counts as non-isotropic, so the axis-tagged parameters are
        // chosen whenever the behaviour cannot be read.
        var orthotropic = asset is null || asset.Behavior != StructuralBehavior.Isotropic;
        // Closure-as-helper for picking axis-tagged params on the fly.
        BuiltInParameter Axis(BuiltInParameter single, BuiltInParameter x) => orthotropic ? x : single;

        // Keywords are compared against the stored value in display form and written in storage
        // form.
        if (!SetKeywords(physPse, req.NewPhysicalKeywords)) failed.Add("Keywords");
        if (!SetParam(physPse, BuiltInParameter.PHY_MATERIAL_PARAM_SUBCLASS, req.NewPhysicalSubclass)) failed.Add("Subclass");
        TrySetNumericParam(physPse, req.NewPhysicalDensity,
            UnitTypeId.KilogramsPerCubicMeter, BuiltInParameter.PHY_MATERIAL_PARAM_STRUCTURAL_DENSITY,
            "Density", failed);
        TrySetNumericParam(physPse, req.NewPhysicalThermalExpansionCoeff,
            UnitTypeId.InverseDegreesCelsius, Axis(BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF, BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF1),
            "Thermal Expansion Coefficient", failed);
        if (!SetParam(physPse, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE, req.NewPhysicalSource)) failed.Add("Source");
        if (!SetParam(physPse, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE_URL, req.NewPhysicalSourceUrl)) failed.Add("Source URL");
        // Moduli are typed in MPa; TrySetNumericParam scales them through
        // UnitUtils.ConvertToInternalUnits before Parameter.Set.
        TrySetNumericParam(physPse, req.NewYoungModulus, UnitTypeId.Megapascals, Axis(BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD, BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD1), "Young's Modulus", failed);
        // The Y and Z inputs always target their axis-tagged parameters, whatever the behaviour.
        // On an asset that lacks them, get_Parameter returns null and the write is skipped with a
        // warning.
        TrySetNumericParam(physPse, req.NewYoungModulusY, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD2, "Young's Modulus Y", failed);
        TrySetNumericParam(physPse, req.NewYoungModulusZ, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_YOUNG_MOD3, "Young's Modulus Z", failed);
        // Poisson's ratio is dimensionless; pass null unit so
        // TrySetNumericParam writes the user's value through verbatim
        // rather than applying a unit conversion.
        TrySetNumericParam(physPse, req.NewPoissonRatio, null, Axis(BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD, BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD1), "Poisson's Ratio", failed);
        TrySetNumericParam(physPse, req.NewPoissonRatioY, null, BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD2, "Poisson's Ratio Y", failed);
        TrySetNumericParam(physPse, req.NewPoissonRatioZ, null, BuiltInParameter.PHY_MATERIAL_PARAM_POISSON_MOD3, "Poisson's Ratio Z", failed);
        TrySetNumericParam(physPse, req.NewShearModulus, UnitTypeId.Megapascals, Axis(BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD, BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD1), "Shear Modulus", failed);
        TrySetNumericParam(physPse, req.NewShearModulusY, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD2, "Shear Modulus Y", failed);
        TrySetNumericParam(physPse, req.NewShearModulusZ, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_MOD3, "Shear Modulus Z", failed);
        TrySetNumericParam(physPse, req.NewPhysicalThermalExpansionCoeffY, UnitTypeId.InverseDegreesCelsius, BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF2, "Thermal Expansion Coefficient Y", failed);
        TrySetNumericParam(physPse, req.NewPhysicalThermalExpansionCoeffZ, UnitTypeId.InverseDegreesCelsius, BuiltInParameter.PHY_MATERIAL_PARAM_EXP_COEFF3, "Thermal Expansion Coefficient Z", failed);

        // Class-specific strength fields
        switch (physPse.GetStructuralAsset()?.StructuralAssetClass)
        {
            case StructuralAssetClass.Metal:
                TrySetNumericParam(physPse, req.NewYieldStrength, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_YIELD_STRESS, "Yield Strength", failed);
                TrySetNumericParam(physPse, req.NewTensileStrength, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_TENSILE_STRENGTH, "Tensile Strength", failed);
                // A null flag counts as true here, because only an explicit false writes 0. A
                // request that leaves the flag unset therefore turns the thermally treated
                // parameter on.
                TrySetIntegerParam(physPse, req.NewThermallyTreated != false ? 1 : 0, BuiltInParameter.PHY_MATERIAL_PARAM_THERMALLY_TREATED, "Thermally Treated", failed);
                break;
            case StructuralAssetClass.Wood:
                TrySetNumericParam(physPse, req.NewYieldStrength, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_YIELD_STRESS, "Yield Strength", failed);
                TrySetNumericParam(physPse, req.NewTensileStrength, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_MINIMUM_TENSILE_STRENGTH, "Tensile Strength", failed);
                if (!SetParam(physPse, BuiltInParameter.PHY_MATERIAL_PARAM_SPECIES, req.NewWoodSpecies)) failed.Add("Species");
                if (!SetParam(physPse, BuiltInParameter.PHY_MATERIAL_PARAM_GRADE, req.NewWoodGrade)) failed.Add("Strength Grade");
                TrySetNumericParam(physPse, req.NewWoodBending, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_BENDING, "Bending", failed);
                TrySetNumericParam(physPse, req.NewWoodCompressionParallel, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_COMPRESSION_PARALLEL, "Compression Parallel to Grain", failed);
                TrySetNumericParam(physPse, req.NewWoodCompressionPerpendicular, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_COMPRESSION_PERPENDICULAR, "Compression Perpendicular to Grain", failed);
                TrySetNumericParam(physPse, req.NewWoodShearParallel, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_PARALLEL, "Shear Parallel to Grain", failed);
                TrySetNumericParam(physPse, req.NewWoodTensionParallel, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_TENSION_PARALLEL, "Tension Parallel to Grain", failed);
                TrySetNumericParam(physPse, req.NewWoodTensionPerpendicular, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_TENSION_PERPENDICULAR, "Tension Perpendicular to Grain", failed);
                TrySetNumericParam(physPse, req.NewWoodAverageModulus, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_AVERAGE_MODULUS, "Average Modulus", failed);
                break;
            case StructuralAssetClass.Concrete:
                TrySetNumericParam(physPse, req.NewConcreteCompression, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION, "Concrete Compression", failed);
                // The shear strength reduction is passed with a null unit, so it is stored exactly
                // as typed.
                TrySetNumericParam(physPse, req.NewConcreteShearStrengthReduction, null, BuiltInParameter.PHY_MATERIAL_PARAM_SHEAR_STRENGTH_REDUCTION, "Shear Strength Reduction", failed);
                TrySetNumericParam(physPse, req.NewConcreteBendingReinforcement, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_BENDING_REINFORCEMENT, "Bending Reinforcement", failed);
                TrySetNumericParam(physPse, req.NewConcreteShearReinforcement, UnitTypeId.Megapascals, BuiltInParameter.PHY_MATERIAL_PARAM_CONCRETE_SHEAR_REINFORCEMENT, "Shear Reinforcement", failed);
                // Same rule as the metal flag: null writes 1, and only an explicit false writes 0.
                TrySetIntegerParam(physPse, req.NewConcreteLightweight != false ? 1 : 0, BuiltInParameter.PHY_MATERIAL_PARAM_LIGHT_WEIGHT, "Lightweight", failed);
                break;
        }

        return failed;
    }

    /// <summary>Sets the structural asset's Name attribute when it differs, logging failures.</summary>
    /// <param name="physPse">The material's physical asset element.</param>
    /// <param name="newName">Requested name (blank leaves the name untouched).</param>
    /// <param name="mat">The owning material, for diagnostics.</param>
    /// <param name="failed">Failure accumulator.</param>
    private static void TrySetStructuralAssetName(PropertySetElement physPse, string newName, Material mat, List<string> failed)
    {
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }
        try
        {
            var asset = physPse.GetStructuralAsset();
            if (asset is null || newName == asset.Name)
            {
                return;
            }
            asset.Name = newName;
            // The asset is copied, renamed and written back. The assignment alone does not change
            // the element until SetStructuralAsset stores the copy.
            physPse.SetStructuralAsset(asset);
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Renaming structural asset (material {mat.Id.Value})", ex);
            failed.Add("Physical Name");
        }
    }

    /// <summary>
    /// Edits the Material's attached Thermal asset element via its
    /// <see cref="PropertySetElement"/> parameters. Numeric values are
    /// converted from their display unit to Revit's internal units;
    /// dimensionless properties (emissivity, porosity, …) are stored as typed.
    /// </summary>
    /// <param name="doc">Revit document.</param>
    /// <param name="mat">Target material.</param>
    /// <param name="req">Edit request; the thermal asset's actual type gates the gas / liquid / solid fields.</param>
    private static List<string> ApplyThermal(Document doc, Material mat, MaterialEditRequest req)
    {
        var failed = new List<string>();
        // With no thermal asset, every thermal label is reported as rejected, because none of the
        // requested values could be applied.
        if (mat.ThermalAssetId == ElementId.InvalidElementId ||
            doc.GetElement(mat.ThermalAssetId) is not PropertySetElement thermalPse)
        {
            failed.AddRange(ThermalFieldLabels);
            return failed;
        }

        TrySetThermalAssetName(thermalPse, req.NewThermalName, mat, failed);
        // Common foundational fields
        TrySetNumericParam(thermalPse, req.NewThermalConductivity, UnitTypeId.WattsPerMeterKelvin,
            BuiltInParameter.PHY_MATERIAL_PARAM_THERMAL_CONDUCTIVITY, "Thermal Conductivity", failed);
        TrySetNumericParam(thermalPse, req.NewSpecificHeat, UnitTypeId.JoulesPerGramDegreeCelsius,
            BuiltInParameter.PHY_MATERIAL_PARAM_SPECIFIC_HEAT, "Specific Heat", failed);
        // Density uses the same built-in parameter as the physical asset, but here it is written
        // to the thermal asset element.
        TrySetNumericParam(thermalPse, req.NewThermalDensity, UnitTypeId.KilogramsPerCubicMeter,
            BuiltInParameter.PHY_MATERIAL_PARAM_STRUCTURAL_DENSITY, "Density", failed);
        TrySetNumericParam(thermalPse, req.NewEmissivity, null,
            BuiltInParameter.PHY_MATERIAL_PARAM_EMISSIVITY, "Emissivity", failed);

        // Type-specific writes — gated by the asset's ThermalMaterialType so
        // we never try to write a parameter that doesn't belong to the
        // current type.
        var asset = thermalPse.GetThermalAsset();
        // A null asset or an unlisted type falls through with no type-specific writes. The common
        // fields above have already been applied by then.
        switch (asset?.ThermalMaterialType)
        {
            case ThermalMaterialType.Gas:
                TrySetNumericParam(thermalPse, req.NewGasViscosity, UnitTypeId.PascalSeconds,
                    BuiltInParameter.PHY_MATERIAL_PARAM_GAS_VISCOSITY, "Gas Viscosity", failed);
                TrySetNumericParam(thermalPse, req.NewCompressibility, null,
                    BuiltInParameter.PHY_MATERIAL_PARAM_COMPRESSIBILITY, "Compressibility", failed);
                break;
            case ThermalMaterialType.Liquid:
                TrySetNumericParam(thermalPse, req.NewLiquidViscosity, UnitTypeId.PascalSeconds,
                    BuiltInParameter.PHY_MATERIAL_PARAM_LIQUID_VISCOSITY, "Liquid Viscosity", failed);
                TrySetNumericParam(thermalPse, req.NewVaporPressure, UnitTypeId.Pascals,
                    BuiltInParameter.PHY_MATERIAL_PARAM_VAPOR_PRESSURE, "Vapor Pressure", failed);
                TrySetNumericParam(thermalPse, req.NewSpecificHeatOfVaporization, UnitTypeId.JoulesPerGram,
                    BuiltInParameter.PHY_MATERIAL_PARAM_SPECIFIC_HEAT_OF_VAPORIZATION, "Specific Heat of Vaporization", failed);
                break;
            case ThermalMaterialType.Solid:
                // Same rule as the structural flags: a null request value stores 1, and only false
                // stores 0.
                TrySetIntegerParam(thermalPse, req.NewTransmitsLight != false ? 1 : 0,
                    BuiltInParameter.PHY_MATERIAL_PARAM_TRANSMITS_LIGHT, "Transmits Light", failed);
                TrySetNumericParam(thermalPse, req.NewPermeability, UnitTypeId.NanogramsPerPascalSecondSquareMeter,
                    BuiltInParameter.PHY_MATERIAL_PARAM_PERMEABILITY, "Permeability", failed);
                TrySetNumericParam(thermalPse, req.NewPorosity, null,
                    BuiltInParameter.PHY_MATERIAL_PARAM_POROSITY, "Porosity", failed);
                TrySetNumericParam(thermalPse, req.NewReflectivity, null,
                    BuiltInParameter.PHY_MATERIAL_PARAM_REFLECTIVITY, "Reflectivity", failed);
                TrySetNumericParam(thermalPse, req.NewElectricalResistivity, UnitTypeId.OhmMeters,
                    BuiltInParameter.PHY_MATERIAL_PARAM_ELECTRICAL_RESISTIVITY, "Electrical Resistivity", failed);
                break;
        }

        // The descriptive thermal fields are written after the numeric and type-specific ones.
        // Each failure is recorded under its own label.
        if (!SetParam(thermalPse, BuiltInParameter.PROPERTY_SET_DESCRIPTION, req.NewThermalDescription)) failed.Add("Thermal Description");
        if (!SetKeywords(thermalPse, req.NewThermalKeywords)) failed.Add("Keywords");
        if (!SetParam(thermalPse, BuiltInParameter.PHY_MATERIAL_PARAM_SUBCLASS, req.NewThermalSubclass)) failed.Add("Subclass");
        if (!SetParam(thermalPse, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE, req.NewThermalSource)) failed.Add("Source");
        if (!SetParam(thermalPse, BuiltInParameter.MATERIAL_ASSET_PARAM_SOURCE_URL, req.NewThermalSourceUrl)) failed.Add("Source URL");

        return failed;
    }

    /// <summary>
    /// Parses a numeric field, converts to internal units, and writes it to the
    /// given parameter. Blank inputs are left untouched; unparseable or rejected
    /// input adds <paramref name="label"/> to <paramref name="failed"/> (which
    /// the handler surfaces in its dialog). <paramref name="unit"/> is passed
    /// verbatim to <c>UnitUtils.ConvertToInternalUnits</c>; pass
    /// <c>null</c> for dimensionless values such as Poisson's ratio or
    /// emissivity that should be stored as-is.
    /// </summary>
    /// <param name="pse">Asset element to mutate.</param>
    /// <param name="text">Raw numeric text from the editor.</param>
    /// <param name="unit">Display unit, or <c>null</c> for dimensionless values stored verbatim.</param>
    /// <param name="bip">Asset parameter to write.</param>
    /// <param name="label">Label surfaced on failure.</param>
    /// <param name="failed">Failure accumulator.</param>
    private static void TrySetNumericParam(PropertySetElement pse, string text, ForgeTypeId? unit,
        BuiltInParameter bip, string label, List<string> failed)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return; // empty input ⇒ leave value alone (matches name/description behaviour)
        }
        // Text that does not parse is reported as a rejected field, unlike blank text, which is
        // ignored.
        if (!UiFormat.TryParseDouble(text, out var display))
        {
            failed.Add(label);
            return;
        }
        try
        {
            var p = pse.get_Parameter(bip);
            if (p is null)
            {
                // A parameter that the element lacks is logged as a warning but not added to the
                // failed list.
                Log.Warning($"[MaterialEdit] {label}: {bip} not present on element {pse.Id.Value} — skipped");
                return;
            }
            // The comparison below runs in internal units. The typed text is converted before the
            // check, so the display value is never compared with Revit's stored value directly.
            double internalValue = unit is not null
                ? UnitUtils.ConvertToInternalUnits(display, unit)
                : display;
            // Skip the write when the value is effectively unchanged so
            // untouched parameters are not rewritten with their own
            // round-trip imprecision.
            var current = p.AsDouble();
            // Tolerance example: with a current value of 200 the write is skipped when the new
            // value is within 2e-4 of it. With a current value of 0 the floor of 1e-12 gives a
            // band of 1e-18, so only a value that is practically zero is treated as unchanged.
            if (IsEffectivelyUnchanged(internalValue, current))
            {
                return;
            }
            if (!p.Set(internalValue))
            {
                Log.Error($"[MaterialEdit] Parameter.Set returned false for {bip} (element {pse.Id.Value})");
                failed.Add(label);
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Setting {label}", ex);
            failed.Add(label);
        }
    }

    /// <summary>
    /// Sets a thermal asset's Name attribute when it differs from the
    /// current value; logs and records a label on failure.
    /// </summary>
    /// <param name="thermalPse">The material's thermal asset element.</param>
    /// <param name="newName">Requested name (blank leaves the name untouched).</param>
    /// <param name="mat">The owning material, for diagnostics.</param>
    /// <param name="failed">Failure accumulator.</param>
    private static void TrySetThermalAssetName(PropertySetElement thermalPse, string newName, Material mat, List<string> failed)
    {
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }
        try
        {
            var asset = thermalPse.GetThermalAsset();
            if (asset is null || newName == asset.Name)
            {
                return;
            }
            asset.Name = newName;
            // As with the structural asset, the renamed copy takes effect only once it is written
            // back with SetThermalAsset.
            thermalPse.SetThermalAsset(asset);
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Renaming thermal asset (material {mat.Id.Value})", ex);
            failed.Add("Thermal Name");
        }
    }

    /// <summary>Sets an integer-storage parameter (booleans stored as 0/1) when it differs from its current value, logging failures.</summary>
    /// <param name="pse">The asset element to mutate.</param>
    /// <param name="value">New integer value.</param>
    /// <param name="bip">Asset parameter to write.</param>
    /// <param name="label">Label surfaced on failure.</param>
    /// <param name="failed">Failure accumulator.</param>
    private static void TrySetIntegerParam(PropertySetElement pse, int value, BuiltInParameter bip,
        string label, List<string> failed)
    {
        try
        {
            var p = pse.get_Parameter(bip);
            if (p is null)
            {
                return;
            }
            // An unchanged value is not rewritten, which avoids marking the asset as modified.
            if (p.AsInteger() == value)
            {
                return;
            }
            if (!p.Set(value))
            {
                Log.Error($"[MaterialEdit] Parameter.Set returned false for {bip} (element {pse.Id.Value})");
                failed.Add(label);
            }
        }
        catch (Exception ex)
        {
            Log.Error($"[MaterialEdit] Setting {label}", ex);
            failed.Add(label);
        }
    }

    /// <summary>
    /// Returns <c>true</c> when the supplied (already unit-converted)
    /// <paramref name="newValue"/> matches the parameter's existing internal
    /// value within a tiny relative tolerance, so we can skip the Set entirely
    /// when no change is needed.
    /// </summary>
    /// <param name="newValue">Requested new value, in Revit's internal units.</param>
    /// <param name="current">Revit's current value, in internal units.</param>
    private static bool IsEffectivelyUnchanged(double newValue, double current)
        => Math.Abs(newValue - current) <= Math.Max(Math.Abs(current), 1e-12) * 1e-6;
}
