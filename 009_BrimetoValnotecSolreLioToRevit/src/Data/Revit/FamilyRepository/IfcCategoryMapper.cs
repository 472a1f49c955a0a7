using System.IO;
using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// The Revit category of each IFC class the import meets, and the family template a family of
    /// the class is made from. Doors and windows have templates of their own (they hold the host
    /// wall the opening is cut in); every other class starts from the generic model template and
    /// takes its category afterwards.
    /// </summary>
    public static class IfcCategoryMapper
    {
        private const string GenericModelTemplate = "Metric Generic Model.rft";
        private const string DoorTemplate = "Metric Door.rft";
        private const string WindowTemplate = "Metric Window.rft";

        /// <summary>The folder beside the add-in's assembly the templates are shipped in.</summary>
        private const string TemplateFolder = "FamilyTemplates";

        private static readonly Dictionary<string, BuiltInCategory> CategoryByClass = new(StringComparer.OrdinalIgnoreCase)
        {
            ["IFCWALL"] = BuiltInCategory.OST_Walls,
            ["IFCWALLSTANDARDCASE"] = BuiltInCategory.OST_Walls,
            ["IFCCURTAINWALL"] = BuiltInCategory.OST_Walls,
            ["IFCSLAB"] = BuiltInCategory.OST_Floors,
            ["IFCFLOOR"] = BuiltInCategory.OST_Floors,
            ["IFCROOF"] = BuiltInCategory.OST_Roofs,
            ["IFCCOVERING"] = BuiltInCategory.OST_Ceilings,
            ["IFCDOOR"] = BuiltInCategory.OST_Doors,
            ["IFCWINDOW"] = BuiltInCategory.OST_Windows,
            ["IFCCOLUMN"] = BuiltInCategory.OST_Columns,
            ["IFCBEAM"] = BuiltInCategory.OST_StructuralFraming,
            ["IFCMEMBER"] = BuiltInCategory.OST_CurtainWallMullions,
            ["IFCPLATE"] = BuiltInCategory.OST_CurtainWallPanels,
            ["IFCFOOTING"] = BuiltInCategory.OST_StructuralFoundation,
            ["IFCSTAIR"] = BuiltInCategory.OST_Stairs,
            ["IFCSTAIRFLIGHT"] = BuiltInCategory.OST_Stairs,
            ["IFCRAILING"] = BuiltInCategory.OST_StairsRailing,
            ["IFCRAMP"] = BuiltInCategory.OST_Ramps,
            ["IFCFURNISHINGELEMENT"] = BuiltInCategory.OST_Furniture,
            ["IFCFURNITURE"] = BuiltInCategory.OST_Furniture,
            ["IFCSYSTEMFURNITUREELEMENT"] = BuiltInCategory.OST_Furniture,
            ["IFCSITE"] = BuiltInCategory.OST_Site,
            ["IFCSPACE"] = BuiltInCategory.OST_Rooms,
            ["IFCOPENINGELEMENT"] = BuiltInCategory.OST_ShaftOpening,
            ["IFCFLOWTERMINAL"] = BuiltInCategory.OST_PlumbingFixtures,
            ["IFCLIGHTFIXTURE"] = BuiltInCategory.OST_LightingFixtures,
            ["IFCENERGYCONVERSIONDEVICE"] = BuiltInCategory.OST_MechanicalEquipment,
            ["IFCBUILDINGELEMENTPROXY"] = BuiltInCategory.OST_GenericModel,
            ["IFCPROXY"] = BuiltInCategory.OST_GenericModel,
        };

        /// <summary>The category of the class, or null for a class that has none.</summary>
        public static BuiltInCategory? CategoryOf(string ifcClassName) =>
            ifcClassName != null && CategoryByClass.TryGetValue(ifcClassName.Trim(), out var category) ? category : null;

        /// <summary>The template a family of the class is made from.</summary>
        public static string TemplatePathOf(string ifcClassName) => TemplatePath(CategoryOf(ifcClassName) switch
        {
            BuiltInCategory.OST_Doors => DoorTemplate,
            BuiltInCategory.OST_Windows => WindowTemplate,
            _ => GenericModelTemplate,
        });

        /// <summary>Every template the import can ask for.</summary>
        public static IEnumerable<string> GetAllFamilyTemplatePaths() =>
            new[] { GenericModelTemplate, DoorTemplate, WindowTemplate }.Select(TemplatePath);

        private static string TemplatePath(string fileName) =>
            Path.Combine(Path.GetDirectoryName(typeof(IfcCategoryMapper).Assembly.Location) ?? string.Empty, TemplateFolder, fileName);
    }
}
