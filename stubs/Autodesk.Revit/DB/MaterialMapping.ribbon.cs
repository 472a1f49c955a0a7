// Stand-in for the Revit host API (Autodesk.Revit.DB: grids, family type values, the materials parameter group), written from
// this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    /// <summary>A datum grid line; the callers only tell it apart from model elements.</summary>
    public class Grid : Element
    {
    }

    public partial class FamilyType
    {
        /// <summary>The element id the type holds for the parameter; null when it holds none.</summary>
        public ElementId AsElementId(FamilyParameter familyParameter) =>
            Values.TryGetValue(familyParameter, out object value) ? value as ElementId : null;
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Materials { get; } = new("group:materials");
    }
}
