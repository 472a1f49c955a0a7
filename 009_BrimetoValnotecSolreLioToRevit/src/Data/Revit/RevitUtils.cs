using System.IO;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit
{
    /// <summary>
    /// Revit look-ups the import and the settings share: levels, curtain wall types, categories
    /// and family templates, unique names, solid checks.
    /// </summary>
    public static class RevitUtils
    {
        /// <summary>The Revit category an IFC class is imported in, or null for a class without one.</summary>
        public static BuiltInCategory? FindBuiltinCategory(string ifcClassName) => IfcCategoryMapper.CategoryOf(ifcClassName);

        /// <summary>The family template a family of this IFC class is made from.</summary>
        public static string GetFamilyTemplatePath(string ifcClassName) => IfcCategoryMapper.TemplatePathOf(ifcClassName);

        /// <summary>The project's levels, lowest first.</summary>
        public static List<Level> GetProjectLevels(Document document) =>
            new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(level => level.Elevation).ThenBy(level => level.Id.Value).ToList();

        /// <summary>The level of that name, else the lowest level; null when there are none.</summary>
        public static Level SelectImportLevel(List<Level> levels, string levelName) =>
            levels.FirstOrDefault(level => level.Name == levelName) ?? levels.FirstOrDefault();

        /// <summary>The project's curtain wall types, by name.</summary>
        public static List<WallType> GetCurtainWallTypes(Document document) =>
            new FilteredElementCollector(document).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(type => type.Kind == WallKind.Curtain).OrderBy(type => type.Name, StringComparer.Ordinal).ToList();

        /// <summary>
        /// <paramref name="baseName"/>, sanitized, or with " (2)", " (3)" … added when an element of
        /// that class already has the name.
        /// </summary>
        public static string GetUniqueName(Document document, string baseName, Type elementClass)
        {
            string name = Utils.SanitizeName(baseName);
            var taken = new FilteredElementCollector(document).OfClass(elementClass).Select(element => element.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string unique = name;
            for (int suffix = 2; taken.Contains(unique); suffix++)
                unique = $"{name} ({suffix})";
            return unique;
        }

        /// <summary>
        /// The solid as the import's own solid, or null (status ErrorOccurred) when it has no
        /// faces or no surface.
        /// </summary>
        public static ISolidGeometry ValidateAndReturnFinalSolid(this Solid solid, ref Status status)
        {
            if (solid == null || solid.Faces.Size == 0 || !(solid.SurfaceArea > 0))
            {
                Log.Warning("The solid has no faces or no surface and is left out.");
                status = Status.ErrorOccurred;
                return null;
            }

            return new SolidGeometry(solid);
        }

        /// <summary>The union of the solid with the solids gathered so far; the solid itself when there are none yet.</summary>
        public static Solid CombineSolidWithExisting(this Solid existing, Solid solid)
        {
            if (existing == null)
                return solid;
            if (solid == null)
                return existing;
            return BooleanOperationsUtils.ExecuteBooleanOperation(existing, solid, BooleanOperationsType.Union);
        }

        /// <summary>The first three points of the list that do not lie on one line, or null when all of them do.</summary>
        public static Tuple<XYZ, XYZ, XYZ> GetNonCollinearPoints(List<XYZ> points)
        {
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    for (int k = j + 1; k < points.Count; k++)
                        if ((points[j] - points[i]).CrossProduct(points[k] - points[i]).GetLength() > 1e-9)
                            return Tuple.Create(points[i], points[j], points[k]);
            return null;
        }
    }
}
