// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Filters what the document holds, in id order. With a view, it holds the elements that can
    /// be seen in it: no element types, no views, nothing hidden in the view.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.Elements.ToList();
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view of the document.");
            elements = document.Elements.Where(e => e is not ElementType && e is not View && !e.IsHidden(view)).ToList();
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) =>
            Where(e => e.Category != null && e.Category.BuiltInCategory == category);

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

        public IList<Element> ToElements() => elements.ToList();

        public ICollection<ElementId> ToElementIds() => elements.Select(e => e.Id).ToList();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            elements = elements.Where(predicate).ToList();
            return this;
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>The elements on a level: the level itself and what stands on it.</summary>
    public class ElementLevelFilter : ElementFilter
    {
        private readonly ElementId levelId;

        public ElementLevelFilter(ElementId levelId) { this.levelId = levelId; }

        internal override bool Passes(Element element) => element.Id == levelId || element.LevelId == levelId;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        private readonly bool inverted;

        public ElementClassFilter(Type type, bool inverted)
        {
            this.type = type;
            this.inverted = inverted;
        }

        internal override bool Passes(Element element) => type.IsInstanceOfType(element) != inverted;
    }
}
