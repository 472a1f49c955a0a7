using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects
{
    /// <summary>One entry in a group's Mesh/Solid dropdown -- display text plus its shape type.</summary>
    public sealed record ShapeTypeOption(string DisplayName, ImportShapeType ShapeType)
    {
        /// <summary>
        /// Combo boxes that show items without a template display this text.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// The four shape types in the import dialog's Mesh/Solid dropdown.
    /// </summary>
    public static class ShapeTypeCatalog
    {
        /// <summary>
        /// The four shape types, in dropdown order: Native, Solid Family, Mesh, Mesh Family.
        /// </summary>
        public static IReadOnlyList<ShapeTypeOption> Options { get; } = new List<ShapeTypeOption>
        {
            new(UiStrings.ShapeTypeNative, ImportShapeType.Native),
            new(UiStrings.ShapeTypeSolidFamily, ImportShapeType.SolidFamily),
            new(UiStrings.ShapeTypeMesh, ImportShapeType.Mesh),
            new(UiStrings.ShapeTypeMeshFamily, ImportShapeType.MeshFamily),
        };

        /// <summary>
        /// The "Varies" entry shown for a mixed group. It is not part of <see cref="Options"/>, so
        /// a combo never offers a user a way to choose it.
        /// </summary>
        /// <remarks>Bound to, so public for the WPF template.</remarks>
        public static ShapeTypeOption Varies { get; } = new ShapeTypeOption(UiStrings.SelectObjectsVaries, ImportShapeType.Native);

        /// <summary>
        /// Taken from Options so that it is the same instance the combo holds; a new record with
        /// equal values would also compare equal, but reference checks elsewhere would not match.
        /// </summary>
        public static ShapeTypeOption SolidFamily { get; } = Options.First(option => option.ShapeType == ImportShapeType.SolidFamily);

        /// <summary>
        /// Whether <paramref name="shapeType"/> may be offered for <paramref name="category"/>:
        /// Native only for native-capable categories, the two family types only for loadable family
        /// categories, and Mesh always.
        /// </summary>
        public static bool IsAllowed(ImportShapeType shapeType, BuiltInCategory category)
        {
            switch (shapeType)
            {
                case ImportShapeType.Native:
                    return NativeShapeSupport.IsNativeCapableCategory(category);
                case ImportShapeType.SolidFamily:
                    return NativeShapeSupport.IsLoadableFamilyCategory(category);
                case ImportShapeType.Mesh:
                    // Never vetoed: it is the one path that can hold any category.
                    return true;
                case ImportShapeType.MeshFamily:
                    return NativeShapeSupport.IsLoadableFamilyCategory(category);
                default:
                    // Shape types not listed here are not restricted.
                    return true;
            }
        }

        /// <summary>The offered subset of <see cref="Options"/> for <paramref name="category"/>.</summary>
        public static IReadOnlyList<ShapeTypeOption> OptionsFor(BuiltInCategory category)
        {
            return Options.Where(option => IsAllowed(option.ShapeType, category)).ToList();
        }

        /// <summary>
        /// The default for <paramref name="category"/>: Mesh Family when offered, else Solid Family,
        /// else the first offered entry, falling back to <see cref="SolidFamily"/>.
        /// </summary>
        public static ShapeTypeOption DefaultFor(BuiltInCategory category)
        {
            IReadOnlyList<ShapeTypeOption> allowed = OptionsFor(category);

            // Mesh is always allowed, so allowed is never empty and the final SolidFamily fallback
            // is not reached unless that rule changes.
            return allowed.FirstOrDefault(option => option.ShapeType == ImportShapeType.MeshFamily)
                ?? allowed.FirstOrDefault(option => option.ShapeType == ImportShapeType.SolidFamily)
                ?? allowed.FirstOrDefault()
                ?? SolidFamily;
        }

        /// <summary>Resolves a stored <see cref="ImportShapeType"/> back into its dropdown entry.</summary>
        public static ShapeTypeOption Resolve(ImportShapeType shapeType)
        {
            // First throws for a value that has no entry in Options; Varies has none of its own
            // and maps back to Native.
            return Options.First(option => option.ShapeType == shapeType);
        }

        /// <summary>Whether <paramref name="option"/> is the <see cref="Varies"/> entry.</summary>
        public static bool IsVaries(ShapeTypeOption? option)
        {
            return ReferenceEquals(option, Varies);
        }
    }
}
