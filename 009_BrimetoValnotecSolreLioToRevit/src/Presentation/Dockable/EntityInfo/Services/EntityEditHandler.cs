/*
 * Applies a batch of property edits from a panel request to Revit elements on the Revit API
 * thread, reports any fields that were rejected, and sends a fresh resolution of the edited
 * elements back to the UI dispatcher. ApplyRequest copies the request into handler state, and
 * Execute later reads that state. A category change is pushed through the family editor first,
 * outside any project transaction. All other fields are then set element by element inside one
 * transaction, and the failed field ids are counted per field. Once Execute gets past its early
 * returns, its finally block always calls PostRefresh, which tags the result with EditSequence.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Globalization;
using System.Windows.Threading;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services
{
    /// <summary>
    /// External handler that processes entity edit requests posted from
    /// EntityInfoControl. Sets offsets, IFC class, level, phase, category, length params
    /// and type/family renames on the target elements, then optionally refreshes the panel.
    /// </summary>
    public class EntityEditHandler : IExternalEventHandler
    {
        /// <summary>
        /// Raw ElementId values. Execute skips any id that no longer resolves to an element.
        /// ApplyRequest replaces this list instance, while the TargetElementId setter clears and
        /// refills the existing one.
        /// </summary>
        public List<long> TargetElementIds { get; set; } = new List<long>();

        /// <summary>
        /// Convenience setter for the common single-element case. Replaces TargetElementIds
        /// with a single-item collection. Pass null to clear.
        /// </summary>
        public long? TargetElementId
        {
            set
            {
                TargetElementIds.Clear();
                if (value.HasValue) TargetElementIds.Add(value.Value);
            }
        }
        /// <summary>
        /// Null, empty or whitespace means the category is left unchanged. A non-blank name is
        /// matched case-insensitively against the Model categories of each affected family
        /// document.
        /// </summary>
        public string NewCategory { get; set; }
        /// <summary>
        /// A non-blank value renames the element's type. The type is shared, so every instance of
        /// that type sees the new name.
        /// </summary>
        public string NewType { get; set; }
        /// <summary>
        /// Kept as text and parsed with the invariant culture when the edit is applied. The number
        /// goes straight to Parameter.Set, so it is read in Revit internal units: "1.5" sets 1.5
        /// ft. Text that does not parse sets nothing and records no failure.
        /// </summary>
        public string NewBaseOffset { get; set; }
        public string NewTopOffset { get; set; }
        /// <summary>
        /// Only null skips this edit. An empty string is still written to the IFC export parameter.
        /// </summary>
        public string NewIfcClass { get; set; }
        public string NewFamilyName { get; set; }
        /// <summary>
        /// The -1 default and any other value at or below zero mean no phase change. ApplyToElement
        /// acts only on values greater than zero.
        /// </summary>
        public long NewPhaseId { get; set; } = -1;
        /// <summary>
        /// Same rule as NewPhaseId: only a positive id that resolves to a Level is applied.
        /// </summary>
        public long NewLevelId { get; set; } = -1;
        // Length-param edits, in FEET, keyed by parameter ElementId value.
        public Dictionary<long, double> InstanceLengthParamEditsInFeet { get; set; }
        /// <summary>
        /// Keyed by parameter id value like the instance map, but written onto each element's type.
        /// The values therefore reach every instance of that type. A null map skips type length
        /// edits.
        /// </summary>
        public Dictionary<long, double> TypeLengthParamEditsInFeet { get; set; }
        /// <summary>
        /// Invoked on UiDispatcher with the re-resolved elements and the EditSequence captured at
        /// the moment the refresh was posted.
        /// </summary>
        public Action<SelectionResolution, long> Callback { get; set; }
        public Dispatcher UiDispatcher { get; set; }
        public long EditSequence { get; set; }

        /// <summary>
        /// Copies a captured request into this handler's fields.
        /// Called by EntityInfoRevitService.RequestEdit.
        /// </summary>
        public void ApplyRequest(EntityEditRequest request)
        {
            // The list is copied, so later changes to the request's collection do not reach the
            // handler. The two length dictionaries below are assigned by reference, not copied.
            TargetElementIds = new List<long>(request.TargetElementIds);
            EditSequence = request.EditSequence;
            NewFamilyName = request.NewFamilyName;
            NewType = request.NewType;
            NewCategory = request.NewCategory;
            NewIfcClass = request.NewIfcClass;
            NewBaseOffset = request.NewBaseOffset;
            NewTopOffset = request.NewTopOffset;
            NewPhaseId = request.NewPhaseId;
            NewLevelId = request.NewLevelId;
            InstanceLengthParamEditsInFeet = request.InstanceLengthEditsInFeet;
            TypeLengthParamEditsInFeet = request.TypeLengthEditsInFeet;
        }

        public void Execute(UIApplication app)
        {
            // Returns before the try block, so no refresh is posted and Callback is not invoked.
            if (TargetElementIds.Count == 0) return;

            Document doc = app.ActiveUIDocument?.Document;
            // The same applies here: leaving early skips the finally block, so the panel gets no
            // callback.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument) return;

            /* Single transaction across all elements — selection edits are atomic. */
            var failedCounts = new Dictionary<string, int>();
            Transaction t = null;
            try
            {
                /* Category changes go through the family editor, so they are applied
                   before the main transaction is opened. */
                var elements = new List<Element>(TargetElementIds.Count);
                // This first pass only gathers existing elements for the category step. Ids that
                // no longer resolve are dropped.
                foreach (long targetElementId in TargetElementIds)
                {
                    var el = doc.GetElement(new ElementId(targetElementId));
                    if (el != null) elements.Add(el);
                }
                // The family reloads happen in their own commits. Rolling back the main
                // transaction later does not undo a category change that has already loaded.
                int categoryFailed = ApplyCategoryChangesByFamily(doc, elements);
                if (categoryFailed > 0) failedCounts["Category"] = categoryFailed;

                int elementsProcessed = 0;
                t = new Transaction(doc, UiStrings.TransactionEditEntityInfo);
                RevitFailureLogger.Attach(t, "EntityEdit");
                t.Start();
                // Elements are looked up again by id. Only elements that are found count toward
                // elementsProcessed, so the "N of M" figures are measured against elements
                // actually edited.
                foreach (long targetElementId in TargetElementIds)
                {
                    var id = new ElementId(targetElementId);
                    var element = doc.GetElement(id);
                    if (element == null) continue;

                    elementsProcessed += 1;
                    // Each returned id adds one to that field's count. The count is the number of
                    // elements that rejected the field.
                    var elementFailures = ApplyToElement(doc, element);
                    foreach (string f in elementFailures)
                        failedCounts[f] = failedCounts.TryGetValue(f, out int c) ? c + 1 : 1;
                }

                // When the commit is not reported as successful, the generic not-committed message
                // is shown instead of the per-field list.
                if (!t.Commit().CheckCommit("EntityEdit", "Trimble ValnoTec: Edit Entity Info", nameof(Execute)))
                {
                    ShowEditFailure(UiStrings.EntityEditNotCommitted);
                }
                else if (failedCounts.Count > 0)
                {
                    // Example: with 3 elements processed, Level rejected on 2 and Phase on all 3,
                    // the log reads "Level (2 of 3 elements), Phase". With a single element, only
                    // bare field names appear.
                    string failList = string.Join(", ", failedCounts.Select(kv =>
                        elementsProcessed > 1 && kv.Value < elementsProcessed
                            ? $"{kv.Key} ({kv.Value} of {elementsProcessed} elements)"
                            : kv.Key));
                    Log.Error("[EntityEdit] Fields rejected: " + failList);
                    // The field ids stay codes; the label resolves through EntityInfoFieldLabels.
                    ShowEditFailure(UiStrings.EntityEditFieldsRejected(
                        string.Join(UiStrings.CommonListSeparator, failedCounts.Select(kv =>
                        {
                            // Known ids map to localized labels. Unknown ids, such as
                            // length-parameter names, pass through unchanged.
                            string label = EntityInfoFieldLabels.Resolve(kv.Key);
                            return elementsProcessed > 1 && kv.Value < elementsProcessed
                                ? UiStrings.EntityInfoFieldRejectedPartial(label, kv.Value, elementsProcessed)
                                : label;
                        }))));
                }
            }
            catch (Exception ex)
            {
                Log.Error("[EntityEdit] Failed to update entity info properties.", ex);
                // Rolls back only while the transaction is still Started. An exception thrown
                // after the commit leaves nothing to roll back.
                if (t != null && t.GetStatus() == TransactionStatus.Started)
                    t.RollBack();
                ShowEditFailure(UiStrings.ReasonGeneric);
            }
            finally
            {
                // Runs after success, a failed commit or an exception alike, so the panel
                // refreshes once per edit that got past the early returns.
                t?.Dispose();
                PostRefresh(doc);
            }
        }

        /// <summary>
        /// Shows a TaskDialog for a failed entity edit. The
        /// <paramref name="content"/> is already-localized reason text.
        /// </summary>
        private static void ShowEditFailure(string content)
        {
            new TaskDialog(UiStrings.EntityEditFailedTitle)
            {
                MainInstruction = UiStrings.EntityEditFailedInstruction,
                MainContent = content,
            }.Show();
        }

        /// <summary>
        /// Re-resolves the edited elements and posts the result back to the panel.
        /// </summary>
        private void PostRefresh(Document doc)
        {
            // Without both a callback and a dispatcher, nothing is posted.
            if (Callback == null || UiDispatcher == null) return;
            try
            {
                // Uses the full target list, not just the elements found during the edit.
                var ids = TargetElementIds.Select(v => new ElementId(v)).ToList();
                SelectionResolution resolved = ElementInspector.ResolveSelection(doc, ids);
                // Copies Callback and EditSequence into locals. The posted lambda then keeps these
                // values even if a later ApplyRequest overwrites the handler's fields before the
                // UI thread runs it.
                var cb = Callback;
                long sequence = EditSequence;
                UiDispatch.PostToUi(UiDispatcher, "[EntityEdit]", () => cb(resolved, sequence));
            }
            catch (Exception ex)
            {
                // Refresh errors are only logged. No dialog is shown for them.
                Log.Error("[EntityEdit] Could not refresh the panel after the edit.", ex);
            }
        }

        /// <summary>
        /// Groups edited elements by unique FamilyInstance family. For each family whose
        /// category needs changing, opens its family document via doc.EditFamily(),
        /// sets the new category, reloads into the project (overwriting the original
        /// family), then closes the family document.
        /// All instances of the family are updated.
        /// </summary>
        private int ApplyCategoryChangesByFamily(Document doc, List<Element> elements)
        {
            // A blank category returns zero failures without touching any family.
            if (string.IsNullOrWhiteSpace(NewCategory)) return 0;
            int failed = 0;

            // Only instances of loadable families take part. In-place families and elements that
            // are not FamilyInstance are ignored without counting a failure. Grouping by family id
            // means each family is edited once: five instances of two families lead to two
            // EditFamily calls.
            var familyGroups = elements
                .OfType<FamilyInstance>()
                .Where(fi => { var fam = fi.Symbol?.Family; return fam != null && !fam.IsInPlace; })
                .GroupBy(fi => fi.Symbol.Family.Id);

            foreach (var group in familyGroups)
            {
                var instances = group.ToList();
                var family = instances[0].Symbol.Family;

                // A family that already has the requested category, compared case-insensitively,
                // is skipped and counts no failure.
                if (string.Equals(family.FamilyCategory?.Name, NewCategory, StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    var famDoc = doc.EditFamily(family);
                    if (famDoc == null)
                    {
                        Log.Error($"[EntityEdit] EditFamily returned null for family '{family.Name}' — category change skipped for {instances.Count} instance(s).");
                        // Failures are counted per instance in the group, not per family, so the
                        // dialog's "N of M elements" stays per element.
                        failed += instances.Count;
                        continue;
                    }

                    Category newCategory = null;
                    // Takes the first Model-type category whose name matches case-insensitively. A
                    // matching annotation category is never chosen.
                    foreach (Category cat in famDoc.Settings.Categories)
                    {
                        if (string.Equals(cat.Name, NewCategory, StringComparison.OrdinalIgnoreCase) &&
                            cat.CategoryType == CategoryType.Model)
                        {
                            newCategory = cat;
                            break;
                        }
                    }

                    if (newCategory != null && famDoc.OwnerFamily != null)
                    {
                        using (var tGrp = new Transaction(famDoc, UiStrings.TransactionChangeFamilyCategory))
                        {
                            tGrp.Start();
                            famDoc.OwnerFamily.FamilyCategory = newCategory;
                            // The family is loaded back into the project only when the category
                            // commit succeeded. Otherwise every instance in the group counts as
                            // failed.
                            if (tGrp.Commit().CheckCommit("EntityEdit", "Trimble ValnoTec: Change Family Category (" + family.Name + ")", nameof(ApplyCategoryChangesByFamily)))
                                famDoc.LoadFamily(doc, new OverwriteFamilyLoadOptions());
                            else
                                failed += instances.Count;
                        }
                    }
                    else
                    {
                        Log.Error($"[EntityEdit] Could not find category '{NewCategory}' in family '{family.Name}' — category change skipped for {instances.Count} instance(s).");
                        failed += instances.Count;
                    }

                    famDoc.Close(false);
                }
                catch (Exception ex)
                {
                    Log.Error($"[EntityEdit] Could not change category to '{NewCategory}' via family editor (family '{family.Name}').", ex);
                    failed += instances.Count;
                }
            }

            return failed;
        }

        /// <summary>
        /// Each field block runs on its own, inside the caller's open transaction. A rejection adds
        /// the field's id, which matches an EntityInfoFieldLabels key, and processing continues.
        /// Length edits add parameter names instead.
        /// </summary>
        private List<string> ApplyToElement(Document doc, Element element)
        {
            var failed = new List<string>();

            if (NewBaseOffset != null)
            {
                try
                {
                    // An element without this parameter is left alone and records no failure. A
                    // read-only parameter records a failure without a log entry.
                    var param = element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                    if (param != null)
                    {
                        if (param.IsReadOnly)
                        {
                            failed.Add("Base Offset");
                        }
                        else if (double.TryParse(NewBaseOffset, NumberStyles.Float, CultureInfo.InvariantCulture, out double offset))
                        {
                            if (!param.Set(offset))
                            {
                                Log.Error($"[EntityEdit] Parameter.Set returned false for Base Offset (element {element.Id.Value})");
                                failed.Add("Base Offset");
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.Error($"[EntityEdit] Setting Base Offset (element {element.Id.Value})", ex); failed.Add("Base Offset"); }
            }

            if (NewTopOffset != null)
            {
                try
                {
                    // Same rules as Base Offset, applied to the top offset parameter.
                    var param = element.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                    if (param != null)
                    {
                        if (param.IsReadOnly)
                        {
                            failed.Add("Top Offset");
                        }
                        else if (double.TryParse(NewTopOffset, NumberStyles.Float, CultureInfo.InvariantCulture, out double offset))
                        {
                            if (!param.Set(offset))
                            {
                                Log.Error($"[EntityEdit] Parameter.Set returned false for Top Offset (element {element.Id.Value})");
                                failed.Add("Top Offset");
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.Error($"[EntityEdit] Setting Top Offset (element {element.Id.Value})", ex); failed.Add("Top Offset"); }
            }

            if (NewIfcClass != null)
            {
                try
                {
                    var param = element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
                    if (param != null)
                    {
                        // Because of short-circuiting, Set is never attempted on a read-only
                        // parameter.
                        if (param.IsReadOnly || !param.Set(NewIfcClass))
                        {
                            Log.Error($"[EntityEdit] Could not set IFC Class (element {element.Id.Value}) — read-only or Set() returned false");
                            failed.Add("IFC Class");
                        }
                    }
                }
                catch (Exception ex) { Log.Error($"[EntityEdit] Setting IFC Class (element {element.Id.Value})", ex); failed.Add("IFC Class"); }
            }

            if (!string.IsNullOrWhiteSpace(NewType))
            {
                var typeId = element.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var elementType = doc.GetElement(typeId);
                    // With several selected elements sharing a type, the first element renames it.
                    // Later elements then see the new name and skip the rename. An exception from
                    // the rename, for example over a name clash, records "Type".
                    if (elementType != null && elementType.Name != NewType)
                    {
                        try { elementType.Name = NewType; }
                        catch (Exception ex) { Log.Error($"[EntityEdit] Could not rename type to '{NewType}'.", ex); failed.Add("Type"); }
                    }
                }
            }

            // A level change needs a positive id that resolves to a Level. Any other id skips the
            // block without recording a failure.
            if (NewLevelId > 0)
            {
                var newLevelId = new ElementId(NewLevelId);
                var level = doc.GetElement(newLevelId) as Level;
                if (level != null)
                {
                    bool levelOk = false;
                    // Tries the candidate parameters in the order of RevitElementUtils.LevelParams
                    // and stops at the first Set that succeeds. Individual attempts that fail are
                    // only logged; whether "Level" is recorded depends only on levelOk at the end.
                    foreach (var levelParam in RevitElementUtils.LevelParams)
                    {
                        // FAMILY_LEVEL_PARAM is tried only when the element has no valid LevelId.
                        if (levelParam == BuiltInParameter.FAMILY_LEVEL_PARAM)
                        {
                            var current = element.LevelId;
                            if (current != null && current != ElementId.InvalidElementId) continue;
                        }

                        try
                        {
                            var param = element.get_Parameter(levelParam);
                            if (param == null || param.IsReadOnly || param.StorageType != StorageType.ElementId) continue;

                            if (param.Set(newLevelId))
                            {
                                levelOk = true;
                                break;
                            }
                            Log.Error($"[EntityEdit] Parameter.Set returned false for Level via {levelParam} (element {element.Id.Value}) — " +
                                      "may be locked by a view template or constrained by a formula");
                        }
                        catch (Exception ex) { Log.Error($"[EntityEdit] Setting Level via {levelParam} (element {element.Id.Value})", ex); }
                    }

                    /* When no level parameter could be set on a family instance hosted by a
                       SketchPlane, create a new SketchPlane at the target level's elevation and
                       assign it via the host parameter (FAMILY_HOST_PARAM). */
                    if (!levelOk && element is FamilyInstance fi2 && fi2.Host is SketchPlane)
                    {
                        try
                        {
                            // Builds a horizontal plane at the level's project elevation: a level
                            // at 3.0 ft gives a plane through z = 3.0.
                            double levelElevation = level.ProjectElevation;
                            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, levelElevation));
                            var newSketchPlane = SketchPlane.Create(doc, plane);

                            var hostParam = element.get_Parameter(BuiltInParameter.FAMILY_HOST_PARAM);
                            if (hostParam != null && !hostParam.IsReadOnly && hostParam.StorageType == StorageType.ElementId)
                            {
                                if (hostParam.Set(newSketchPlane.Id))
                                    levelOk = true;
                                else
                                    Log.Error($"[EntityEdit] Parameter.Set returned false for SketchPlane-based Level workaround (element {element.Id.Value})");
                            }
                        }
                        catch (Exception ex) { Log.Error($"[EntityEdit] SketchPlane Level workaround (element {element.Id.Value})", ex); }
                    }

                    // "Level" is recorded only after both the parameter attempts and the
                    // sketch-plane path have failed to set a level.
                    if (!levelOk) failed.Add("Level");
                }
            }

            if (!string.IsNullOrWhiteSpace(NewFamilyName))
            {
                if (element is FamilyInstance fi)
                {
                    var family = fi.Symbol?.Family;
                    // In-place families are excluded. As with type renames, the first element that
                    // shares the family renames it and later ones skip.
                    if (family != null && !family.IsInPlace && family.Name != NewFamilyName)
                    {
                        try { family.Name = NewFamilyName; }
                        catch (Exception ex) { Log.Error($"[EntityEdit] Could not rename family to '{NewFamilyName}'.", ex); failed.Add("Family Name"); }
                    }
                }
            }

            if (NewPhaseId > 0)
            {
                try
                {
                    var param = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    if (param != null)
                    {
                        var newPhaseId = new ElementId(NewPhaseId);
                        // The id must resolve to a Phase. If it does not, or the element has no
                        // PHASE_CREATED parameter, nothing changes and no failure is recorded.
                        if (doc.GetElement(newPhaseId) is Phase)
                        {
                            if (param.IsReadOnly || !param.Set(newPhaseId))
                            {
                                Log.Error($"[EntityEdit] Could not set Phase (element {element.Id.Value}) — read-only or Set() returned false");
                                failed.Add("Phase");
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.Error($"[EntityEdit] Setting Phase (element {element.Id.Value})", ex); failed.Add("Phase"); }
            }

            // Instance length edits are written onto the element itself.
            if (InstanceLengthParamEditsInFeet != null)
                ApplyLengthEdits(element, InstanceLengthParamEditsInFeet, failed);

            if (TypeLengthParamEditsInFeet != null)
            {
                var typeId = element.GetTypeId();
                // Type length edits run once per element. Elements sharing a type write the same
                // values to it repeatedly, and an element without a valid type gets no type edits.
                var elementType = typeId != null && typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;
                if (elementType != null)
                    ApplyLengthEdits(elementType, TypeLengthParamEditsInFeet, failed);
            }

            return failed;
        }

        // Writes length-param edits (feet) onto the target element. Failures are logged and
        // appended to the failed list rather than aborting.
        private static void ApplyLengthEdits(Element target, Dictionary<long, double> editsInFeet, List<string> failed)
        {
            // Builds an id-to-parameter lookup once per target, so each edit is a single
            // dictionary lookup. Ids that are not on the target are skipped with no failure.
            var paramsById = target.Parameters.Cast<Parameter>().ToDictionary(p => (long)p.Id.Value);
            foreach (var pair in editsInFeet)
            {
                // Starts as the numeric id, so an exception before the lookup still has a label.
                // It becomes the definition name once the parameter is found, and that name
                // reaches the dialog as-is.
                string paramName = pair.Key.ToString();
                try
                {
                    if (!paramsById.TryGetValue(pair.Key, out var param)) continue;
                    paramName = param.Definition?.Name ?? paramName;

                    if (param.IsReadOnly)
                    {
                        failed.Add(paramName);
                        continue;
                    }

                    // Parameters not stored as Double are skipped without a failure. Values go to
                    // Set as given, in feet, which are Revit's internal length units.
                    if (param.StorageType == StorageType.Double && !param.Set(pair.Value))
                    {
                        Log.Error($"[EntityEdit] Parameter.Set returned false for '{paramName}' (element {target.Id.Value})");
                        failed.Add(paramName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"[EntityEdit] Could not set length param '{paramName}'.", ex);
                    failed.Add(paramName);
                }
            }
        }

        public string GetName() => "EntityEditHandler";
    }
}
