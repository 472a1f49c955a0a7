// Stand-in for the Revit host API (Autodesk.Revit.DB temporary hide/isolate of a view), written from this project's
// callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public enum TemporaryViewMode { TemporaryHideIsolate }

    /// <summary>
    /// Temporary hide/isolate is kept apart from the elements hidden for good: it does not change
    /// <see cref="Element.IsHidden"/>, and <see cref="DisableTemporaryViewMode"/> ends all of it.
    /// </summary>
    public partial class View
    {
        private readonly HashSet<ElementId> temporarilyHidden = new();
        private readonly HashSet<ElementId> temporarilyIsolated = new();

        public void HideElementsTemporary(ICollection<ElementId> elementIds) => Temporary(temporarilyHidden, elementIds);

        public void HideCategoriesTemporary(ICollection<ElementId> categoryIds) => Temporary(temporarilyHidden, categoryIds);

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => Temporary(temporarilyIsolated, elementIds);

        public void IsolateCategoriesTemporary(ICollection<ElementId> categoryIds) => Temporary(temporarilyIsolated, categoryIds);

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            var (hidden, isolated) = (temporarilyHidden.ToList(), temporarilyIsolated.ToList());
            Document?.Changed(() => { temporarilyHidden.UnionWith(hidden); temporarilyIsolated.UnionWith(isolated); });
            temporarilyHidden.Clear();
            temporarilyIsolated.Clear();
        }

        private void Temporary(HashSet<ElementId> set, ICollection<ElementId> ids)
        {
            List<ElementId> added = ids.Where(set.Add).ToList();
            Document?.Changed(() => added.ForEach(id => set.Remove(id)));
        }
    }
}
