// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    /// <summary>A view keeps its detail level and the elements hidden in it.</summary>
    public partial class View : Element
    {
        private ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;

        internal HashSet<ElementId> HiddenElementIds { get; } = new();

        public virtual ViewType ViewType { get; set; } = ViewType.Undefined;

        /// <summary>Stand-in setup.</summary>
        public bool IsTemplate { get; set; }

        public ViewDetailLevel DetailLevel
        {
            get => detailLevel;
            set { ViewDetailLevel old = detailLevel; Document?.Changed(() => detailLevel = old); detailLevel = value; }
        }

        public bool CanModifyDetailLevel() => !IsTemplate;

        /// <summary>No overrides are kept: the colours answered are not valid ones.</summary>
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => new OverrideGraphicSettings();

        /// <summary>
        /// The category id is ignored and fresh settings come back, where Revit answers the
        /// overrides set for that category in the view.
        /// </summary>
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings();

        public void HideElements(ICollection<ElementId> elementIds)
        {
            List<ElementId> added = elementIds.Where(HiddenElementIds.Add).ToList();
            Document?.Changed(() => added.ForEach(id => HiddenElementIds.Remove(id)));
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            List<ElementId> removed = elementIds.Where(HiddenElementIds.Remove).ToList();
            Document?.Changed(() => removed.ForEach(id => HiddenElementIds.Add(id)));
        }
    }

    public class ViewPlan : View
    {
        public override ViewType ViewType { get; set; } = ViewType.FloorPlan;
    }

    public class View3D : View
    {
        public override ViewType ViewType
        {
            get => ViewType.ThreeD;
            set { }
        }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; } = Color.InvalidColorValue;
    }

    public class Color
    {
        private readonly bool isValid = true;

        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        private Color() { isValid = false; }

        internal static Color InvalidColorValue { get; } = new Color();

        /// <summary>
        /// For the invalid colour, Red, Green and Blue read 0 here, where Revit throws on reading
        /// them from an invalid colour.
        /// </summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public bool IsValid => isValid;
    }
}
