// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A project held in memory: its elements by id, its categories, and the undo journal of the
    /// transaction that is open. A new document has what the host gives every project: project
    /// information, a project base point (angle to true north 0) and a survey point. Everything
    /// else is added by <see cref="Add{T}"/> (the host's own content, set up by a test) or by a
    /// creator inside a transaction.
    /// </summary>
    public class Document
    {
        private readonly SortedDictionary<long, Element> elements = new();
        private readonly List<Action> journal = new();
        private readonly Guid episode = Guid.NewGuid();
        private long nextId = 1;

        /// <summary>Stand-in: the host opens documents; here a test makes one.</summary>
        public Document(string title = "Project1")
        {
            Title = title;
            Settings = new Settings();
            ProjectInformation = Add(new ProjectInfo { Name = "Project Information" });
            BasePoint projectBasePoint = Add(new BasePoint { Name = "Project Base Point" });
            projectBasePoint.AddParameter(BasePoint.AngleToTrueNorth, StorageType.Double, 0.0, SpecTypeId.Angle);
            Add(new BasePoint { Name = "Survey Point", IsShared = true });
        }

        public string Title { get; set; }

        public Settings Settings { get; }

        public ProjectInfo ProjectInformation { get; }

        public SiteLocation SiteLocation { get; } = new SiteLocation();

        public UnitSystem DisplayUnitSystem { get; set; } = UnitSystem.Metric;

        public bool IsValidObject => true;

        public Element GetElement(ElementId id)
        {
            if (id is null)
                return null;
            return elements.TryGetValue(id.Value, out Element element) ? element : null;
        }

        /// <summary>Painting is not modelled: no face is painted.</summary>
        public bool IsPainted(ElementId elementId, Face face) => false;

        public ElementId GetPaintedMaterial(ElementId elementId, Face face) => ElementId.InvalidElementId;

        /// <summary>
        /// Stand-in setup: puts an element the host would already hold into the document, giving it
        /// the next id and a unique id made of this document's episode GUID and the id in hex.
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            long id = nextId++;
            element.Document = this;
            element.Id = new ElementId(id);
            element.UniqueId = $"{episode}-{id:x8}";
            elements.Add(id, element);
            return element;
        }

        /// <summary>What a creator of the host does: adds inside the open transaction, undone on roll back.</summary>
        internal T Create<T>(T element) where T : Element
        {
            EnsureModifiable();
            Add(element);
            journal.Add(() => { elements.Remove(element.Id.Value); element.Document = null; });
            return element;
        }

        /// <summary>Records how to undo a change; the document must have an open transaction.</summary>
        internal void Changed(Action undo)
        {
            EnsureModifiable();
            journal.Add(undo);
        }

        internal IEnumerable<Element> Elements => elements.Values;

        internal bool Contains(Element element) => elements.TryGetValue(element.Id.Value, out Element e) && ReferenceEquals(e, element);

        internal Transaction OpenTransaction { get; set; }

        internal int OpenSubTransactions { get; set; }

        internal int JournalMark => journal.Count;

        internal void UndoTo(int mark)
        {
            for (int i = journal.Count - 1; i >= mark; i--)
            {
                journal[i]();
                journal.RemoveAt(i);
            }
        }

        internal void ClearJournal() => journal.Clear();

        private void EnsureModifiable()
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document can be modified only inside an open transaction.");
        }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    /// <summary>Every built-in category exists in every document; each is made on first use.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> categories = new();

        public int Size => Enum.GetValues<BuiltInCategory>().Count(c => c != BuiltInCategory.INVALID);

        public Category this[BuiltInCategory category]
        {
            get
            {
                if (category == BuiltInCategory.INVALID || !Enum.IsDefined(category))
                    return null;
                if (!categories.TryGetValue(category, out Category found))
                    categories[category] = found = new Category(category);
                return found;
            }
        }

        public IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Select(c => this[c]).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A built-in category; its id is the category's number and its name the value without "OST_".</summary>
    public class Category
    {
        internal Category(BuiltInCategory category)
        {
            BuiltInCategory = category;
            Id = new ElementId(category);
            Name = category.ToString().Substring(4);
        }

        public BuiltInCategory BuiltInCategory { get; }

        public ElementId Id { get; }

        public string Name { get; }

        public Category Parent => null;

        /// <summary>Stand-in setup: the category's material, none by default.</summary>
        public Material Material { get; set; }

        public Color LineColor { get; set; } = new Color(0, 0, 0);

        /// <summary>Views here hide elements, not categories.</summary>
        public bool get_Visible(View view) => true;
    }

    public class SiteLocation
    {
        public string PlaceName { get; set; } = "";
    }
}
