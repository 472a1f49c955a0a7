// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
// Shared parameters: the definitions of a shared parameter file are kept in memory for the process,
// by the file's full path (the file itself is only checked to exist). A definition bound to
// categories gives every element of those categories a parameter of that name on first lookup.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        private static readonly Dictionary<string, DefinitionFile> Files = new(StringComparer.OrdinalIgnoreCase);

        private DefinitionFile() { }

        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal static DefinitionFile For(string fullPath)
        {
            lock (Files)
            {
                if (!Files.TryGetValue(fullPath, out DefinitionFile file))
                    Files[fullPath] = file = new DefinitionFile();
                return file;
            }
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> groups = new();

        public DefinitionGroup get_Item(string name) => groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => groups.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }

        public string Name { get; }

        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> definitions = new();

        public Definition get_Item(string name) => definitions.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var definition = new ExternalDefinition(options.Name, options.Type);
            definitions.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => definitions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; }

        public ForgeTypeId Type { get; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType) : base(name, dataType, null) { }
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> categories = new();

        public int Size => categories.Count;

        public bool Insert(Category category)
        {
            if (Contains(category))
                return false;
            categories.Add(category);
            return true;
        }

        /// <summary>As in the host, categories are the same when their ids are: a family document's category object counts as the project's.</summary>
        public bool Contains(Category category) => categories.Any(c => c.Id == category.Id);

        public IEnumerator<Category> GetEnumerator() => categories.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceBinding
    {
        internal InstanceBinding(CategorySet categories) { Categories = categories; }

        public CategorySet Categories { get; }
    }

    /// <summary>The project parameters of a document: definitions bound to categories.</summary>
    public class BindingMap
    {
        private readonly List<(Definition Definition, InstanceBinding Binding, ForgeTypeId Group)> bindings = new();

        public int Size => bindings.Count;

        public bool Contains(Definition definition) => bindings.Any(b => b.Definition.Name == definition.Name);

        public bool Insert(Definition definition, InstanceBinding binding, ForgeTypeId groupTypeId)
        {
            if (Contains(definition))
                return false;
            bindings.Add((definition, binding, groupTypeId));
            return true;
        }

        /// <summary>The element's parameter for a definition bound to its category, added now; null when none is bound.</summary>
        internal Parameter Materialize(Element element, string name)
        {
            var found = bindings.FirstOrDefault(b => b.Definition.Name == name && element.Category != null && b.Binding.Categories.Contains(element.Category));
            if (found.Definition == null)
                return null;
            ForgeTypeId type = found.Definition.GetDataType();
            StorageType storage = type == SpecTypeId.String.Text ? StorageType.String : StorageType.Double;
            return element.AddParameter(new Parameter(element, new InternalDefinition(name, BuiltInParameter.INVALID, type, found.Group), storage, null));
        }
    }
}
