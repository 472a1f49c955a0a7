/*
 * Turns a Revit selection into display models for an info panel and only reads from the document.
 * ResolveSelection is the entry point: it resolves the ids, then sends a single element to
 * GetElementInfo and several to GetMultiSelectionInfo. GetMultiSelectionInfo reuses the same
 * per-element readers and reduces their results to a shared value or a placeholder. Most parameter
 * reads go through helpers that catch exceptions and fall back to an empty string, 0.0, -1 or an
 * empty list, so an unreadable parameter gives a fallback value rather than an exception. Phases,
 * levels and categories are collected from the whole document on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services;

/// <summary>
///     Static utility that inspects a Revit <see cref="Document" /> and returns structured
///     property information about the currently-selected element(s).
///     No Revit tools or database write operations are performed in this class.
/// </summary>
public static class ElementInspector
{
    /// <summary>
    ///     Resolves the current Revit selection into a <see cref="SelectionResolution" /> DTO.
    /// </summary>
    public static SelectionResolution ResolveSelection(Document doc, ICollection<ElementId> selectedIds)
    {
        // An empty selection yields a resolution with no category, no ids and no info, which the
        // caller can treat as nothing selected.
        if (selectedIds.Count == 0)
            return new SelectionResolution
            {
                CategoryId = null,
                SelectedElementIds = [],
                Info = null
            };

        var idList = selectedIds.ToList();
        var firstElement = doc.GetElement(idList[0]);
        // The category is always taken from the first id, even in a multi-selection. If that id
        // does not resolve to an element, CategoryId is null even when later ids resolve.
        long? catId = firstElement?.Category?.Id.Value;

        // With one id, an id that does not resolve to an element gives the same empty resolution
        // as an empty selection.
        if (idList.Count == 1)
        {
            var single = doc.GetElement(idList[0]);
            if (single is null)
                return new SelectionResolution { CategoryId = null, SelectedElementIds = [], Info = null };

            return new SelectionResolution
            {
                CategoryId = catId,
                SelectedElementIds = [idList[0].Value],
                Info = GetElementInfo(doc, single)
            };
        }

        // Ids that no longer resolve to elements are dropped before the info is built. Two of
        // three ids resolving gives an info built from those two elements.
        var elements = idList
            .Select(id => doc.GetElement(id))
            .Where(e => e is not null)
            .Cast<Element>()
            .ToList();

        // When none of the ids resolve, the result matches the empty-selection case.
        if (elements.Count == 0)
            return new SelectionResolution { CategoryId = null, SelectedElementIds = [], Info = null };

        return new SelectionResolution
        {
            CategoryId = catId,
            SelectedElementIds = idList.Select(id => id.Value).ToList(),
            Info = GetMultiSelectionInfo(doc, elements)
        };
    }

    /// <summary>
    ///     Returns a fully-populated <see cref="ElementInfoModel" /> for the given element.
    /// </summary>
    public static ElementInfoModel GetElementInfo(Document doc, Element element)
    {
        var systemFamily = IsSystemFamily(element);

        // Offsets are read in Revit internal units (feet) and converted here. For example, 1.0
        // converts to 304.8 mm, and a missing parameter gives 0.0, which converts to 0 mm.
        var baseOffsetMm = UnitUtils.ConvertFromInternalUnits(GetBaseOffsetDouble(element), UnitTypeId.Millimeters);
        var topOffsetMm = UnitUtils.ConvertFromInternalUnits(GetTopOffsetDouble(element), UnitTypeId.Millimeters);

        return new ElementInfoModel
        {
            Category = element.Category?.Name ?? UiStrings.EntityInfoNone,
            FamilyName = GetFamilyName(doc, element),
            TypeName = GetTypeName(doc, element),
            Level = GetLevelName(doc, element),
            BaseOffset = GetBaseOffset(element),
            TopOffset = GetTopOffset(element),
            PhaseCreated = GetPhaseCreated(doc, element),
            IfcGuid = GetBuiltInParamString(element, (BuiltInParameter)(-1019000)),
            IfcClass = GetIfcExportAs(element),
            IsSystemFamily = systemFamily,
            BaseOffsetMm = baseOffsetMm,
            TopOffsetMm = topOffsetMm,
            AvailablePhases = GetAvailablePhases(doc),
            CurrentPhaseId = GetCurrentPhaseId(element),
            AvailableCategories = GetAvailableCategories(doc),
            AvailableLevels = GetAvailableLevels(doc),
            InstanceLengthParams = GetLengthParams(element, doc, true),
            TypeLengthParams = GetLengthParams(element, doc, false),
            InstanceBoolParams = GetBoolParams(element, doc, true),
            TypeBoolParams = GetBoolParams(element, doc, false)
        };
    }

    /// <summary>
    ///     Returns <c>true</c> when the element is NOT a <see cref="FamilyInstance" />.
    /// </summary>
    private static bool IsSystemFamily(Element element)
    {
        // Anything that is not a FamilyInstance counts as a system family, including elements with
        // no type at all.
        return element is not FamilyInstance;
    }

    /// <summary>
    ///     Returns the family name for the element.
    ///     For family instances: <c>FamilyInstance.Symbol.Family.Name</c>.
    ///     For system families (Wall, Floor, Roof, etc.): resolves via the element's type.
    /// </summary>
    private static string GetFamilyName(Document doc, Element element)
    {
        // For a family instance, a missing symbol or family gives the no-family label instead of
        // falling through to the type lookup below.
        if (element is FamilyInstance fi)
            return fi.Symbol?.Family?.Name ?? UiStrings.EntityInfoNoFamily;

        // System family — use the element type's FamilyName.
        var typeId = element.GetTypeId();
        // The type path is used only when the type resolves to an ElementType with a non-blank
        // FamilyName; otherwise the category name is used, and then a fixed label.
        if (typeId != null && typeId != ElementId.InvalidElementId)
            if (doc.GetElement(typeId) is ElementType elementType && !string.IsNullOrWhiteSpace(elementType.FamilyName))
                return elementType.FamilyName;

        // Last resort: category name is better than nothing.
        return element.Category?.Name ?? UiStrings.EntityInfoSystemFamilyLabel;
    }

    /// <summary>
    ///     Returns the element type name.
    /// </summary>
    private static string GetTypeName(Document doc, Element element)
    {
        var typeId = element.GetTypeId();
        // Only InvalidElementId is treated as having no type. A type id that no longer resolves
        // gives the unknown-type label instead.
        if (typeId == ElementId.InvalidElementId) return UiStrings.EntityInfoNoType;

        return doc.GetElement(typeId)?.Name ?? UiStrings.EntityInfoUnknownType;
    }

    /// <summary>
    ///     Resolves the most relevant level name for the element.
    /// </summary>
    private static string GetLevelName(Document doc, Element element)
    {
        // Delegates to the shared level resolver, so multi-selection compares the same strings
        // that the single-element view shows.
        return Presentation.Dockable.Services.RevitElementUtils.ResolveLevel(doc, element);
    }

    /// <summary>
    ///     Returns the display string of the element's Base Offset parameter.
    /// </summary>
    private static string GetBaseOffset(Element element)
    {
        // AsValueString formats the value with the document's display units, unlike the numeric
        // BaseOffsetMm read by GetBaseOffsetDouble.
        return GetBuiltInParamValueString(element, (BuiltInParameter)(-1001108));
    }

    /// <summary>
    ///     Returns the display string of the element's Top Offset parameter.
    /// </summary>
    private static string GetTopOffset(Element element)
    {
        return GetBuiltInParamValueString(element, (BuiltInParameter)(-1001105));
    }

    private static double GetBaseOffsetDouble(Element element)
    {
        // Returns the raw internal value only for a Double parameter. A missing parameter, another
        // storage type, or any exception gives 0.0.
        try
        {
            var offsetParam = element.get_Parameter((BuiltInParameter)(-1001108));
            if (offsetParam != null && offsetParam.StorageType == StorageType.Double) return offsetParam.AsDouble();
        }
        catch (Exception)
        {
        }

        return 0.0;
    }

    /// <summary>
    /// Reads the same parameter as GetTopOffset, with the same 0.0 fallback rules as
    /// GetBaseOffsetDouble.
    /// </summary>
    private static double GetTopOffsetDouble(Element element)
    {
        try
        {
            var offsetParam = element.get_Parameter((BuiltInParameter)(-1001105));
            if (offsetParam != null && offsetParam.StorageType == StorageType.Double) return offsetParam.AsDouble();
        }
        catch (Exception)
        {
        }

        return 0.0;
    }

    private static string GetPhaseCreated(Document doc, Element element)
    {
        try
        {
            // The created phase is stored as an element id. The name is returned only when that id
            // resolves to a Phase element; otherwise the none label is returned.
            var p = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
            var phaseId = p?.AsElementId();
            if (phaseId != null && phaseId != ElementId.InvalidElementId)
                if (doc.GetElement(phaseId) is Phase phase)
                    return phase.Name;
        }
        catch (Exception)
        {
        }

        return UiStrings.EntityInfoNone;
    }

    private static IReadOnlyList<(string Name, long Id)> GetAvailablePhases(Document doc)
    {
        try
        {
            // The collector is disposed when the method returns. ToList runs the query before that
            // happens.
            using var collector = new FilteredElementCollector(doc).OfClass(typeof(Phase));
            return collector
                .Cast<Phase>()
                .OrderBy(ph => ph.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER)?.AsInteger() ?? 0)
                .Select(ph => (ph.Name, ph.Id.Value))
                .ToList();
        }
        catch (Exception ex)
        {
            Domain.Log.Error("[ElementInspector] Enumerating available phases", ex);
            return [];
        }
    }

    /// <summary>
    /// Returns -1 when no phase is set or it cannot be read. GetMultiSelectionInfo relies on this
    /// value as its "no common phase" marker.
    /// </summary>
    private static long GetCurrentPhaseId(Element element)
    {
        try
        {
            var p = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
            var id = p?.AsElementId();
            if (id != null && id != ElementId.InvalidElementId) return id.Value;
        }
        catch (Exception)
        {
        }

        return -1L;
    }

    private static IReadOnlyList<string> GetAvailableCategories(Document doc)
    {
        try
        {
            var result = new List<string>();
            // Only model categories with a non-blank name are listed. Annotation and other
            // category types are skipped.
            foreach (Category cat in doc.Settings.Categories)
                if (cat.CategoryType == CategoryType.Model && !string.IsNullOrWhiteSpace(cat.Name))
                    result.Add(cat.Name);

            // Sorting ignores case, so "doors" and "Doors" sort next to each other.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }
        catch (Exception ex)
        {
            Domain.Log.Error("[ElementInspector] Enumerating available categories", ex);
            return [];
        }
    }

    private static IReadOnlyList<(string Name, long Id)> GetAvailableLevels(Document doc)
    {
        try
        {
            using var collector = new FilteredElementCollector(doc).OfClass(typeof(Level));
            return collector.Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => (l.Name, l.Id.Value))
                .ToList();
        }
        catch (Exception ex)
        {
            Domain.Log.Error("[ElementInspector] Enumerating available levels", ex);
            return [];
        }
    }

    /// <summary>
    /// instanceParams selects the element's own parameters when true and its type's parameters when
    /// false. A missing or unresolved type gives an empty list.
    /// </summary>
    private static IReadOnlyList<LengthParameterModel> GetLengthParams(Element element, Document doc,
        bool instanceParams)
    {
        var result = new List<LengthParameterModel>();
        try
        {
            ParameterSet paramSet;
            if (instanceParams)
            {
                paramSet = element.Parameters;
            }
            else
            {
                var typeId = element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId) return result;
                var elementType = doc.GetElement(typeId);
                if (elementType == null) return result;
                paramSet = elementType.Parameters;
            }

            // Names are de-duplicated case-insensitively, and the first parameter with a given
            // name wins. GetCommonLengthParams depends on this uniqueness when it builds a
            // dictionary keyed by name.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in paramSet)
                try
                {
                    // A parameter must have a Length data type and Double storage to be included.
                    // Each parameter is checked in its own try block, so one failing parameter is
                    // skipped without losing the rest.
                    if (p.Definition == null) continue;
                    if (p.Definition.GetDataType() != SpecTypeId.Length) continue;
                    if (p.StorageType != StorageType.Double) continue;

                    var name = p.Definition.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The name is recorded before the read-only check below. A read-only parameter
                    // that comes first therefore also excludes a later writable one with the same
                    // name.
                    if (!seen.Add(name)) continue;

                    if (p.IsReadOnly) continue;

                    var internalVal = p.AsDouble();
                    var mm = UnitUtils.ConvertFromInternalUnits(internalVal, UnitTypeId.Millimeters);
                    // The display value is rounded to whole millimetres. For example, 1.0 internal
                    // unit becomes 304.8 mm and displays as "305 mm".
                    var display = $"{mm:F0} mm";

                    result.Add(new LengthParameterModel
                    {
                        Name = name,
                        ParameterId = p.Id.Value,
                        ValueMm = mm,
                        DisplayValue = display,
                        IsReadOnly = p.IsReadOnly
                    });
                }
                catch (Exception)
                {
                }

            // Results are ordered by name, ignoring case. If anything outside the per-parameter
            // blocks throws, the items gathered so far are returned.
            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
        }

        return result;
    }

    private static IReadOnlyList<BoolParameterModel> GetBoolParams(Element element, Document doc, bool instanceParams)
    {
        var result = new List<BoolParameterModel>();
        try
        {
            ParameterSet paramSet;
            if (instanceParams)
            {
                paramSet = element.Parameters;
            }
            else
            {
                var typeId = element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId) return result;
                var elementType = doc.GetElement(typeId);
                if (elementType == null) return result;
                paramSet = elementType.Parameters;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in paramSet)
                try
                {
                    if (p.Definition == null) continue;
                    // Only Yes/No parameters stored as integers are collected.
                    if (p.Definition.GetDataType() != SpecTypeId.Boolean.YesNo) continue;
                    if (p.StorageType != StorageType.Integer) continue;
                    // Here the read-only check comes before the name is recorded, so a read-only
                    // parameter does not hide a later writable one with the same name.
                    if (p.IsReadOnly) continue;

                    var name = p.Definition.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!seen.Add(name)) continue;

                    result.Add(new BoolParameterModel
                    {
                        Name = name,
                        ParameterId = p.Id.Value,
                        Value = p.AsInteger() != 0,
                        IsReadOnly = p.IsReadOnly
                    });
                }
                catch (Exception)
                {
                }

            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
        }

        return result;
    }

    /// <summary>
    ///     Returns the IFC Export As class (e.g., "IfcWall", "IfcBeam") from the
    ///     element's IfcExportAs parameter.
    /// </summary>
    private static string GetIfcExportAs(Element element)
    {
        // A blank or whitespace-only value is returned as an empty string.
        var val = GetBuiltInParamString(element, (BuiltInParameter)(-1019014));
        if (!string.IsNullOrWhiteSpace(val)) return val;
        return string.Empty;
    }

    /// <summary>
    ///     Returns an <see cref="ElementInfoModel" /> for a multi-select.
    ///     IsMultiSelection is set to <c>true</c>.
    /// </summary>
    public static ElementInfoModel GetMultiSelectionInfo(Document doc, IReadOnlyList<Element> elements)
    {
        // An empty list gives a default model, and a single element is shown exactly as in the
        // single-selection view.
        if (elements.Count == 0) return new ElementInfoModel();
        if (elements.Count == 1) return GetElementInfo(doc, elements[0]);

        var allFamilyInstances = elements.All(e => e is FamilyInstance);

        // A missing category counts as the none label. For example, a wall plus an element with no
        // category gives two names, so the selection counts as multi-category.
        var categoryNames = elements.Select(e => e.Category?.Name ?? UiStrings.EntityInfoNone).Distinct().ToList();
        var multiCategory = categoryNames.Count > 1;

        var familyNames = elements.Select(e => GetFamilyName(doc, e)).Distinct().ToList();
        // The family name is shown only when all elements share one category and one family name;
        // otherwise "..." is shown. Type names follow the same rule below.
        var familyName = multiCategory ? "..." : familyNames.Count == 1 ? GetFamilyName(doc, elements[0]) : "...";

        var typeNames = elements.Select(e => GetTypeName(doc, e)).Distinct().ToList();
        var typeName = multiCategory ? "..." : typeNames.Count == 1 ? GetTypeName(doc, elements[0]) : "...";

        var levelNames = elements.Select(e => GetLevelName(doc, e)).Distinct().ToList();
        // The level is shown only when every element resolves to the same level string; otherwise
        // it is left empty.
        var levelName = levelNames.Count == 1 ? levelNames[0] : string.Empty;

        var phaseIds = elements.Select(e => GetCurrentPhaseId(e)).Distinct().ToList();
        // A single distinct phase id becomes the common phase. For example, phases {5, 5} give 5,
        // while {5, 7} or {-1} give -1.
        var commonPhaseId = phaseIds.Count == 1 ? phaseIds[0] : -1L;
        var availablePhases = GetAvailablePhases(doc);
        var phaseName = commonPhaseId > 0
            ? availablePhases.FirstOrDefault(p => p.Id == commonPhaseId).Name ?? string.Empty
            : string.Empty;

        // The numeric offsets come from the first element only. The formatted offset strings are
        // left empty for a multi-selection.
        var baseOffsetMm = UnitUtils.ConvertFromInternalUnits(GetBaseOffsetDouble(elements[0]), UnitTypeId.Millimeters);
        var topOffsetMm = UnitUtils.ConvertFromInternalUnits(GetTopOffsetDouble(elements[0]), UnitTypeId.Millimeters);

        // Length parameters are narrowed to names found on every element. Yes/No parameters below
        // are taken from the first element alone.
        var instanceLengthParams =
            multiCategory ? Array.Empty<LengthParameterModel>() : GetCommonLengthParams(elements, doc, true);
        var typeLengthParams =
            multiCategory ? Array.Empty<LengthParameterModel>() : GetCommonLengthParams(elements, doc, false);
        var instanceBoolParams =
            multiCategory ? Array.Empty<BoolParameterModel>() : GetBoolParams(elements[0], doc, true);
        var typeBoolParams =
            multiCategory ? Array.Empty<BoolParameterModel>() : GetBoolParams(elements[0], doc, false);

        return new ElementInfoModel
        {
            Category = multiCategory ? UiStrings.EntityInfoMultipleCategories : categoryNames[0],
            FamilyName = familyName,
            TypeName = typeName,
            Level = levelName,
            BaseOffset = string.Empty,
            TopOffset = string.Empty,
            PhaseCreated = phaseName,
            IsSystemFamily = !allFamilyInstances,
            BaseOffsetMm = baseOffsetMm,
            TopOffsetMm = topOffsetMm,
            AvailablePhases = availablePhases,
            CurrentPhaseId = commonPhaseId,
            AvailableCategories = allFamilyInstances ? GetAvailableCategories(doc) : [],
            AvailableLevels = GetAvailableLevels(doc),
            InstanceLengthParams = instanceLengthParams,
            TypeLengthParams = typeLengthParams,
            InstanceBoolParams = instanceBoolParams,
            TypeBoolParams = typeBoolParams,
            IsMultiSelection = true,
            SelectionCount = elements.Count,
            IsMultiCategory = multiCategory,
            AllLoadable = allFamilyInstances
        };
    }

    /// <summary>
    ///     Returns the length parameters that are present on every element in the list (by name).
    ///     Fast path: collect from the first element, then prune names not found in each subsequent element.
    /// </summary>
    private static IReadOnlyList<LengthParameterModel> GetCommonLengthParams(IReadOnlyList<Element> elements,
        Document doc, bool instanceParams)
    {
        if (elements.Count == 0) return [];

        var first = GetLengthParams(elements[0], doc, instanceParams);
        // Names in the first list are already unique under the same case-insensitive comparison,
        // so ToDictionary does not meet a duplicate key.
        var commonMap = first.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var el in elements.Skip(1))
        {
            var otherParams = GetLengthParams(el, doc, instanceParams);
            var otherNames = new HashSet<string>(otherParams.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            // The keys are copied first so entries can be removed from commonMap while looping.
            // Each retained entry keeps the first element's value and id.
            foreach (var key in commonMap.Keys.ToList())
                if (!otherNames.Contains(key))
                    commonMap.Remove(key);
        }

        // Sorting by name case-insensitively matches the order that GetLengthParams produces for a
        // single element.
        return commonMap.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ── BIP read helpers ──────────────────────────────────────────────────────

    /// <summary>
    ///     Returns the Parameter value as a display string using Revit's unit formatting.
    /// </summary>
    private static string GetBuiltInParamValueString(Element element, BuiltInParameter bip)
    {
        try
        {
            var p = element.get_Parameter(bip);
            if (p is null) return string.Empty;
            // A missing parameter, a null formatted value and any exception all give an empty
            // string.
            return p.AsValueString() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    ///     Returns a raw display string for any Parameter storage type.
    /// </summary>
    private static string GetBuiltInParamString(Element element, BuiltInParameter bip)
    {
        try
        {
            var p = element.get_Parameter(bip);
            if (p is null) return string.Empty;

            // Each storage type is turned into text without unit formatting. Doubles use up to six
            // significant digits in internal units, and element ids give their numeric value.
            return p.StorageType switch
            {
                StorageType.String => p.AsString() ?? string.Empty,
                StorageType.Integer => p.AsInteger().ToString(),
                StorageType.Double => p.AsDouble().ToString("G6"),
                StorageType.ElementId => p.AsElementId()?.Value.ToString() ?? string.Empty,
                _ => string.Empty
            };
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
