/*
 * Runs the material-mapping command on the current Revit selection. A dialog is shown inside an
 * open project transaction, and its result commits or rolls back that transaction. After the
 * commit, the family-level changes the dialog leaves in PendingFamilyChanges are applied one
 * family at a time. For each family, native parameters become instance parameters, and
 * Part_N_Material changes go first through the placed instance and its type, then fall back to
 * editing the family document. That family path adds or retypes parameters, recurses into nested
 * families matched by solid signatures, loads each edited family back into its parent and
 * re-applies lost rotation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands
{
    /// <summary>
    /// Material Mapping command - maps materials from ValnoTec to Revit elements
    /// </summary>
    public class MaterialMappingRunner
    {
        /// <summary>
        /// Entry point of the command. It runs these steps in order: stop on an empty selection,
        /// show the dialog inside transaction t, commit, report analytics, apply family changes
        /// after the commit, then show one summary message. focusMaterialId is passed straight to
        /// the dialog. Exceptions from these steps land in the outer catch, which logs them and
        /// shows the manage-failed warning. Exceptions inside ApplyMaterialsToFamily are caught
        /// there and only set hadApplyErrors.
        /// </summary>
        public void Run(UIDocument uiDoc, Autodesk.Revit.ApplicationServices.Application app, long focusMaterialId)
        {
            try
            {
                var doc = uiDoc.Document;

                // With nothing selected, the command stops before any transaction or dialog
                // exists, so the document is left untouched and no analytics are sent.
                if (uiDoc.Selection.GetElementIds().Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        UiStrings.MapMaterialsNoSelection,
                        UiStrings.MapMaterialsNoSelectionTitle,
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Capture dialog reference in case we need to access PendingFamilyChanges
                Dialogs.MaterialManagementDialog? dialog = null;
                // Set when Revit rolls back the main commit or when any family's changes fail.
                // Together with the dialog's ApplyFailureCount, it decides between the warning and
                // the information message at the end.
                bool hadApplyErrors = false;
                // User-initiated wall time: dialog shown → commit (analytics).
                var mappingStopwatch = Stopwatch.StartNew();

                // The dialog is created and shown while this transaction is open, so edits it
                // makes to the document are kept when the user confirms and discarded on cancel.
                // If an exception escapes before commit or rollback, disposing the using block
                // ends the still-started transaction by rolling it back.
                using (var t = new Transaction(doc, UiStrings.TransactionMapMaterials))
                {
                    t.Start();

                    // Show the Material Management dialog (pass app for analytics)
                    dialog = new Dialogs.MaterialManagementDialog(uiDoc, app, focusMaterialId);

                    // "Nothing to map" dialog closes itself in its Loaded event — skip ShowDialog
                    if (dialog.NothingToMap)
                    {
                        // NothingToMap is read right after construction, before ShowDialog. The
                        // early return also skips analytics, family changes and the summary
                        // message.
                        t.RollBack();
                        return;
                    }

                    bool? dialogResult = dialog.ShowDialog();

                    if (dialogResult == true)
                    {
                        // Commit can roll back on its own; flag it so the user gets feedback
                        // instead of silent success.
                        if (t.Commit() == TransactionStatus.RolledBack)
                        {
                            Log.Error("[MapMaterials] Revit rolled back the material mapping transaction");
                            hadApplyErrors = true;
                        }
                    }
                    else
                    {
                        // Any result other than true, whether false or null, cancels the mapping
                        // and leaves without analytics, family edits or messages.
                        t.RollBack();
                        return;
                    }
                }

                // The stopwatch stops after the commit, so the reported time covers the dialog
                // session and the commit but not the family edits that follow.
                mappingStopwatch.Stop();
                // Analytics: Materials Swapped.
                TryReportMaterialsSwapped(dialog, mappingStopwatch.ElapsedMilliseconds);

                // Check if we need to apply family changes (after transaction committed)
                if (dialog?.PendingFamilyChanges != null && dialog.PendingFamilyChanges.Any())
                {
                    // Group by family
                    var changesByFamily = dialog.PendingFamilyChanges
                        .GroupBy(c => doc.GetElement(new ElementId(c.ElementId)) is FamilyInstance fi
                            ? fi.Symbol.Family.Id
                            : ElementId.InvalidElementId)
                        .Where(g => g.Key != ElementId.InvalidElementId);

                    foreach (var familyGroup in changesByFamily)
                    {
                        // The group's first change picks the instance that every change in the
                        // group is applied to, so instance parameter values are written on that
                        // one instance.
                        var firstChange = familyGroup.First();
                        var element = doc.GetElement(new ElementId(firstChange.ElementId));

                        if (element is FamilyInstance familyInstance)
                        {
                            // A false result only records the failure; later families are still
                            // processed and the regeneration below still runs.
                            bool success = ApplyMaterialsToFamily(doc, familyInstance, familyGroup.ToList());
                            if (!success) hadApplyErrors = true;
                        }
                    }

                    // Regenerate the document after all family changes
                    using (var regenTransaction = new Transaction(doc, UiStrings.TransactionMapMaterialsRefresh))
                    {
                        // Runs once in its own short project transaction after every family has
                        // been loaded back, not once per family.
                        regenTransaction.Start();
                        doc.Regenerate();
                        regenTransaction.Commit();
                    }

                    // Refresh the view
                    uiDoc.RefreshActiveView();
                }

                // Feedback when applying failed — silence here is indistinguishable from a
                // successful mapping.
                if (hadApplyErrors || (dialog?.ApplyFailureCount ?? 0) > 0)
                {
                    System.Windows.MessageBox.Show(
                        UiStrings.MaterialsApplyFailed,
                        UiStrings.MapMaterialsCompletedWithErrorsTitle,
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                else if (dialog?.PendingFamilyChanges?.Count > 0)
                {
                    // Family changes applied; the notice also reports skipped meshes.
                    var notice = MapMaterialsNotices.Applied(true, dialog.SkippedMeshCount);
                    // Reached only when family changes existed and nothing failed. A mapping
                    // without pending family changes ends without any message.
                    System.Windows.MessageBox.Show(
                        notice.Text,
                        notice.Title,
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from any step, including dialog construction. By this point the
                // using block has already ended the main transaction.
                Log.Error("Failed to open Material Management dialog", ex);
                System.Windows.MessageBox.Show(
                    UiStrings.MaterialsManageFailed,
                    UiStrings.MapMaterialsManageFailedTitle,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reports the materials-swapped analytics event; failures are ignored.
        /// </summary>
        private static void TryReportMaterialsSwapped(
            Dialogs.MaterialManagementDialog? dialog, long durationMs)
        {
            // The count sent is the number of pending family changes. It is 0 when the dialog is
            // null or has none, so a mapping without family changes reports zero modified
            // elements.
            try
            {
                // PendingFamilyChanges doubles as the "a mapping was actually applied" signal.
                var elementsModified = dialog?.PendingFamilyChanges?.Count ?? 0;
                // The service is resolved on each call. The 'as' cast yields null when the
                // provider returns nothing or another type, and the null-conditional call then
                // skips tracking. Any exception is swallowed by the empty catch below.
                var analytics = ServiceContainer.AuthenticationServiceProvider()
                    .GetService(typeof(IAnalyticsService)) as IAnalyticsService;
                analytics?.TrackMaterialsSwapped(elementsModified, durationMs);
            }
            catch (Exception)
            {
                // Telemetry is strictly best-effort — never let it surface as a UI failure.
            }
        }

        /// <summary>
        /// Applies material changes to a family instance
        /// </summary>
        /// <param name="projectDoc">Project document</param>
        /// <param name="familyInstance">The family instance to modify</param>
        /// <param name="changes">The material changes to apply</param>
        /// <returns>True when the material parameters were applied; false when the change could
        /// not be applied.</returns>
        private bool ApplyMaterialsToFamily(Document projectDoc, FamilyInstance familyInstance, List<ElementMaterialInfo> changes)
        {
            // Dispatches one family's changes by MaterialLocation. 'NativeParam:<name>' entries go
            // to ApplyNativeParameterShadows. 'Part N' entries are collected per part number and
            // tried first through TryApplyMaterialsUsingParameters, then through
            // ApplyMaterialsUsingEditFamily. The result is true only when every path that ran
            // succeeded; any exception returns false, so Run records an error and moves on to the
            // next family.
            try
            {
                var family = familyInstance.Symbol.Family;

                // Check if family is editable
                if (!family.IsEditable)
                {
                    Log.Warning($"[ApplyMaterialsToFamily] Family '{family.Name}' is not editable!");
                    return false;
                }


                // Build mapping: ValnoTec part number → New Material Name
                var partToNewMaterial = new Dictionary<int, string>();
                var partToIsInstance = new Dictionary<int, bool>();  // Track if each part uses Instance or Type parameter

                // Split changes: native parameter shadows vs standard Part_N_Material
                // parameters. Mixed selections may contain both in one group.
                var nativeParamChanges = new List<ElementMaterialInfo>();

                // Both maps are keyed by the 1-based part number, and a later change for the same
                // part overwrites an earlier one. Any ParameterType other than exactly "Instance"
                // counts as a Type parameter.
                foreach (var change in changes)
                {
                    // A change without a location carries nothing to apply and is skipped without
                    // a log entry.
                    if (change.MaterialLocation == null)
                        continue;

                    // The native prefix is tested before the Part parsing, so native parameter
                    // names that contain spaces never reach the split below.
                    if (change.MaterialLocation.StartsWith("NativeParam:"))
                    {
                        nativeParamChanges.Add(change);
                        continue;
                    }

                    // Example: "Part 3" splits into ["Part", "3"] and maps part 3. "Part 3 top",
                    // "part 3" or "Part x" fail the check and are only logged.
                    var parts = change.MaterialLocation.Split(' ');
                    if (parts.Length == 2 && parts[0] == "Part" && int.TryParse(parts[1], out int geometryIndex))
                    {
                        partToNewMaterial[geometryIndex] = change.NewMaterialName;
                        partToIsInstance[geometryIndex] = change.ParameterType == "Instance";
                    }
                    else
                    {
                        Log.Warning($"[ApplyMaterialsToFamily] Could not parse MaterialLocation: {change.MaterialLocation}");
                    }
                }

                // Starts true so a group without native changes does not affect the combined
                // result. If every change was skipped or unparsable, both Part maps stay empty;
                // TryApplyMaterialsUsingParameters then returns false and the edit path runs with
                // an empty map.
                bool nativeApplied = true;
                if (nativeParamChanges.Any())
                {
                    nativeApplied = ApplyNativeParameterShadows(projectDoc, familyInstance, family, nativeParamChanges);
                    // With only native changes there is no Part map to apply, so the native result
                    // is final.
                    if (partToNewMaterial.Count == 0)
                        return nativeApplied;
                }

                // Fast path: when every part already has a parameter of the requested kind,
                // avoid editing/loading the family entirely.
                if (TryApplyMaterialsUsingParameters(projectDoc, familyInstance, partToNewMaterial, partToIsInstance))
                {
                    // Reached when the instance and symbol parameters covered every part; the
                    // family document is never opened in this case.
                    return nativeApplied;
                }

                // Fallback: patch the editable family document.
                return ApplyMaterialsUsingEditFamily(projectDoc, familyInstance, family, partToNewMaterial, partToIsInstance) && nativeApplied;
            }
            catch (Exception ex)
            {
                // Exceptions from any path, including failed family loads rethrown by the edit
                // path, end here and count as a failed family.
                Log.Error("[ApplyMaterialsToFamily] Exception in ApplyMaterialsToFamily", ex);
                return false;
            }
        }

        /// <summary>
        /// Converts each requested native Type material parameter to an Instance parameter in the
        /// family document, loads the family back into the project, then sets the material on
        /// the instance.
        /// </summary>
        private bool ApplyNativeParameterShadows(
            Document projectDoc, FamilyInstance familyInstance, Family family, List<ElementMaterialInfo> nativeParamChanges)
        {
            // Works in three phases that must stay in this order. First it reads the current Type
            // values from the project symbol. Then it converts the parameters inside the family
            // document. Finally it loads the family back and sets instance values in a project
            // transaction. The Type values are read first because the conversion and reload happen
            // before any value is written back.
            try
            {
                // Example: two changes on "NativeParam:Body" reduce to one name, "Body". Substring
                // removes the 12-character prefix, and Distinct drops the repeat.
                var paramNames = nativeParamChanges
                    .Where(c => c.MaterialLocation != null)
                    .Select(c => c.MaterialLocation.Substring("NativeParam:".Length))
                    .Distinct()
                    .ToList();

                // Remember the Type material so it can be restored as the default after conversion.
                var preConvertTypeMaterial = new Dictionary<string, ElementId>();
                // Only ElementId-stored parameters are remembered. A name not found on the symbol
                // leaves no entry, so no default is restored for it later.
                foreach (var paramName in paramNames)
                {
                    var p = familyInstance.Symbol.LookupParameter(paramName);
                    if (p != null && p.StorageType == StorageType.ElementId)
                        preConvertTypeMaterial[paramName] = p.AsElementId();
                }

                // Open family document for editing
                var familyDoc = projectDoc.EditFamily(family);
                // A null family document ends the method before anything was converted or loaded.
                if (familyDoc == null)
                {
                    Log.Error("[ApplyNativeParameterShadows] Failed to open family document!");
                    return false;
                }

                var familyMgr = familyDoc.FamilyManager;

                using (var t = new Transaction(familyDoc, "Convert Type to Instance Parameters"))
                {
                    t.Start();

                    foreach (var paramName in paramNames)
                    {
                        var familyParam = familyMgr.get_Parameter(paramName);
                        if (familyParam == null)
                        {
                            Log.Warning($"[ApplyNativeParameterShadows] Type parameter '{paramName}' not found");
                            continue;
                        }
                        // Parameters that are already Instance need no conversion; their project
                        // values are still set in the last phase.
                        if (familyParam.IsInstance)
                            continue;

                        ElementId typeDefault = null;
                        if (preConvertTypeMaterial.ContainsKey(paramName))
                            typeDefault = preConvertTypeMaterial[paramName];

                        // Convert Type param to Instance param, keeping its element associations
                        familyMgr.MakeInstance(familyParam);

                        // Restore default material if we had one
                        if (typeDefault != null && typeDefault != ElementId.InvalidElementId)
                        {
                            // FamilyManager.Set writes to the family's current type, so the
                            // remembered project value becomes the default after conversion. A
                            // failure only logs a warning and keeps the conversion.
                            try { familyMgr.Set(familyParam, typeDefault); }
                            catch (Exception ex) { Log.Warning($"[ApplyNativeParameterShadows] Could not set default value: {ex.Message}"); }
                        }
                    }

                    familyDoc.Regenerate();
                    t.Commit();
                }

                // Load family back into project
                familyDoc.LoadFamily(projectDoc, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions());
                // The family document is closed without saving right after LoadFamily; only the
                // copy loaded into the project carries the converted parameters.
                familyDoc.Close(false);

                // Set Instance values on the materials
                using (var t = new Transaction(projectDoc, UiStrings.TransactionMapMaterialsSetInstanceValues))
                {
                    t.Start();

                    // Each change is written on the instance, which after the reload has the
                    // converted instance parameter. Materials are matched by exact, case-sensitive
                    // name, and a missing material leaves the parameter unchanged without a
                    // warning.
                    foreach (var change in nativeParamChanges)
                    {
                        if (change.MaterialLocation == null)
                            continue;

                        var paramName = change.MaterialLocation.Substring("NativeParam:".Length);
                        var parameter = familyInstance.LookupParameter(paramName);

                        if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.ElementId)
                        {
                            var mat = new FilteredElementCollector(projectDoc)
                                .OfClass(typeof(Material))
                                .Cast<Material>()
                                .FirstOrDefault(m => m.Name == change.NewMaterialName);

                            if (mat != null)
                            {
                                parameter.Set(mat.Id);
                            }
                        }
                        else
                        {
                            Log.Warning($"[ApplyNativeParameterShadows] Could not set Instance parameter '{paramName}' on instance");
                        }
                    }

                    t.Commit();
                }
                // True means every phase ran without an exception, not that every parameter
                // received a value.
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("[ApplyNativeParameterShadows] Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Tries to apply materials using existing parameters (without editing family)
        /// </summary>
        private bool TryApplyMaterialsUsingParameters(Document projectDoc, FamilyInstance familyInstance, Dictionary<int, string> partToNewMaterial, Dictionary<int, bool> partToIsInstance)
        {
            // Works in two passes. The first resolves every part to a parameter name and material
            // id without changing anything. The second writes all values in one project
            // transaction. A part with no usable ElementId parameter on the instance, or whose
            // parameter kind differs from the requested one, returns false before the transaction
            // starts. The caller then falls back to editing the family.
            try
            {
                var familySymbol = familyInstance.Symbol;
                // An empty map counts as failure, so a group with no parsed parts always goes to
                // the edit path.
                bool allPartsHaveParams = partToNewMaterial.Count > 0;

                var parameterValues = new Dictionary<string, ElementId>();

                foreach (var kvp in partToNewMaterial)
                {
                    var geometryIndex = kvp.Key;
                    var materialName = kvp.Value;
                    // Example: part 4 looks up the parameter "Part_4_Material".
                    var paramName = $"Part_{geometryIndex}_Material";
                    
                    // A part without an entry in partToIsInstance defaults to Instance.
                    bool isInstance = true;
                    if (partToIsInstance != null && partToIsInstance.ContainsKey(geometryIndex))
                    {
                        isInstance = partToIsInstance[geometryIndex];
                    }

                    // Use instance since this is a placed element
                    var param = familyInstance.LookupParameter(paramName);
                    
                    if (param != null && param.StorageType == StorageType.ElementId)
                    {

                        // If user switched from Instance to Type (or vice versa), we cannot use the fast path
                        // Because we cannot mutate family definitions while in the project document.
                        if ((familySymbol.LookupParameter(paramName) == null) != isInstance)
                        {
                            // The parameter counts as Instance when the symbol has no parameter of
                            // that name. Example: Instance requested and symbol lookup null gives
                            // true == true, and the part proceeds. Type requested while the symbol
                            // lacks the name gives true != false, and the method returns false.
                            return false; // Fall back to edit path (which supports mutations)
                        }

                        Material material = null;
                        // NoMaterialName maps to InvalidElementId, which clears the parameter. Any
                        // other name is looked up exactly and case-sensitively.
                        if (materialName != MaterialManagementDialog.NoMaterialName)
                        {
                            material = new FilteredElementCollector(projectDoc)
                                .OfClass(typeof(Material))
                                .Cast<Material>()
                                .FirstOrDefault(m => m.Name == materialName);

                            if (material == null)
                            {
                                Log.Warning($"[TryApplyMaterialsUsingParameters] Material '{materialName}' not found in project!");
                                // A missing material skips only this part. It neither sets
                                // allPartsHaveParams to false nor stops the other parts, so the
                                // fast path can still succeed without it.
                                continue;
                            }
                        }

                        parameterValues[paramName] = material != null ? material.Id : ElementId.InvalidElementId;
                    }
                    else
                    {
                        // One part without a usable parameter is enough to send the whole map to
                        // the edit path.
                        allPartsHaveParams = false;
                    }
                }

                if (!allPartsHaveParams)
                {
                    return false;
                }

                // Writing starts only after every part has passed the checks above, so a fallback
                // never leaves values half-written by this method.
                using (var t = new Transaction(projectDoc, UiStrings.TransactionMapMaterialsFast))
                {
                    t.Start();
                    
                    foreach (var kvp in parameterValues)
                    {
                        var paramName = kvp.Key;
                        var materialId = kvp.Value;
                        
                        var param = familyInstance.LookupParameter(paramName);
                        
                        // A read-only parameter is logged and skipped, yet the method still
                        // returns true, so the edit path does not run for that part.
                        if (param != null && !param.IsReadOnly)
                        {
                            param.Set(materialId);
                        }
                        else
                        {
                            Log.Warning($"[TryApplyMaterialsUsingParameters] Parameter '{paramName}' is null or read-only!");
                        }
                    }
                    
                    t.Commit();
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("[TryApplyMaterialsUsingParameters] Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Applies materials using Edit Family approach with material parameters
        /// </summary>
        private bool ApplyMaterialsUsingEditFamily(Document projectDoc, FamilyInstance familyInstance, Family family, Dictionary<int, string> partToNewMaterial, Dictionary<int, bool> partToIsInstance)
        {
            // Opens the family document and takes one of two branches. When the family has solid
            // geometry but not a complete Part_1..Part_N set, parameters are added, the family is
            // loaded back, and values are set in the project. Otherwise existing Part parameters
            // are retyped where Instance or Type differs, nested families are processed when any
            // part is Type, and the family is loaded before values are set. An exception returns
            // false.
            try
            {
                // Save family name before opening (EditFamily might invalidate ElementIds)
                var familyName = family.Name;
                var familyDoc = projectDoc.EditFamily(family);
                
                if (familyDoc == null)
                {
                    Log.Error("[ApplyMaterialsUsingEditFamily] Failed to open family document!");
                    return false;
                }

                // The geometry list here only decides the branch. HasMaterialParameters collects
                // the geometry again for its own count.
                var geometryElementsForChecks = CollectGeometryElementsWithMaterial(familyDoc);
                bool hasGeometryElements = geometryElementsForChecks.Count > 0;
                bool hasMaterialParameters = HasMaterialParameters(familyDoc);
                // Example: two solid elements with only Part_1_Material defined give true &&
                // !false, so the add branch runs. A family without geometry elements always takes
                // the other branch.
                if (hasGeometryElements && !hasMaterialParameters)
                {
                    // Save transform before LoadFamily (LoadFamily can change instance location/rotation).
                    var savedTransformMissing = familyInstance.GetTransform();
                    // Transform and rotation are captured before LoadFamily, because the
                    // comparison after setting values needs the state from before the load.
                    var savedRotationMissing  = (familyInstance.Location as LocationPoint)?.Rotation ?? 0.0;

                    // Step 1: Add material parameters to the family.
                    using (var addParamTransaction = new Transaction(familyDoc, "Add Material Parameters"))
                    {
                        // Turning off Always Vertical and adding parameters share one family
                        // transaction, since AddMaterialParametersToFamily requires one to be
                        // open.
                        addParamTransaction.Start();
                        // Disable "Always Vertical" before adding parameters.
                        TurnOffAlwaysVerticalOnFamily(familyDoc);
                        AddMaterialParametersToFamily(familyDoc, partToNewMaterial, projectDoc, partToIsInstance);
                        addParamTransaction.Commit();
                    }

                    // Step 2: Load family back with new parameters
                    // CRITICAL: Load BEFORE setting parameter values - LoadFamily might reset them!
                    familyDoc.LoadFamily(projectDoc, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions());
                    
                    // Step 3: Set parameter values in project (after LoadFamily!)
                    using (var t = new Transaction(projectDoc, UiStrings.TransactionMapMaterialsSetParameterValues))
                    {
                        // The part kind decides the owner: Instance parameters are set on the
                        // placed instance, and Type parameters on its symbol, which changes every
                        // instance of that type.
                        t.Start();

                        foreach (var kvp in partToNewMaterial)
                        {
                            var geometryIndex = kvp.Key;
                            var newMaterialName = kvp.Value;
                            var paramName = $"Part_{geometryIndex}_Material";
                            
                            bool isInstance = true;
                            if (partToIsInstance != null && partToIsInstance.ContainsKey(geometryIndex))
                            {
                                isInstance = partToIsInstance[geometryIndex];
                            }

                            // Matched by exact name. A missing material skips the part here
                            // without a log entry.
                            var material = new FilteredElementCollector(projectDoc)
                                .OfClass(typeof(Material))
                                .Cast<Material>()
                                .FirstOrDefault(m => m.Name == newMaterialName);

                            if (material != null)
                            {
                                if (isInstance)
                                {
                                    var param = familyInstance.LookupParameter(paramName);
                                    if (param != null && !param.IsReadOnly && param.StorageType == StorageType.ElementId)
                                    {
                                        param.Set(material.Id);
                                    }
                                    else
                                    {
                                        Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not set Instance parameter '{paramName}' on instance");
                                    }
                                }
                                else
                                {
                                    var param = familyInstance.Symbol.LookupParameter(paramName);
                                    if (param != null && !param.IsReadOnly && param.StorageType == StorageType.ElementId)
                                    {
                                        param.Set(material.Id);
                                    }
                                    else
                                    {
                                        Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not set Type parameter '{paramName}'");
                                    }
                                }
                            }
                        }
                        
                        t.Commit();
                    }

                    // Check if transform changed and restore if needed
                    var currentTransform2 = familyInstance.GetTransform();
                    // Only the basis vectors are compared, so a change of origin alone is not
                    // detected here. A difference triggers a rotation-only restore about the
                    // vertical axis.
                    if (!AreTransformsEqual(currentTransform2, savedTransformMissing, tolerance: 0.0001))
                    {
                        RestoreProjectInstanceTransform(projectDoc, familyInstance, savedTransformMissing, savedRotationMissing);
                    }
                }
                else
                {
                    // Family already has material parameters or no geometry
                    // Check if we need to convert parameter types (Type vs Instance)

                    // Disable "Always Vertical" before converting parameter types.
                    using (var disableTransaction = new Transaction(familyDoc, "Disable Always Vertical"))
                    {
                        // In this branch, Always Vertical is turned off in its own committed
                        // transaction even when no conversion follows.
                        disableTransaction.Start();
                        TurnOffAlwaysVerticalOnFamily(familyDoc);
                        disableTransaction.Commit();
                    }

                    var familyMgr = familyDoc.FamilyManager;
                    // Collects only parameters whose current kind differs from the requested one.
                    // Parts without an existing parameter are not added in this branch.
                    bool needsConversion = false;
                    var conversions = new List<(string paramName, bool currentIsInstance, bool requiredIsInstance)>();
                    
                    foreach (var kvp in partToNewMaterial)
                    {
                        var geometryIndex = kvp.Key;
                        var paramName = $"Part_{geometryIndex}_Material";
                        
                        bool requiredIsInstance = true;
                        if (partToIsInstance != null && partToIsInstance.ContainsKey(geometryIndex))
                        {
                            requiredIsInstance = partToIsInstance[geometryIndex];
                        }
                        
                        var existingParam = familyMgr.get_Parameter(paramName);
                        if (existingParam != null)
                        {
                            bool currentIsInstance = existingParam.IsInstance;
                            
                            if (currentIsInstance != requiredIsInstance)
                            {
                                needsConversion = true;
                                conversions.Add((paramName, currentIsInstance, requiredIsInstance));
                            }
                        }
                    }
                    
                    if (needsConversion)
                    {
                        // The geometry list is taken before the conversion transaction. Part N is
                        // element N-1 in the same signature order used when the parameters were
                        // first associated.
                        var geometryElementsForConversion = CollectGeometryElementsWithMaterial(familyDoc);
                        using (var tConv = new Transaction(familyDoc, "Convert Parameter Types"))
                        {
                            tConv.Start();

                            foreach (var conv in conversions)
                            {
                                var paramName = conv.paramName;
                                var requiredIsInstance = conv.requiredIsInstance;
                                // Retyping removes and re-adds the parameter, which drops its
                                // element associations; the association and the old value are
                                // restored below.
                                var existingParam = familyMgr.get_Parameter(paramName);
                                
                                if (existingParam != null)
                                {
                                    // Save current value before removing
                                    ElementId savedValue = null;
                                    
                                    try
                                    {
                                        // The value is read from the current type before removal.
                                        // If the read fails, the parameter is still recreated,
                                        // just without a value.
                                        savedValue = familyMgr.CurrentType.AsElementId(existingParam);
                                        if (savedValue != null && savedValue != ElementId.InvalidElementId)
                                        {
                                            familyDoc.GetElement(savedValue);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not save value for '{paramName}': {ex.Message}");
                                    }
                                    
                                    // Remove old parameter
                                    familyMgr.RemoveParameter(existingParam);
                                    
                                    // Add parameter with new type (Instance or Type)
                                    var newFamilyParam = familyMgr.AddParameter(
                                        paramName,
                                        GroupTypeId.Materials,
                                        SpecTypeId.Reference.Material,
                                        requiredIsInstance);
                                    
                                    if (paramName.StartsWith("Part_") && paramName.EndsWith("_Material"))
                                    {
                                        // Recovers the part number from the name. Example:
                                        // "Part_12_Material" has length 16, and Substring(5, 16 -
                                        // 5 - 9) = Substring(5, 2) = "12". Part 12 then maps to
                                        // list index 11 when the list holds at least 12 elements.
                                        var partNumberStr = paramName.Substring(5, paramName.Length - 5 - 9);
                                        
                                        // Part numbers outside 1..count leave the new parameter
                                        // without an element association.
                                        if (int.TryParse(partNumberStr, out int partNumber) && partNumber > 0 && partNumber <= geometryElementsForConversion.Count)
                                        {
                                            var targetElement = geometryElementsForConversion[partNumber - 1];
                                            var materialParam = targetElement.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                                            
                                            if (materialParam != null && !materialParam.IsReadOnly)
                                            {
                                                try
                                                {
                                                    familyMgr.AssociateElementParameterToFamilyParameter(materialParam, newFamilyParam);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not re-associate '{paramName}': {ex.Message}");
                                                }
                                            }
                                        }
                                    }
                                    
                                    // Restore saved value if available
                                    if (savedValue != null && savedValue != ElementId.InvalidElementId)
                                    {
                                        // The saved value is written back to the current type of
                                        // the new parameter; a failure only logs.
                                        try
                                        {
                                            familyMgr.Set(newFamilyParam, savedValue);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not restore value: {ex.Message}");
                                        }
                                    }
                                }
                            }
                            
                            familyDoc.Regenerate();
                            tConv.Commit();
                        }
                    }
                    
                    // Now set material parameters - but first check if all are Instance (fast path)
                    bool allPartsAreInstance = true;
                    // Parts missing from partToIsInstance count as Instance. Example: {1: true, 2:
                    // false} stops at part 2 and sets the flag to false. When the whole map is
                    // null, every part is Instance.
                    if (partToIsInstance != null)
                    {
                        foreach (var kvp in partToNewMaterial)
                        {
                            if (partToIsInstance.ContainsKey(kvp.Key) && !partToIsInstance[kvp.Key])
                            {
                                allPartsAreInstance = false;
                                break;
                            }
                        }
                    }
                    else
                        allPartsAreInstance = true; 
                    bool materialsApplied;
                    
                    // When every part is Instance, nothing is written inside the family; the
                    // family is loaded and values go on the instance. Any Type part sends the
                    // whole map through ApplyMaterialsRecursive, and a false result from it skips
                    // the load and value writes entirely.
                    if (allPartsAreInstance)
                    {
                        materialsApplied = true;
                    }
                    else
                    {
                        materialsApplied = ApplyMaterialsRecursive(projectDoc, familyDoc, familyInstance, partToNewMaterial, 0);
                    }
                    
                    if (materialsApplied)
                    {
                        // CRITICAL: Save transform BEFORE LoadFamily (LoadFamily can change position/rotation)
                        var savedTransformC = familyInstance.GetTransform();
                        // Captured before the load, because LoadFamily can change the instance's
                        // position or rotation.
                        double originalRotation = (familyInstance.Location as LocationPoint)?.Rotation ?? 0.0;
                        
                        try 
                        {
                            // Loads this family back into the project, together with any nested
                            // families that ApplyMaterialsRecursive already loaded into it. A
                            // failure is logged and rethrown to the outer catch, which returns
                            // false.
                            familyDoc.LoadFamily(projectDoc, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions());
                        }
                        catch (Exception ex) 
                        {
                            Log.Error($"[ApplyMaterialsUsingEditFamily] Failed to load family '{familyName}': {ex.Message}", ex);
                            throw;
                        }

                        // Set parameter values in project (after LoadFamily!)
                        using (var tValues = new Transaction(projectDoc, UiStrings.TransactionMapMaterialsSetParameterValues))
                        {
                            tValues.Start();

                            // Same owner rule as the add branch: Instance values on the instance,
                            // Type values on the symbol. A material name not found in the project
                            // skips the part without a log entry.
                            foreach (var kvp in partToNewMaterial)
                            {
                                var partIndex = kvp.Key;
                                var materialName = kvp.Value;
                                var partParamName = $"Part_{partIndex}_Material";

                                bool setOnInstance = true;
                                if (partToIsInstance != null && partToIsInstance.ContainsKey(partIndex))
                                {
                                    setOnInstance = partToIsInstance[partIndex];
                                }

                                var targetMaterial = new FilteredElementCollector(projectDoc)
                                    .OfClass(typeof(Material))
                                    .Cast<Material>()
                                    .FirstOrDefault(m => m.Name == materialName);

                                if (targetMaterial == null)
                                    continue;

                                var owner = setOnInstance ? (Element)familyInstance : familyInstance.Symbol;
                                var partParam = owner.LookupParameter(partParamName);
                                if (partParam != null && !partParam.IsReadOnly && partParam.StorageType == StorageType.ElementId)
                                {
                                    partParam.Set(targetMaterial.Id);
                                }
                                else if (setOnInstance)
                                {
                                    Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not set Instance parameter '{partParamName}' on instance");
                                }
                                else
                                {
                                    Log.Warning($"[ApplyMaterialsUsingEditFamily] Could not set Type parameter '{partParamName}'");
                                }
                            }

                            tValues.Commit();
                        }

                        // Check if transform changed and restore if needed
                        var currentTransformC = familyInstance.GetTransform();
                        if (!AreTransformsEqual(currentTransformC, savedTransformC, tolerance: 0.0001))
                        {
                            try
                            {
                                // A failed restore is only a warning here; the mapped values stay
                                // in place.
                                RestoreProjectInstanceTransform(projectDoc, familyInstance, savedTransformC, originalRotation);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning($"[ApplyMaterialsUsingEditFamily] Failed to restore transform (this is often harmless): {ex.Message}");
                            }
                        }
                    }

                }

                // Close(false) discards edits to the family file itself; only what LoadFamily
                // copied into the project remains.
                familyDoc.Close(false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in ApplyMaterialsUsingEditFamily", ex);
                return false;
            }
        }


        /// <summary>
        /// Recursively applies materials to geometry parts and nested families.
        /// Uses geometry signature matching to correctly identify parts (works for both FreeForm and nested FamilyInstances).
        /// </summary>
        private bool ApplyMaterialsRecursive(Document projectDoc, Document familyDoc, FamilyInstance projectInstance, Dictionary<int, string> partToNewMaterial, int depth)
        {
            // Matches the reference instance's solid parts to elements in familyDoc by a volume,
            // face-count and edge-count signature rather than by element order. Matched direct
            // elements get Part values inside familyDoc. Matched nested instances have their own
            // family opened, edited recursively and loaded back into familyDoc. On recursion,
            // projectInstance is the nested instance inside the parent family. True means
            // something changed here; the caller still has to load familyDoc into its own parent.
            var indent = new string(' ', depth * 2);
            
            // The same options are used for family and instance geometry so that the signatures
            // are computed the same way on both sides.
            var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            
            // Collect FreeForm geometry elements
            var freeFormElements = new FilteredElementCollector(familyDoc)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => e.GetType().Name.Contains("FreeForm")) // FreeFormBuilding or FreeForm
                .ToList();
            
            // Collect nested FamilyInstances
            var nestedFamilies = new FilteredElementCollector(familyDoc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .ToList();
            
            
            // Create unified mapping: geometry signature -> (FreeForm element or nested FamilyInstance)
            var geometrySignatureToElement = new Dictionary<string, List<(string type, object element, int nestedIndex)>>();

            // Registers an element under the signature of its first solid with faces; later solids
            // of that element are ignored. An empty signature stops the scan, so that element
            // registers nothing.
            void RegisterToken(string type, object element, int nestedIndex, GeometryElement geometry)
            {
                if (geometry == null)
                    return;

                foreach (var obj in geometry)
                {
                    if (obj is not Solid solid || solid.Faces.Size <= 0)
                        continue;

                    var signature = GetGeometrySignature(solid);
                    if (string.IsNullOrEmpty(signature))
                        break;

                    if (!geometrySignatureToElement.ContainsKey(signature))
                        geometrySignatureToElement[signature] = new List<(string type, object element, int nestedIndex)>();

                    geometrySignatureToElement[signature].Add((type, element, nestedIndex));
                    break;
                }
            }

            // Direct elements are the ones whose runtime type name contains "FreeForm". Their
            // nestedIndex is not used and is set to 0.
            foreach (var freeFormElement in freeFormElements)
            {
                var geometry = freeFormElement.get_Geometry(options);
                RegisterToken("FreeForm", freeFormElement, 0, geometry);
            }

            // Each solid with faces inside a nested instance's geometry gets a running 1-based
            // nestedPart. It is counted before the signature check, so solids with empty
            // signatures still use up a number. Example: solids A, B and C register entries with
            // nestedPart 1, 2 and 3.
            foreach (var nestedFamily in nestedFamilies)
            {
                var geometry = nestedFamily.get_Geometry(options);
                if (geometry == null)
                    continue;

                int nestedPart = 0;
                foreach (var gobj in geometry)
                {
                    if (gobj is not GeometryInstance gi)
                        continue;

                    var inst = gi.GetInstanceGeometry();
                    if (inst == null)
                        continue;

                    foreach (var innerObj in inst)
                    {
                        if (innerObj is not Solid solid || solid.Faces.Size <= 0)
                            continue;

                        nestedPart++;
                        var signature = GetGeometrySignature(solid);
                        if (string.IsNullOrEmpty(signature))
                            continue;

                        if (!geometrySignatureToElement.ContainsKey(signature))
                            geometrySignatureToElement[signature] = new List<(string type, object element, int nestedIndex)>();

                        geometrySignatureToElement[signature].Add(("Nested", nestedFamily, nestedPart));
                    }
                }
            }
            
            // Match project geometry parts to family elements by geometry signature
            var partApplyElements = new Dictionary<int, Element>();  // Direct elements (FreeForm, StructuralFraming, etc.)
            var partApplyNested = new Dictionary<int, (FamilyInstance nested, int freeFormOffsetLocal)>();  // Nested FamilyInstances
            
            // Numbers the reference instance's solids 1-based in geometry order, counting only
            // solids inside GeometryInstance objects. The keys of partToNewMaterial are compared
            // against this numbering.
            int projectPartIndex = 0;
            // Duplicate signatures are paired in order. Example: two identical boxes share
            // "1_6_12"; the first project solid with that signature takes list entry 0, the second
            // takes entry 1, and a third finds no entry and stays unmapped.
            var signatureUsageCount = new Dictionary<string, int>(); // Track how many times each signature is used (for multiple elements with same geometry)
            
            // Iterate through SymbolGeometry in order
            var projectGeometry = projectInstance.get_Geometry(options);
            if (projectGeometry != null)
            {
                foreach (var obj in projectGeometry)
                {
                    if (obj is GeometryInstance gi)
                    {
                        var inst = gi.GetInstanceGeometry();
                        if (inst != null)
                        {
                            foreach (var innerObj in inst)
                            {
                                if (innerObj is Solid solid && solid.Faces.Size > 0)
                                {
                                    projectPartIndex++; // This is part N (1-based)
                                    // An unmatched signature leaves the part out of both maps. If
                                    // a material was requested for that part, it is logged below
                                    // as NOT FOUND.
                                    var signature = GetGeometrySignature(solid);
                                    
                                    if (geometrySignatureToElement.TryGetValue(signature, out var matchingElements) && matchingElements.Count > 0)
                                    {
                                        // Use the element based on how many times we've seen this signature
                                        if (!signatureUsageCount.ContainsKey(signature))
                                            signatureUsageCount[signature] = 0;
                                        
                                        int usageIdx = signatureUsageCount[signature];
                                        if (usageIdx < matchingElements.Count)
                                        {
                                            var (type, element, nestedOffset) = matchingElements[usageIdx];
                                            signatureUsageCount[signature]++; // Increment for next match
                                            
                                            // A FreeForm match maps the part to its element. A
                                            // nested match keeps the nested instance and the part
                                            // number inside it.
                                            if (type == "FreeForm")
                                            {
                                                partApplyElements[projectPartIndex] = (Element)element;
                                            }
                                            else
                                            {
                                                partApplyNested[projectPartIndex] = (((FamilyInstance)element, nestedOffset));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            bool changesApplied = false;
            
            // Resolve materials and sort each part into FreeForm writes or nested family writes
            var freeFormParameterValues = new List<(int partIndex, string newMaterialName, Element element, ElementId materialId)>();
            var nestedFamilyWrites = new Dictionary<string, List<(int partIndex, string newMaterialName, int nestedPart, ElementId nestedInstanceId, ElementId familyId, string familyName)>>();
            // Materials are resolved per part: NoMaterialName becomes InvalidElementId, and an
            // unknown name skips the part with a warning. Parts then split into direct writes and
            // writes grouped per nested instance.
            foreach (var kvp in partToNewMaterial)
            {
                var geometryIndex = kvp.Key;
                var newMaterialName = kvp.Value;
                
                ElementId materialId = ElementId.InvalidElementId;
                if (newMaterialName != MaterialManagementDialog.NoMaterialName)
                {
                    var material = new FilteredElementCollector(projectDoc)
                        .OfClass(typeof(Material))
                        .Cast<Material>()
                        .FirstOrDefault(m => m.Name == newMaterialName);
                    
                    if (material != null)
                        materialId = material.Id;
                    else
                    {
                        Log.Warning($"{indent}[ApplyMaterialsRecursive] Material '{newMaterialName}' not found in project!");
                        continue;
                    }
                }
                
                if (partApplyElements.TryGetValue(geometryIndex, out var targetElement))
                {
                    freeFormParameterValues.Add((geometryIndex, newMaterialName, targetElement, materialId));
                }
                else if (partApplyNested.TryGetValue(geometryIndex, out var nestedInfo))
                {
                    var nestedFamily = nestedInfo.nested;
                    var family = nestedFamily.Symbol.Family;
                    // The group key joins the family name and the instance id. Two instances of
                    // one nested family therefore form separate groups, and that family document
                    // is edited once per instance.
                    var familyId = $"{family.Name}_{nestedFamily.Id.Value}";

                    // Parts that map into a nested family that is not editable are only logged and
                    // then dropped.
                    if (!family.IsEditable)
                    {
                        Log.Warning($"{indent}[ApplyMaterialsRecursive] Nested family '{family.Name}' is not editable!");
                    }
                    else
                    {
                        if (!nestedFamilyWrites.ContainsKey(familyId))
                            nestedFamilyWrites[familyId] = new List<(int partIndex, string newMaterialName, int nestedPart, ElementId nestedInstanceId, ElementId familyId, string familyName)>();

                        nestedFamilyWrites[familyId].Add((geometryIndex, newMaterialName, nestedInfo.freeFormOffsetLocal, nestedFamily.Id, family.Id, family.Name));
                    }
                }
                else
                {
                    Log.Warning($"{indent}[ApplyMaterialsRecursive] Part {geometryIndex} NOT FOUND in either FreeForm or Nested mappings!");
                }
            }

            // Taken before any nested load replaces instances; used further down to find editable
            // nested families that received no writes.
            var editableNestedFamilies = nestedFamilies
                .Where(nfi => nfi.Symbol.Family.IsEditable)
                .ToList();
            
            // Apply materials inside nested families, one family document per nested instance
            foreach (var group in nestedFamilyWrites)
            {
                var writes = group.Value;
                var first = writes.First();
                var familyName = first.familyName;

                // Both elements are fetched again by id from familyDoc; if either one is gone, the
                // group is skipped.
                var nestedInstance = familyDoc.GetElement(first.nestedInstanceId) as FamilyInstance;
                var nestedFamilyDef = familyDoc.GetElement(first.familyId) as Family;
                if (nestedInstance == null || nestedFamilyDef == null)
                {
                    Log.Warning($"{indent}[ApplyMaterialsRecursive] Could not find nested FI or Family!");
                    continue;
                }

                // Parts map in the nested family's own numbering
                var nestedPartsMap = new Dictionary<int, string>();
                // Rebuilds the map in the nested family's own numbering. Example: project parts 5
                // and 7 matched nested parts 1 and 2, which gives {1: material of part 5, 2:
                // material of part 7}.
                foreach (var write in writes)
                {
                    nestedPartsMap[write.nestedPart] = write.newMaterialName;
                }

                Document nestedFamilyDoc = null;
                try
                {
                    nestedFamilyDoc = familyDoc.EditFamily(nestedFamilyDef);
                    if (nestedFamilyDoc == null)
                    {
                        Log.Error($"{indent}[ApplyMaterialsRecursive] Failed to open nested family document!");
                        continue;
                    }

                    // The highest nested part number sets how many Part parameters must exist.
                    // Example: writes for nested parts 1 and 3 require Part_1 through Part_3.
                    var maxNestedPartIndex = writes.Max(w => w.nestedPart);
                    bool hasGeometryElementsNested = CollectGeometryElementsWithMaterial(nestedFamilyDoc).Count > 0;
                    bool requiredParamsPresentNested = HasAllRequiredParameters(nestedFamilyDoc, maxNestedPartIndex);
                    bool needFieldAdditionNested = hasGeometryElementsNested && !requiredParamsPresentNested;
                    bool nestedChanged = false;

                    // There are four cases. Geometry without all parameters: add them, set values,
                    // recurse. Geometry with all parameters: set values, recurse. Parameters
                    // without geometry: try the instance-level fast path in familyDoc. Neither:
                    // only recurse. nestedChanged becomes true when any step changed something.
                    if (needFieldAdditionNested)
                    {
                        // Nested family lacks params → add them inside a transaction
                        using (var addParamTransaction = new Transaction(nestedFamilyDoc, "Add Material Parameters"))
                        {
                            addParamTransaction.Start();
                            // Disable "Always Vertical" before adding parameters
                            TurnOffAlwaysVerticalOnFamily(nestedFamilyDoc);
                            // A null kind map makes every added parameter Instance.
                            AddMaterialParametersToFamily(nestedFamilyDoc, nestedPartsMap, projectDoc, null);
                            addParamTransaction.Commit();
                        }

                        // SetMaterialParametersInFamily opens its own transaction, so it has to
                        // run after the add transaction has committed.
                        nestedChanged = SetMaterialParametersInFamily(nestedFamilyDoc, nestedPartsMap, projectDoc, null);
                        // The recursion uses the nested instance as the reference for matching
                        // parts inside the nested family.
                        if (ApplyMaterialsRecursive(projectDoc, nestedFamilyDoc, nestedInstance, nestedPartsMap, depth + 1))
                        {
                            nestedChanged = true;
                        }
                    }
                    else if (requiredParamsPresentNested && hasGeometryElementsNested)
                    {
                        nestedChanged = SetMaterialParametersInFamily(nestedFamilyDoc, nestedPartsMap, projectDoc, null);
                        if (ApplyMaterialsRecursive(projectDoc, nestedFamilyDoc, nestedInstance, nestedPartsMap, depth + 1))
                        {
                            nestedChanged = true;
                        }
                    }
                    else if (requiredParamsPresentNested)
                    {
                        // Fast path: set the parameters on the nested instance directly in this family document
                        nestedFamilyDoc.Close(false);
                        nestedFamilyDoc = null;

                        // The nested document was closed just above, before this path, which
                        // writes into familyDoc directly. Its null value tells the code below that
                        // nothing has to be loaded back.
                        using (var fastTransaction = new Transaction(familyDoc, "Change Nested Materials (Fast)"))
                        {
                            fastTransaction.Start();

                            foreach (var write in writes)
                            {
                                var paramName = $"Part_{write.nestedPart}_Material";
                                var param = nestedInstance.LookupParameter(paramName);

                                if (param != null && !param.IsReadOnly && param.StorageType == StorageType.ElementId)
                                {
                                    // Each family document needs its own material element. The
                                    // project material is found case-insensitively and copied into
                                    // familyDoc by name when missing.
                                    var projectMaterial = GetMaterialByName(projectDoc, write.newMaterialName);
                                    if (projectMaterial == null)
                                    {
                                        Log.Warning($"{indent}[ApplyMaterialsRecursive] Material '{write.newMaterialName}' not found in project!");
                                    }
                                    else
                                    {
                                        var familyMaterial = GetOrCreateMaterialInFamily(familyDoc, projectDoc, projectMaterial);
                                        if (familyMaterial != null)
                                        {
                                            param.Set(familyMaterial.Id);
                                            nestedChanged = true;
                                        }
                                        else
                                        {
                                            Log.Warning($"{indent}[ApplyMaterialsRecursive] Could not get/create material in family!");
                                        }
                                    }
                                }
                                else if (param == null)
                                {
                                    Log.Warning($"{indent}[ApplyMaterialsRecursive] FAST PATH: Parameter '{paramName}' NOT FOUND on instance!");
                                }
                                else if (param.IsReadOnly)
                                {
                                    Log.Warning($"{indent}[ApplyMaterialsRecursive] FAST PATH: Parameter '{paramName}' is READ-ONLY on instance!");
                                }
                                else
                                {
                                    Log.Warning($"{indent}[ApplyMaterialsRecursive] FAST PATH: Parameter '{paramName}' has wrong storage type: {param.StorageType}");
                                }
                            }

                            // Commits only when at least one parameter was set. Otherwise it rolls
                            // back and reopens the nested family to write the values into its own
                            // current type, and that change then needs the load below.
                            if (nestedChanged)
                            {
                                familyDoc.Regenerate();
                                fastTransaction.Commit();
                            }
                            else
                            {
                                Log.Warning($"{indent}[ApplyMaterialsRecursive] No parameters applied, rolling back and trying family edit...");
                                fastTransaction.RollBack();

                                nestedFamilyDoc = familyDoc.EditFamily(nestedFamilyDef);
                                if (nestedFamilyDoc != null)
                                {
                                    nestedChanged = SetMaterialParametersInFamily(nestedFamilyDoc, nestedPartsMap, projectDoc, null);
                                }
                            }
                        }

                        // nestedChanged with no open document means the fast transaction
                        // committed, so there is nothing to load.
                        if (nestedChanged && nestedFamilyDoc == null)
                        {
                            changesApplied = true;
                            continue;
                        }
                    }
                    else
                    {
                        nestedChanged = ApplyMaterialsRecursive(projectDoc, nestedFamilyDoc, nestedInstance, nestedPartsMap, depth + 1);
                    }

                    // Loads the edited nested family back into familyDoc, not into the project. A
                    // load failure is logged and rethrown into this group's catch, which closes
                    // the document and moves to the next group.
                    if (nestedChanged && nestedFamilyDoc != null)
                    {
                        // Save transform BEFORE LoadFamily (LoadFamily will completely replace family instance)
                        var savedT = nestedInstance.GetTransform();
                        var savedRotation = (nestedInstance.Location as LocationPoint)?.Rotation ?? 0.0;

                        try
                        {
                            nestedFamilyDoc.LoadFamily(familyDoc, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions());

                            // Restore transform after loading
                            RestoreNestedFamilyTransform(familyDoc, nestedInstance, savedT, savedRotation, familyName);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"LoadFamily failed: {ex.Message}");
                            throw;
                        }

                        changesApplied = true;
                    }

                    if (nestedFamilyDoc != null)
                    {
                        nestedFamilyDoc.Close(false);
                        nestedFamilyDoc = null;
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends only this group; the other groups, the upgrade step and
                    // the direct writes still run.
                    Log.Error($"Exception editing nested family '{familyName}'", ex);
                    // Ensure nested family document is closed even on exception
                    try
                    {
                        if (nestedFamilyDoc != null)
                        {
                            nestedFamilyDoc.Close(false);
                            nestedFamilyDoc = null;
                        }
                    }
                    catch (Exception closeEx)
                    {
                        Log.Error($"Failed to close nested family document: {closeEx.Message}");
                    }
                }
            }
            
            // Upgrade nested families that were not processed above
            var processedFamilyIds = nestedFamilyWrites.Keys.ToHashSet();
            // Families already handled are excluded using the same name and id key.
            var remainingNested = editableNestedFamilies.Where(nfi =>
            {
                var familyId = $"{nfi.Symbol.Family.Name}_{nfi.Id.Value}";
                return !processedFamilyIds.Contains(familyId);
            }).ToList();
            
            
            if (remainingNested.Count > 0)
            {
                foreach (var nestedFamily in remainingNested)
                {
                    var family = nestedFamily.Symbol.Family;
                    var familyName = family.Name;
                    Document nestedFamilyDoc = null;

                    try
                    {
                        nestedFamilyDoc = familyDoc.EditFamily(family);

                        if (nestedFamilyDoc == null)
                            continue;

                        // Use only geometry elements with material (ignore Level, Grid, etc.)
                        var geometryElements = CollectGeometryElementsWithMaterial(nestedFamilyDoc);
                        bool hasGeometryElements = geometryElements.Count > 0;
                        bool hasMatParams = HasMaterialParameters(nestedFamilyDoc);
                        // Uses HasMaterialParameters, which counts the geometry elements, because
                        // there are no writes here that would give a required part count.
                        bool needFieldAddition = hasGeometryElements && !hasMatParams;
                        
                        if (needFieldAddition)
                        {
                            // AddMaterialParametersToFamily gets an empty map here. It sets up the
                            // family type and regenerates, but only parts in the map receive
                            // parameters.
                            using (var addParamTransaction = new Transaction(nestedFamilyDoc, "Add Material Parameters"))
                            {
                                addParamTransaction.Start();
                                // Disable "Always Vertical" before adding parameters
                                TurnOffAlwaysVerticalOnFamily(nestedFamilyDoc);
                                // Add parameters with empty dict - values will be set later
                                AddMaterialParametersToFamily(nestedFamilyDoc, new Dictionary<int, string>(), projectDoc, null);
                                addParamTransaction.Commit();
                            }
                        }

                        // Recursively process nested families of this nested family (HIERARCHY!)
                        UpgradeAllNestedFamiliesRecursively(projectDoc, nestedFamilyDoc, depth + 1);

                        // This family is loaded back into familyDoc only when parameters were
                        // added to it at this level.
                        if (needFieldAddition)
                        {
                            // Save transform BEFORE LoadFamily
                            var savedT = nestedFamily.GetTransform();
                            var savedRotation = (nestedFamily.Location as LocationPoint)?.Rotation ?? 0.0;
                            
                            try
                            {
                                nestedFamilyDoc.LoadFamily(familyDoc, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions());
                                RestoreNestedFamilyTransform(familyDoc, nestedFamily, savedT, savedRotation, familyName);
                                changesApplied = true;
                            }
                            catch (Exception ex)
                            {
                                // A load failure here is logged and not rethrown, unlike in the
                                // write path above.
                                Log.Error($"LoadFamily failed: {ex.Message}");
                            }
                        }

                        if (nestedFamilyDoc != null)
                        {
                            nestedFamilyDoc.Close(false);
                            nestedFamilyDoc = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception checking nested family '{familyName}': {ex.Message}");
                        // Ensure nested family document is closed even on exception
                        try
                        {
                            if (nestedFamilyDoc != null)
                            {
                                nestedFamilyDoc.Close(false);
                                nestedFamilyDoc = null;
                            }
                        }
                        catch (Exception closeEx)
                        {
                            Log.Error($"Failed to close nested family document: {closeEx.Message}");
                        }
                    }
                }
            }
            
            // Set geometry parameters on free elements (e.g. FreeForm at this level)
            if (freeFormParameterValues.Count > 0)
            {
                // Direct writes are renumbered into familyDoc's own Part numbering, which is each
                // element's 1-based position in the signature-ordered geometry list. Example: when
                // the matched FreeForm sits third in that list, its material goes to
                // Part_3_Material whatever its project part index was.
                var geoElements = CollectGeometryElementsWithMaterial(familyDoc);
                var geoElementIdToIndex = new Dictionary<long, int>();
                for (int i = 0; i < geoElements.Count; i++)
                {
                    geoElementIdToIndex[geoElements[i].Id.Value] = i + 1;
                }
                
                var finalParts = new Dictionary<int, string>();
                foreach (var (_, newMaterialName, geoElement, _) in freeFormParameterValues)
                {
                    int geoIdx;
                    if (geoElementIdToIndex.TryGetValue(geoElement.Id.Value, out geoIdx))
                    {
                        finalParts[geoIdx] = newMaterialName;
                    }
                    else
                    {
                        Log.Warning($"{indent}[ApplyMaterialsRecursive] Element {geoElement.Id.Value} not found in geometry elements collection!");
                    }
                }
                
                if (finalParts.Count > 0)
                {
                    // Null kinds mean that any parameter created here is Instance.
                    if (SetMaterialParametersInFamily(familyDoc, finalParts, projectDoc, null))
                    {
                        changesApplied = true;
                    }
                    else
                    {
                        Log.Warning($"{indent}[ApplyMaterialsRecursive] Failed to set some material parameters");
                    }
                }
            }

            return changesApplied;
        }

        /// <summary>
        /// Recursively processes ALL nested families of a family (hierarchy).
        /// Ensures that even nested families 3+ levels deep are upgraded.
        /// </summary>
        private void UpgradeAllNestedFamiliesRecursively(Document projectDoc, Document familyDoc, int depth)
        {
            
            // Find all nested families in this family document
            var allNestedFamilies = new FilteredElementCollector(familyDoc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(nfi => nfi.Symbol.Family.IsEditable)
                .ToList();
            
            // Works depth-first. Each editable nested family gets parameters when it has solid
            // geometry but not a full Part set. Its own nested families are processed before it is
            // loaded back into familyDoc, and that load happens only when this level added
            // parameters. Exceptions are logged per family and the loop continues.
            foreach (var nestedFamilyInThisFamily in allNestedFamilies)
            {
                var family = nestedFamilyInThisFamily.Symbol.Family;
                var familyName = family.Name;
                
                try
                {
                    var nestedFamilyDoc = familyDoc.EditFamily(family);
                    
                    if (nestedFamilyDoc == null)
                    {
                        continue;
                    }
                    
                    // Check if this nested family needs parameters
                    var geometryElements = CollectGeometryElementsWithMaterial(nestedFamilyDoc);
                    bool hasGeometryElements = geometryElements.Count > 0;
                    bool hasMatParams = HasMaterialParameters(nestedFamilyDoc);
                    bool needParams = hasGeometryElements && !hasMatParams;
                    
                    if (needParams)
                    {
                        // Add parameters
                        using (var addParamTransaction = new Transaction(nestedFamilyDoc, "Add Material Parameters"))
                        {
                            addParamTransaction.Start();
                            // Disable "Always Vertical" before adding parameters
                            TurnOffAlwaysVerticalOnFamily(nestedFamilyDoc);
                            // Called with an empty map and the default kinds, so no Part values
                            // are chosen here.
                            AddMaterialParametersToFamily(nestedFamilyDoc, new Dictionary<int, string>(), projectDoc);
                            addParamTransaction.Commit();
                        }
                    }
                    
                    // CRITICAL: Recursively process nested families of this nested family!
                    UpgradeAllNestedFamiliesRecursively(projectDoc, nestedFamilyDoc, depth + 1);
                    
                    // Only LoadFamily if we added parameters
                    if (needParams)
                    {
                        var savedT = nestedFamilyInThisFamily.GetTransform();
                        var savedRotation = (nestedFamilyInThisFamily.Location as LocationPoint)?.Rotation ?? 0.0;
                        
                        try
                        {
                            nestedFamilyDoc.LoadFamily(familyDoc, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions());
                            RestoreNestedFamilyTransform(familyDoc, nestedFamilyInThisFamily, savedT, savedRotation, family.Name);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"LoadFamily failed: {ex.Message}");
                        }
                    }
                    
                    nestedFamilyDoc.Close(false);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception processing nested family '{familyName}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Restores transform of an instance in the project if it changed after LoadFamily.
        /// LoadFamily sometimes changes project instance location/rotation.
        /// This method compares with saved transform and, if different, restores it.
        /// </summary>
        private void RestoreProjectInstanceTransform(Document projectDoc, FamilyInstance instance, Transform savedTransform, double savedRotation)
        {
            // Only rotation about the vertical axis through the location point is restored;
            // savedTransform is not used for the correction. An instance without a LocationPoint
            // is left as it is.
            try
            {
                // 1. Get current location and rotation
                if (!(instance.Location is LocationPoint lp))
                    return;

                double currentRotation = lp.Rotation;

                // Compare rotations with 0.0001 tolerance
                double rotationDiff = savedRotation - currentRotation;
                
                // 2. If rotation different, restore it
                if (Math.Abs(rotationDiff) > 0.0001)
                {
                    // The restore needs its own project transaction, because the value transaction
                    // has already committed. Example: saved 1.5708 and current 0 give a difference
                    // of 1.5708, so the instance turns a quarter turn about world Z.
                    using (var trans = new Transaction(projectDoc, UiStrings.TransactionMapMaterialsRestoreTransform))
                    {
                        trans.Start();

                        // Rotation around world Z-axis.
                        Line axis = Line.CreateUnbound(lp.Point, XYZ.BasisZ);
                        
                        // Rotate instance
                        lp.Rotate(axis, rotationDiff);

                        trans.Commit();
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("Failed to restore project transform", ex);
            }
        }

        /// <summary>
        /// Restores transform of a nested family instance after LoadFamily if it changed.
        /// After LoadFamily the instance gets reset and its transform can be lost.
        /// This method finds the matching instance and restores the rotation from the saved one.
        /// </summary>
        private void RestoreNestedFamilyTransform(Document familyDoc, FamilyInstance originalInstance, Transform savedTransform, double savedRotation, string familyName)
        {
            // After a load into familyDoc, the instance is looked up again among instances whose
            // symbol has the given family name. The one with the same id is preferred, else the
            // first match, which can be a different instance when several exist.
            try
            {
                // 1. Find all instances with the same family name
                var similarInstances = new FilteredElementCollector(familyDoc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi.Symbol.FamilyName == familyName)
                    .ToList();

                if (similarInstances.Count == 0)
                {
                    return; // No instances, nothing to restore
                }

                // 2. Find the instance with the same id, else take the first one
                var targetInstance = similarInstances.FirstOrDefault(fi => 
                    fi.Id.Value == originalInstance.Id.Value) 
                    ?? similarInstances[0];

                // 3. Get current transform and location
                var currentTransform = targetInstance.GetTransform();
                var currentLocation = targetInstance.Location as LocationPoint;

                // An instance without a LocationPoint cannot be rotated this way and is left
                // alone.
                if (currentLocation == null)
                    return;

                // 4. Nothing to do if the basis vectors still match.
                if (AreTransformsEqual(currentTransform, savedTransform, tolerance: 0.0001))
                {
                    return;
                }

                // 5. Restore the saved rotation.
                using (var trans = new Transaction(familyDoc, "Restore Transform"))
                {
                    // The transaction is committed even when the rotation difference is within
                    // tolerance and nothing turned.
                    trans.Start();

                    // Compute difference between saved and current rotation
                    double currentRotation = currentLocation.Rotation;
                    double rotationDiff = savedRotation - currentRotation;
                    
                    // Rotate around world Z-axis.
                    if (Math.Abs(rotationDiff) > 0.0001)
                    {
                        Line rotateAxis = Line.CreateUnbound(currentLocation.Point, XYZ.BasisZ);
                        currentLocation.Rotate(rotateAxis, rotationDiff);
                    }

                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to restore transform", ex);
            }
        }

        /// <summary>
        /// Checks if two transforms are sufficiently similar.
        /// Compares X, Y, Z basis vectors with given precision.
        /// </summary>
        private bool AreTransformsEqual(Transform t1, Transform t2, double tolerance = 0.0001)
        {
            // Compares only BasisX, BasisY and BasisZ componentwise, never Origin. Example: with
            // tolerance 0.0001, (1, 0, 0) and (0.99995, 0.00005, 0) count as equal.
            return AreVectorsEqual(t1.BasisX, t2.BasisX, tolerance) &&
                   AreVectorsEqual(t1.BasisY, t2.BasisY, tolerance) &&
                   AreVectorsEqual(t1.BasisZ, t2.BasisZ, tolerance);
        }

        /// <summary>
        /// Checks if two vectors are sufficiently similar within given tolerance.
        /// </summary>
        private bool AreVectorsEqual(XYZ v1, XYZ v2, double tolerance = 0.0001)
        {
            // Uses strict less-than, so a component difference of exactly the tolerance counts as
            // different.
            return Math.Abs(v1.X - v2.X) < tolerance &&
                   Math.Abs(v1.Y - v2.Y) < tolerance &&
                   Math.Abs(v1.Z - v2.Z) < tolerance;
        }

        /// <summary>
        /// Collects all geometry elements with materials from a family document.
        /// Excludes Level, Grid and other non-geometric elements, ordered by geometry signature.
        /// </summary>
        private List<Element> CollectGeometryElementsWithMaterial(Document familyDoc)
        {
            // The list position defines part numbers throughout this class: the element at index i
            // is Part_{i+1}_Material. It keeps non-type elements that are not datums or
            // FamilyInstances, have MATERIAL_ID_PARAM, and yield a solid with faces. Those are
            // then sorted by their first solid's signature. A failure in the outer block returns
            // what was gathered so far, possibly empty or unsorted.
            var result = new List<Element>();
            try
            {
                var allElements = new FilteredElementCollector(familyDoc)
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var element in allElements)
                {
                    // Skip datum elements and nested family instances
                    if (element is Level || element is Grid || element is ReferencePlane || element is SketchPlane)
                        continue;
                    if (element is FamilyInstance)
                        continue;
                    // An element without MATERIAL_ID_PARAM has no material parameter to associate
                    // and is left out.
                    if (element.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) == null)
                        continue;

                    bool hasSolid = false;
                    try
                    {
                        var geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                        if (geometry != null)
                        {
                            foreach (var obj in geometry)
                            {
                                if (obj is Solid solid && solid.Faces.Size > 0)
                                {
                                    hasSolid = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An element whose geometry cannot be read is left out of the part list.
                        Log.Warning($"[CollectGeometryElementsWithMaterial] Failed to get geometry for element {element.Id.Value}: {ex.Message}");
                        continue;
                    }

                    if (hasSolid)
                        result.Add(element);
                }

                // Order by geometry signature so part numbers are stable
                var withSignatures = new List<(Element element, string signature)>();
                foreach (var element in result)
                {
                    try
                    {
                        var geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                        // An element whose first solid gives no signature keeps "" and therefore
                        // sorts first.
                        string signature = "";
                        if (geometry != null)
                        {
                            foreach (var obj in geometry)
                            {
                                if (obj is Solid solid && solid.Faces.Size > 0)
                                {
                                    signature = GetGeometrySignature(solid);
                                    break;
                                }
                            }
                        }
                        withSignatures.Add((element, signature));
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[CollectGeometryElementsWithMaterial] Failed to get signature for element {element.Id.Value}: {ex.Message}");
                        withSignatures.Add((element, ""));
                    }
                }

                // OrderBy is stable, so elements with equal signatures keep collector order. It
                // compares the signature text with the default string comparer, not by numeric
                // volume; for example "10_6_12" sorts before "2_6_12".
                result = withSignatures
                    .OrderBy(e => e.signature)
                    .Select(e => e.element)
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Error("[CollectGeometryElementsWithMaterial] Failed to collect geometry elements", ex);
            }
            return result;
        }

        /// <summary>
        /// Checks whether the family has a Part_N_Material parameter for every geometry element.
        /// </summary>
        private bool HasMaterialParameters(Document familyDoc)
        {
            try
            {
                var familyMgr = familyDoc.FamilyManager;
                // A missing Part_1_Material returns false before any geometry is collected.
                if (familyMgr.get_Parameter("Part_1_Material") == null)
                    return false;

                // Example: three geometry elements need Part_1, Part_2 and Part_3; with only
                // Part_1 and Part_2 present the result is false. With Part_1 present and no
                // geometry elements, the result is true, since 0 equals 0. Exceptions count as
                // missing parameters.
                int geometryCount = CollectGeometryElementsWithMaterial(familyDoc).Count;
                int foundCount = 0;
                for (int i = 1; i <= geometryCount; i++)
                {
                    if (familyMgr.get_Parameter($"Part_{i}_Material") != null)
                        foundCount++;
                    else
                        Log.Warning($"[HasMaterialParameters] Missing parameter: Part_{i}_Material");
                }
                return foundCount == geometryCount;
            }
            catch (Exception ex)
            {
                Log.Error("[HasMaterialParameters] Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Checks whether Part_1_Material .. Part_N_Material all exist in the family.
        /// </summary>
        private bool HasAllRequiredParameters(Document familyDoc, int requiredPartCount)
        {
            try
            {
                // Unlike HasMaterialParameters, the required count comes from the caller, and a
                // count of 0 or less yields true.
                var familyMgr = familyDoc.FamilyManager;
                int foundCount = 0;
                for (int i = 1; i <= requiredPartCount; i++)
                {
                    if (familyMgr.get_Parameter($"Part_{i}_Material") != null)
                        foundCount++;
                    else
                        Log.Warning($"[HasAllRequiredParameters] Missing parameter: Part_{i}_Material");
                }
                return foundCount == requiredPartCount;
            }
            catch (Exception ex)
            {
                Log.Error("[HasAllRequiredParameters] Exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds Part_N_Material parameters to the family, associates them with the geometry
        /// elements and keeps the original materials as defaults. Must run inside a transaction.
        /// </summary>
        private void AddMaterialParametersToFamily(Document familyDoc, Dictionary<int, string> partToNewMaterial, Document projectDoc, Dictionary<int, bool> partToIsInstance = null)
        {
            try
            {
                // FamilyManager.Set writes to the current type. A family without types therefore
                // gets one named "Type 1", and the first type is made current before any default
                // is written.
                var familyMgr = familyDoc.FamilyManager;
                if (familyMgr.Types.Size == 0)
                {
                    familyMgr.NewType("Type 1");
                }
                familyMgr.CurrentType = familyMgr.Types.Cast<FamilyType>().FirstOrDefault();

                // Original materials are read before any parameter is recreated, keyed by 1-based
                // part number in the same order as CollectGeometryElementsWithMaterial.
                var geometryElements = CollectGeometryElementsWithMaterial(familyDoc);

                // Remember the original material of each part
                var originalMaterials = new Dictionary<int, ElementId>();
                for (int i = 0; i < geometryElements.Count; i++)
                {
                    var materialParam = geometryElements[i].get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                    if (materialParam != null && materialParam.StorageType == StorageType.ElementId)
                    {
                        originalMaterials[i + 1] = materialParam.AsElementId();
                    }
                }

                // Only parts present in the map get a parameter; with an empty map, the loop does
                // nothing.
                foreach (var kvp in partToNewMaterial)
                {
                    var partNumber = kvp.Key;
                    var materialName = kvp.Value;
                    var paramName = $"Part_{partNumber}_Material";

                    try
                    {
                        Element geometryElement = null;
                        // A part number outside 1..count gets a parameter that has no element
                        // association.
                        if (partNumber > 0 && partNumber <= geometryElements.Count)
                        {
                            geometryElement = geometryElements[partNumber - 1];
                        }

                        bool isInstance = true;
                        if (partToIsInstance != null && partToIsInstance.ContainsKey(partNumber))
                        {
                            isInstance = partToIsInstance[partNumber];
                        }

                        var existingParam = familyMgr.get_Parameter(paramName);
                        FamilyParameter familyParam;
                        bool associated = false;

                        // An existing parameter of the right kind is reused as it is. One of the
                        // wrong kind is removed and re-added, so it must be associated again.
                        if (existingParam != null && existingParam.IsInstance == isInstance)
                        {
                            familyParam = existingParam;
                        }
                        else
                        {
                            // Recreate the parameter with the requested kind (Instance or Type)
                            if (existingParam != null)
                            {
                                familyMgr.RemoveParameter(existingParam);
                            }

                            // The parameter goes into the Materials group with the material
                            // reference spec; isInstance chooses Instance or Type.
                            familyParam = familyMgr.AddParameter(
                                paramName,
                                GroupTypeId.Materials,
                                SpecTypeId.Reference.Material,
                                isInstance);

                            if (geometryElement != null)
                            {
                                var materialParam = geometryElement.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                                if (materialParam != null && !materialParam.IsReadOnly)
                                {
                                    try
                                    {
                                        familyMgr.AssociateElementParameterToFamilyParameter(materialParam, familyParam);
                                        associated = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning($"[AddMaterialParametersToFamily] Could not associate parameter: {ex.Message}");
                                    }
                                }
                            }
                        }

                        // Default to the original material
                        if (originalMaterials.TryGetValue(partNumber, out var originalMaterialId)
                            && originalMaterialId != null && originalMaterialId != ElementId.InvalidElementId)
                        {
                            // The element's original material becomes the current type's value, so
                            // the part keeps its look until a project value is set.
                            try
                            {
                                familyMgr.Set(familyParam, originalMaterialId);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning($"[AddMaterialParametersToFamily] Failed to set default to original material: {ex.Message}");
                            }
                        }

                        // The requested material is looked up case-insensitively and copied into
                        // the family when found. The returned element is only checked for null and
                        // is not assigned here.
                        var projectMaterial = GetMaterialByName(projectDoc, materialName);
                        if (projectMaterial == null)
                        {
                            Log.Warning($"[AddMaterialParametersToFamily] Material '{materialName}' not found in project");
                        }
                        else if (GetOrCreateMaterialInFamily(familyDoc, projectDoc, projectMaterial) == null)
                        {
                            Log.Warning($"[AddMaterialParametersToFamily] Could not get/create material '{materialName}' in family");
                        }
                        else if (!associated && geometryElement != null)
                        {
                            try
                            {
                                // A second association attempt for a parameter that was reused or
                                // failed to associate above; any failure inside it is swallowed.
                                var materialParam = geometryElement.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                                if (materialParam != null && familyParam.Definition != null)
                                {
                                    try
                                    {
                                        familyMgr.SetFormula(familyParam, familyParam.Definition.Name);
                                        familyMgr.AssociateElementParameterToFamilyParameter(materialParam, familyParam);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning($"[SetMaterialParametersInFamily] Formula handling failed: {ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[AddMaterialParametersToFamily] Failed to process Part_{partNumber}", ex);
                    }
                }

                // Regenerates inside the caller's transaction, so every caller must have one open.
                familyDoc.Regenerate();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to add material parameters", ex);
            }
        }

        /// <summary>
        /// Sets Part_N_Material values in the family document in its own transaction,
        /// creating missing parameters and family materials as needed.
        /// </summary>
        private bool SetMaterialParametersInFamily(Document familyDoc, Dictionary<int, string> partToNewMaterial, Document projectDoc, Dictionary<int, bool> partToIsInstance = null)
        {
            try
            {
                // Writes all parts in one family transaction. For each part it finds or creates
                // Part_N_Material, defaulting to Instance, matches the project material
                // case-insensitively, copies it into the family when needed, and sets it on the
                // current type. Parts with missing materials or failed writes are skipped. The
                // transaction commits only when at least one value was set; otherwise it rolls
                // back and returns false.
                var familyMgr = familyDoc.FamilyManager;
                int setCount = 0;

                using (var t = new Transaction(familyDoc, "Set Material Parameters"))
                {
                    t.Start();

                    foreach (var kvp in partToNewMaterial)
                    {
                        var partNumber = kvp.Key;
                        var materialName = kvp.Value;
                        var paramName = $"Part_{partNumber}_Material";

                        var familyParam = familyMgr.get_Parameter(paramName);
                        if (familyParam == null)
                        {
                            bool isInstance = true;
                            if (partToIsInstance != null && partToIsInstance.ContainsKey(partNumber))
                            {
                                isInstance = partToIsInstance[partNumber];
                            }

                            try
                            {
                                familyParam = familyMgr.AddParameter(
                                    paramName,
                                    GroupTypeId.Materials,
                                    SpecTypeId.Reference.Material,
                                    isInstance);
                            }
                            catch (Exception ex)
                            {
                                Log.Error($"[SetMaterialParametersInFamily] Failed to create parameter '{paramName}': {ex.Message}", ex);
                                continue;
                            }
                        }

                        var projectMaterial = GetMaterialByName(projectDoc, materialName);
                        if (projectMaterial == null)
                        {
                            Log.Warning($"[SetMaterialParametersInFamily] Material '{materialName}' not found in project!");
                            continue;
                        }

                        var familyMaterial = GetOrCreateMaterialInFamily(familyDoc, projectDoc, projectMaterial);
                        if (familyMaterial == null)
                        {
                            Log.Warning($"[SetMaterialParametersInFamily] Failed to get/create material '{materialName}' in family!");
                            continue;
                        }

                        try
                        {
                            // FamilyManager.Set writes the value to the current type only.
                            familyMgr.Set(familyParam, familyMaterial.Id);
                            setCount++;
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"[SetMaterialParametersInFamily] ✗ Failed to set {paramName}: {ex.Message}", ex);
                        }
                    }

                    if (setCount > 0)
                    {
                        familyDoc.Regenerate();
                        t.Commit();

                        // Verify the values that were written
                        foreach (var kvp in partToNewMaterial)
                        {
                            // After the commit, the values are read back from the current type.
                            // Empty ones are logged but do not change the result.
                            var paramName = $"Part_{kvp.Key}_Material";
                            var familyParam = familyMgr.get_Parameter(paramName);
                            if (familyParam == null)
                                continue;

                            try
                            {
                                var currentType = familyMgr.CurrentType;
                                if (currentType != null)
                                {
                                    var valueId = currentType.AsElementId(familyParam);
                                    if (valueId == null || valueId == ElementId.InvalidElementId)
                                    {
                                        Log.Warning($"[SetMaterialParametersInFamily] VERIFY: {paramName} = (No Value)");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning($"[SetMaterialParametersInFamily] Could not verify {paramName}: {ex.Message}");
                            }
                        }

                        return true;
                    }

                    t.RollBack();
                    Log.Warning("[SetMaterialParametersInFamily] No parameters were set, transaction rolled back");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("[SetMaterialParametersInFamily] Exception", ex);
                Log.Error("[SetMaterialParametersInFamily] *** EXITING SetMaterialParametersInFamily: EXCEPTION ***");
                return false;
            }
        }

        /// <summary>
        /// Finds a material by name (case-insensitive).
        /// </summary>
        private Material GetMaterialByName(Document doc, string materialName)
        {
            // Uses OrdinalIgnoreCase, so "Oak" matches "oak" and "OAK". With several matches, the
            // collector's first one wins.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => m.Name.Equals(materialName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the family material with the project material's name, creating it and copying
        /// its appearance when missing.
        /// </summary>
        private Material GetOrCreateMaterialInFamily(Document familyDoc, Document projectDoc, Material projectMaterial)
        {
            try
            {
                // Reuses a family material with the same name, ignoring case; only when none
                // exists is a new one created. Callers invoke this inside an open family
                // transaction, which Material.Create needs.
                var existing = GetMaterialByName(familyDoc, projectMaterial.Name);
                if (existing != null)
                    return existing;

                var newMaterialId = Material.Create(familyDoc, projectMaterial.Name);
                var newMaterial = familyDoc.GetElement(newMaterialId) as Material;
                if (newMaterial != null)
                {
                    try
                    {
                        // Only color, shininess, smoothness and transparency are copied. A failure
                        // here still returns the new material.
                        newMaterial.Color = projectMaterial.Color;
                        newMaterial.Shininess = projectMaterial.Shininess;
                        newMaterial.Smoothness = projectMaterial.Smoothness;
                        newMaterial.Transparency = projectMaterial.Transparency;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[GetOrCreateMaterialInFamily] Could not copy material appearance properties: {ex.Message}");
                    }
                }
                return newMaterial;
            }
            catch (Exception ex)
            {
                Log.Error("[GetOrCreateMaterialInFamily] Could not create the material in the family", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a signature of a solid from its volume, face count and edge count.
        /// </summary>
        private string GetGeometrySignature(Solid solid)
        {
            // A null or face-less solid gives "", which the callers treat as having no signature.
            if (solid == null || solid.Faces.Size == 0)
                return "";

            try
            {
                double volume = solid.Volume;
                int faceCount = solid.Faces.Size;
                int edgeCount = solid.Edges.Size;
                // Example: volume 0.52359877 with 6 faces and 12 edges gives "0.523599_6_12".
                // Volume is rounded to 6 decimals and formatted with the current culture.
                // Different solids with the same rounded volume and counts share a signature, and
                // ApplyMaterialsRecursive pairs those in order.
                return $"{Math.Round(volume, 6)}_{faceCount}_{edgeCount}";
            }
            catch (Exception ex)
            {
                Log.Warning($"[GetGeometrySignature] Failed to compute signature for solid: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Makes the family work-plane based and turns off "Always Vertical".
        /// </summary>
        private void TurnOffAlwaysVerticalOnFamily(Document familyDoc)
        {
            try
            {
                // OwnerFamily is the family element of the family document itself; when it is
                // null, the method ends without doing anything.
                var ownerFamily = familyDoc.OwnerFamily;
                if (ownerFamily == null)
                    return;

                var workPlaneBased = ownerFamily.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED);
                if (workPlaneBased != null && !workPlaneBased.IsReadOnly)
                {
                    // The value 1 turns Work Plane-Based on, and the 0 below turns Always Vertical
                    // off. Missing or read-only parameters are skipped. Each caller runs this
                    // inside an open family transaction.
                    workPlaneBased.Set(1);
                }

                var alwaysVertical = ownerFamily.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL);
                if (alwaysVertical != null && !alwaysVertical.IsReadOnly)
                {
                    alwaysVertical.Set(0);
                }
            }
            catch (Exception ex)
            {
                // A failure is only a warning; the surrounding parameter work in the caller's
                // transaction continues.
                Log.Warning($"Failed to disable 'Always Vertical': {ex.Message}");
            }
        }
    }
}
