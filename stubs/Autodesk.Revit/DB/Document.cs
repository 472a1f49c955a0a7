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
    public partial class Document
    {
        private readonly SortedDictionary<long, Element> elements = new();
        private readonly List<Action> journal = new();
        private readonly Guid episode = Guid.NewGuid();
        private long nextId = 1;

        /// <summary>Stand-in: the host opens documents; here a test makes one.</summary>
        public Document(string title = "Project1") : this(title, new Autodesk.Revit.ApplicationServices.Application())
        {
        }

        /// <summary>Stand-in: a project of the given application.</summary>
        public Document(string title, Autodesk.Revit.ApplicationServices.Application application)
        {
            Title = title;
            Application = application;
            Create = new Autodesk.Revit.Creation.Document(this);
            FamilyCreate = new Autodesk.Revit.Creation.FamilyItemFactory(this);
            Settings = new Settings(this);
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

        public bool IsValidObject => !closed;

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public Autodesk.Revit.Creation.Document Create { get; }

        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; }

        /// <summary>The family a family document defines; null for a project.</summary>
        public Family OwnerFamily { get; internal set; }

        public bool IsFamilyDocument => OwnerFamily != null;

        public FamilyManager FamilyManager => IsFamilyDocument ? familyManager ??= new FamilyManager(this) : null;

        /// <summary>Stand-in setup: the file the document was opened from or saved to.</summary>
        public string PathName { get; set; } = "";

        public bool IsWorkshared => false;

        /// <summary>Stand-in setup: the view the user works in.</summary>
        public View ActiveView { get; set; }

        public BindingMap ParameterBindings { get; } = new BindingMap();

        private FamilyManager familyManager;
        private bool closed;

        /// <summary>Nothing is deferred here: every change is in effect at once.</summary>
        public void Regenerate() => EnsureModifiable();

        /// <summary>Removes the element and what depends on it (inserts hosted by it, symbols of a family, members of a group's type).</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element element = GetElement(elementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            EnsureModifiable();
            var removed = new List<Element> { element };
            for (int i = 0; i < removed.Count; i++)
                removed.AddRange(elements.Values.Where(e => !removed.Contains(e) && DependsOn(e, removed[i])));
            foreach (Element gone in removed)
            {
                elements.Remove(gone.Id.Value);
                journal.Add(() => elements.Add(gone.Id.Value, gone));
            }
            return removed.Select(e => e.Id).ToList();
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) =>
            elementIds.Where(id => GetElement(id) != null).SelectMany(Delete).ToList();

        private static bool DependsOn(Element element, Element removed) => element switch
        {
            FamilyInstance instance => instance.Host == removed || instance.Symbol == removed || removed is Family && instance.Symbol?.Family == removed,
            FamilySymbol symbol => symbol.Family == removed,
            Opening opening => opening.Host == removed,
            _ => false,
        };

        /// <summary>
        /// Loads this family document into <paramref name="targetDocument"/>: a Family of this
        /// family's name and category, and a FamilySymbol per family type (one when there is no
        /// type) holding what the family document draws.
        /// </summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document can be loaded.");
            if (targetDocument.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A family cannot be loaded while a transaction is open.");
            var geometry = elements.Values.Where(e => e is FreeFormElement or FamilyInstance or DirectShape)
                .SelectMany(e => e.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>()).ToList();
            targetDocument.OpenTransaction = Transaction.Loading;
            try
            {
                Family family = targetDocument.AddCreated(new Family { Name = OwnerFamily.Name, Category = OwnerFamily.FamilyCategory });
                family.FamilyCategory = OwnerFamily.FamilyCategory;
                IEnumerable<FamilyType> types = FamilyManager.AllTypes.Count > 0 ? FamilyManager.AllTypes : new[] { new FamilyType(OwnerFamily.Name) };
                foreach (FamilyType type in types)
                {
                    var symbol = new FamilySymbol { Name = type.Name, Family = family, FamilyName = family.Name, Category = family.FamilyCategory };
                    foreach (var (parameter, value) in type.Values)
                        symbol.AddParameter(new Parameter(symbol, parameter.Definition, parameter.StorageType, value));
                    symbol.StoredGeometry = geometry;
                    targetDocument.AddCreated(symbol);
                }
                targetDocument.ClearJournal();
                return family;
            }
            finally
            {
                targetDocument.OpenTransaction = null;
            }
        }

        /// <summary>Closes the document; a family document is not saved here.</summary>
        public bool Close(bool saveModified)
        {
            if (OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
            closed = true;
            return true;
        }

        /// <summary>Writes the document to its <see cref="PathName"/> (see <see cref="WriteTo"/>).</summary>
        public void Save() => WriteTo(PathName);

        /// <summary>Writes the document to <paramref name="filepath"/>, which becomes its path; a file already there is overwritten only when the options allow it.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && !options.OverwriteExistingFile)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The file '{filepath}' already exists.");
            WriteTo(filepath);
            PathName = filepath;
        }

        /// <summary>
        /// The stand-in's own plain form, not a Revit file: a family document as the template lines
        /// that <see cref="Autodesk.Revit.ApplicationServices.Application.OpenDocumentFile(string)"/> reads
        /// back (category, types, parameters), then every element as a comment line.
        /// </summary>
        private void WriteTo(string path)
        {
            var lines = new List<string> { $"# Revit stand-in document '{Title}' in the stand-in's plain form: not a Revit file." };
            if (IsFamilyDocument)
            {
                if (OwnerFamily.FamilyCategory is { BuiltInCategory: not BuiltInCategory.INVALID } category)
                    lines.Add($"category {category.BuiltInCategory}");
                lines.AddRange(FamilyManager.AllTypes.Select(t => $"type {t.Name}"));
                lines.AddRange(FamilyManager.Parameters.Select(p => $"parameter {p.Definition.Name}"));
            }
            lines.AddRange(elements.Values.Select(e => $"# element {e.Id} {e.GetType().Name} {e.Category?.Name} {e.Name}"));
            File.WriteAllLines(path, lines);
        }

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
        internal T AddCreated<T>(T element) where T : Element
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

        /// <summary>Committed changes go to the innermost open group, which can still undo them.</summary>
        internal void ClearJournal()
        {
            if (OpenGroups.Count > 0)
                OpenGroups[^1].AddRange(journal);
            journal.Clear();
        }

        /// <summary>The undo lists of the transaction groups that are open, outermost first.</summary>
        internal List<List<Action>> OpenGroups { get; } = new();

        private void EnsureModifiable()
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document can be modified only inside an open transaction.");
        }
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }

        public Categories Categories { get; }
    }

    /// <summary>Every built-in category exists in every document; each is made on first use.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> categories = new();
        private readonly Document document;

        internal Categories(Document document) { this.document = document; }

        /// <summary>A subcategory of <paramref name="parentCategory"/>, made inside the open transaction.</summary>
        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory.SubCategories.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The subcategory {name} already exists.");
            document.Changed(() => parentCategory.SubCategories.Remove(name));
            return parentCategory.SubCategories.Add(new Category(parentCategory, name));
        }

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
    public partial class Category
    {
        internal Category(BuiltInCategory category)
        {
            BuiltInCategory = category;
            Id = new ElementId(category);
            Name = category.ToString().Substring(4);
        }

        private static long nextSubcategoryId = -900000;

        internal Category(Category parent, string name)
        {
            Parent = parent;
            BuiltInCategory = BuiltInCategory.INVALID;
            Id = new ElementId(Interlocked.Decrement(ref nextSubcategoryId));
            Name = name;
        }

        public BuiltInCategory BuiltInCategory { get; }

        public ElementId Id { get; }

        public string Name { get; }

        public Category Parent { get; }

        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> styles = new();

        /// <summary>The category's own graphics style (not an element of any document here).</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType styleType)
        {
            if (!styles.TryGetValue(styleType, out GraphicsStyle style))
                styles[styleType] = style = new GraphicsStyle { Name = Name, GraphicsStyleCategory = this };
            return style;
        }

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        /// <summary>The categories that take bound parameters are the model ones; a subcategory is of its parent's type.</summary>
        public CategoryType CategoryType => (Parent ?? this).AllowsBoundParameters ? CategoryType.Model : CategoryType.Annotation;

        /// <summary>Model categories take bound project parameters; datums and annotations do not.</summary>
        public bool AllowsBoundParameters => BuiltInCategory is not (BuiltInCategory.INVALID or BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids or BuiltInCategory.OST_Lines or BuiltInCategory.OST_CLines);

        /// <summary>Stand-in setup: the category's material, none by default.</summary>
        public Material Material { get; set; }

        public Color LineColor { get; set; } = new Color(0, 0, 0);

        /// <summary>Views here hide elements, not categories.</summary>
        public bool get_Visible(View view) => true;
    }

    /// <summary>Subcategories by name.</summary>
    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly Dictionary<string, Category> byName = new();

        public int Size => byName.Count;

        public bool Contains(string name) => byName.ContainsKey(name);

        public Category this[string name] => byName[name];

        internal Category Add(Category category) => byName[category.Name] = category;

        internal void Remove(string name) => byName.Remove(name);

        public IEnumerator<Category> GetEnumerator() => byName.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum GraphicsStyleType { Projection, Cut }

    public enum CategoryType { Model, Annotation }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }

        public int MaximumBackups { get; set; }

        public void SetWorksharingOptions(WorksharingSaveAsOptions options) { }
    }

    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public class SiteLocation
    {
        public string PlaceName { get; set; } = "";
    }
}
