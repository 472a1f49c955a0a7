using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects
{
    /// <summary>
    /// Which SolreLio IFC families have a native Revit shape, and which
    /// built-in category a newly created instance defaults to for a given IFC
    /// schema class. Walls, slabs, doors and windows map through the family
    /// table; roofs and ceilings are native-capable as well, roofs by their
    /// schema class and ceilings by an IFCCOVERING designated as a ceiling.
    /// </summary>
    public static class NativeShapeSupport
    {
        /// <summary>Word in a covering's ObjectType or tag that designates a ceiling.</summary>
        private const string CeilingWord = "ceiling";

        /// <summary>
        /// Case-insensitive so a lowercase family name from NativeIfcFamilies still maps.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, BuiltInCategory> CategoryByFamily =
            new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
            {
                ["IFCWALL"] = BuiltInCategory.OST_Walls,
                ["IFCSLAB"] = BuiltInCategory.OST_Floors,
                ["IFCDOOR"] = BuiltInCategory.OST_Doors,
                ["IFCWINDOW"] = BuiltInCategory.OST_Windows
            };

        /// <summary>
        /// Roofs and ceilings are native-capable but have no family entry, so NativeClassFor
        /// returns null for them.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> NativeCapable =
            new HashSet<BuiltInCategory>(CategoryByFamily.Values)
            {
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_Ceilings
            };

        /// <summary>System families are never loadable.</summary>
        private static readonly HashSet<BuiltInCategory> SystemFamily = new()
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsRailing
        };

        /// <summary>True for the wizard categories that go through native Revit creation.</summary>
        public static bool IsNativeCapableCategory(BuiltInCategory category)
            => NativeCapable.Contains(category);

        /// <summary>The schema class backing a native-capable category, e.g. IFCWALL.</summary>
        public static string? NativeClassFor(BuiltInCategory category)
            => CategoryByFamily.FirstOrDefault(pair => pair.Value == category).Key;

        /// <summary>
        /// True for the categories that get a family document generated for
        /// them. Excludes the system families (walls, floors, ceilings, roofs,
        /// stairs and railings).
        /// </summary>
        public static bool IsLoadableFamilyCategory(BuiltInCategory category)
            => !SystemFamily.Contains(category);

        /// <summary>
        /// Built-in category that objects of the given IFC schema class
        /// default to; null whenever the class has no native shape. Does not
        /// know ceilings (an IFCCOVERING fact) — the per-object heuristic lives in
        /// <see cref="DefaultCategoryFor(Brimeto.Valnotec.SolreLioToRevit.Domain.Model.ImportObjectInfo)"/>.
        /// </summary>
        public static BuiltInCategory? DefaultCategoryFor(string? ifcClassName)
        {
            // The family lookup runs first; IFCROOF is handled by a separate exact-name check
            // below.
            var family = NativeIfcFamilies.FamilyOf(ifcClassName);
            if (family != null && CategoryByFamily.TryGetValue(family, out var category))
                return category;
            // The class name is trimmed and compared case-insensitively, so " ifcroof " also maps
            // to roofs.
            return IsRoof(ifcClassName) ? BuiltInCategory.OST_Roofs : (BuiltInCategory?)null;
        }

        private static bool IsRoof(string? ifcClassName)
            => string.Equals(ifcClassName?.Trim(), "IFCROOF", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Native-capable target category for one export object: the schema
        /// class first, then the class given by the tag, with an IFCCOVERING
        /// whose ObjectType/tag designates a ceiling mapping to OST_Ceilings.
        /// Null for anything else, which stays in the default import pipeline.
        /// </summary>
        public static BuiltInCategory? DefaultCategoryFor(ImportObjectInfo info)
        {
            // Precedence is the schema class, then the tag's class, then the ceiling heuristic, so
            // an IFCSLAB tagged as a ceiling stays a floor.
            var family = DefaultCategoryFor(info.IfcClassName);
            if (family != null)
                return family;

            // Fall back to the class given by the object's tag.
            var byTag = DefaultCategoryFor(info.ClassByTag);
            if (byTag != null)
                return byTag;

            return IsCeilingCovering(info) ? BuiltInCategory.OST_Ceilings : (BuiltInCategory?)null;
        }

        private static bool IsCeilingCovering(ImportObjectInfo info)
        {
            if (!string.Equals(info.IfcClassName?.Trim(), "IFCCOVERING", StringComparison.OrdinalIgnoreCase))
                return false;
            // ObjectType has to equal the word exactly, while the tag only has to contain it, so a
            // tag such as "Ceiling-Tile" also qualifies.
            return string.Equals(info.ObjectType?.Trim(), CeilingWord, StringComparison.OrdinalIgnoreCase)
                || info.Tag.Contains(CeilingWord, StringComparison.OrdinalIgnoreCase);
        }
    }
}
