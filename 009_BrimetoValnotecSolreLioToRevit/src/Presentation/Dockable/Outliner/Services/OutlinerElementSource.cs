using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services
{
    /// <summary>
    /// The element-enumeration decision box — the single source of truth for
    /// "which elements should the Outliner show". Given a document it yields,
    /// in order: family instances in model categories (curtain-wall panels and
    /// mullions hosted by a wall excluded); instances of the system-family
    /// types, hosted or not; and ValnoTec-authored DirectShapes.
    /// DWG/IFC ImportInstances are never included.
    ///
    /// Pure logic over an injected document: no Revit UI dependency, no Outliner
    /// entity dependency.
    /// </summary>
    internal static class OutlinerElementSource
    {
        /// <summary>
        /// Enumerates the Outliner's elements in the contract order.
        /// </summary>
        /// <param name="doc">The active (non-family) document.</param>
        /// <param name="elementCache">
        /// Optional shared element cache, passed to the type lookup so
        /// already-resolved type elements are not re-fetched.
        /// </param>
        internal static IEnumerable<OutlinerElementInfo> Enumerate(
            Document doc,
            Dictionary<ElementId, Element>? elementCache = null)
        {
            // Ids already yielded by the family-instance and system-family
            // phases, so a DirectShape sharing one of them is not yielded twice.
            var yieldedIds = new HashSet<ElementId>();

            // Family instances in model categories; curtain-wall panels and
            // mullions hosted by a wall are skipped.
            using (var instanceCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance)))
            {
                // The collector is iterated lazily; elements are yielded while it is still open,
                // so a caller that stops early disposes it when the enumerator is disposed.
                foreach (var fi in instanceCollector.Cast<FamilyInstance>())
                {
                    Category? cat = fi.Category;
                    // Elements with no category are dropped along with annotation and analytical
                    // ones, so only model-category instances reach the tree.
                    if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                    if (IsPartOfCurtainWall(fi)) continue;

                    // Family name falls back to the generic name when the symbol or its family is
                    // null, so a row always has a non-null family.
                    string familyName = fi.Symbol?.Family?.Name
                        ?? UiStrings.OutlinerGenericFamilyName;
                    // The type element goes through the shared cache, so instances of the same
                    // type fetch it once per enumeration.
                    Element? typeElem = RevitElementUtils.GetOrAdd(
                        fi.GetTypeId(), elementCache, doc.GetElement);
                    // Type name prefers the type element, then the instance's own name, then the
                    // unknown placeholder.
                    string typeName = typeElem?.Name ?? fi.Name ?? UiStrings.OutlinerUnknownName;

                    // Recorded so the DirectShape phase can skip this id.
                    yieldedIds.Add(fi.Id);

                    yield return new OutlinerElementInfo(
                        fi,
                        familyName,
                        typeName,
                        false,
                        GetSource(fi),
                        OutlinerElementKind.FamilyInstance);
                }
            }

            // System-family instances of the types listed in
            // RevitElementUtils.SystemFamilyTypes, hosted or not.
            foreach (System.Type systemType in RevitElementUtils.SystemFamilyTypes)
            {
                // Types are excluded, so only placed elements whose type element is of this
                // class are listed; family instances and ids already yielded keep their phase.
                using var systemCollector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType();
                foreach (Element element in systemCollector)
                {
                    if (element is FamilyInstance || yieldedIds.Contains(element.Id)
                        || !systemType.IsInstanceOfType(RevitElementUtils.GetOrAdd(element.GetTypeId(), elementCache, doc.GetElement))) continue;
                    string familyName = UiStrings.OutlinerUnknownName;
                    string typeName = UiStrings.OutlinerUnknownName;
                    ElementId typeId = element.GetTypeId();
                    // An element with no valid type id takes its family from the category and its
                    // type from its own name.
                    if (typeId != null && typeId != ElementId.InvalidElementId)
                    {
                        // If the id resolves to something that is not an ElementType, both names
                        // stay at the unknown placeholder.
                        if (RevitElementUtils.GetOrAdd(typeId, elementCache, doc.GetElement) is ElementType et)
                        {
                            // A blank type family name falls back to the category name, so the
                            // family grouping never shows an empty label.
                            familyName = string.IsNullOrWhiteSpace(et.FamilyName)
                                ? element.Category?.Name ?? UiStrings.OutlinerUnknownName
                                : et.FamilyName;
                            typeName = et.Name ?? UiStrings.OutlinerUnknownName;
                        }
                    }
                    else
                    {
                        familyName = element.Category?.Name ?? UiStrings.OutlinerUnknownName;
                        typeName = element.Name ?? UiStrings.OutlinerUnknownName;
                    }

                    // A system-family element that is also a DirectShape is caught here and not
                    // yielded again below.
                    yieldedIds.Add(element.Id);

                    yield return new OutlinerElementInfo(
                        element,
                        familyName,
                        typeName,
                        true,
                        GetSource(element),
                        OutlinerElementKind.SystemFamily);
                }
            }

            // ValnoTec-authored DirectShapes only — skip DWG-sourced ones and
            // any element already yielded by an earlier phase.
            using var dsCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .WhereElementIsNotElementType();
            foreach (DirectShape ds in dsCollector.Cast<DirectShape>())
            {
                // Checked before the marker lookup, so a shape already listed never costs a
                // parameter read.
                if (yieldedIds.Contains(ds.Id)) continue;
                // Only shapes carrying the marker value "1" pass; other DirectShapes, such as
                // DWG-sourced ones, are dropped.
                if (!IsSolreLioAuthored(ds)) continue;

                yield return new OutlinerElementInfo(
                    ds,
                    ds.Name ?? ds.Category?.Name ?? UiStrings.OutlinerValnoTecElementName,
                    ds.Category?.Name ?? UiStrings.OutlinerUnknownName,
                    true,
                    "ValnoTec",
                    OutlinerElementKind.DirectShape);
            }
        }

        /// <summary>
        /// True if the element was imported from ValnoTec via SolreLio — marked by
        /// the <c>SolreLio_Import_Marker</c> shared parameter. Used to tell
        /// ValnoTec DirectShapes apart from DWG-sourced ones.
        /// </summary>
        private static bool IsSolreLioAuthored(Element element)
            => element.LookupParameter("SolreLio_Import_Marker")?.AsString() == "1";

        /// <summary>
        /// True when a family instance is a curtain-wall panel or mullion whose
        /// Host is a Wall.
        /// </summary>
        private static bool IsPartOfCurtainWall(FamilyInstance instance)
        {
            Category? cat = instance.Category;
            // Only panels and mullions are tested for a host; any other category returns false
            // without touching Host.
            if (cat?.BuiltInCategory == BuiltInCategory.OST_CurtainWallPanels
                || cat?.BuiltInCategory == BuiltInCategory.OST_CurtainWallMullions)
            {
                // Curtain panels and mullions live as FamilyInstance hosted by a
                // Wall — they are part of the parent wall, not standalone instances.
                try
                {
                    // A panel or mullion not hosted by a wall stays in the tree as a standalone
                    // instance.
                    return instance.Host is Wall;
                }
                catch
                {
                    // A failing Host lookup keeps the instance in the tree rather than dropping
                    // it.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Data origin of an element: "ValnoTec" for a SolreLio-imported element
        /// or anything carrying the interoperability GUID marker; "DWG/IFC" for
        /// an ImportInstance; otherwise "Revit".
        /// </summary>
        internal static string GetSource(Element element)
        {
            // Checks run in order, so the GUID marker on the element wins over every other rule.
            if (element.LookupParameter("Interoperability_Component_GUID") != null)
                return "ValnoTec";
            // A family instance counts as ValnoTec when its symbol carries the GUID marker, even
            // if the instance does not.
            if (element is FamilyInstance fi &&
                fi.Symbol?.LookupParameter("Interoperability_Component_GUID") != null)
                return "ValnoTec";
            if (IsSolreLioAuthored(element))
                return "ValnoTec";
            // Reached only by elements with none of the ValnoTec markers.
            if (element is ImportInstance)
                return "DWG/IFC";
            return "Revit";
        }
    }
}
