// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    /// <summary>An element that is the geometry it is given; an instance of a type shows the type's shape.</summary>
    public class DirectShape : Element
    {
        /// <summary>The categories a direct shape cannot take.</summary>
        private static readonly HashSet<BuiltInCategory> Refused = new()
        {
            BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Lines, BuiltInCategory.OST_CLines,
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Areas, BuiltInCategory.OST_MEPSpaces,
        };

        public static bool IsSupportedDocument(Document document) => !document.IsFamilyDocument || document.OwnerFamily != null;

        public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
            Enum.IsDefined((BuiltInCategory)categoryId.Value) && !Refused.Contains((BuiltInCategory)categoryId.Value);

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, document))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a direct shape.");
            var shape = new DirectShape { Category = document.Settings.Categories[(BuiltInCategory)categoryId.Value] };
            shape.AddCommonParameters();
            return document.AddCreated(shape);
        }

        /// <summary>An instance of the type registered in the document's library under <paramref name="definitionId"/>.</summary>
        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
        {
            if (DirectShapeLibrary.GetDirectShapeLibrary(document).FindDefinitionType(definitionId) != typeId)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition is not in the document's direct shape library.");
            DirectShape shape = CreateElement(document, categoryId);
            var type = (DirectShapeType)document.GetElement(typeId);
            shape.SetGeometry(new GeometryInstance(typeId, new GeometryElement(type.StoredGeometry ?? new List<GeometryObject>()), transform));
            return shape;
        }

        public bool IsValidShape(IList<GeometryObject> shape) => shape.All(o => o is Solid or Mesh or Curve or GeometryInstance);

        /// <summary>
        /// The list is stored without being tested, whereas the host rejects a shape that fails
        /// IsValidShape.
        /// </summary>
        public void SetShape(IList<GeometryObject> shape)
        {
            List<GeometryObject> old = StoredGeometry;
            Document?.Changed(() => StoredGeometry = old);
            StoredGeometry = shape.ToList();
        }

        public void SetTypeId(ElementId typeId)
        {
            ElementId old = TypeId;
            Document?.Changed(() => TypeId = old);
            TypeId = typeId;
        }

        /// <summary>
        /// Unlike the host, which needs an open transaction and undoes the change on roll back,
        /// this sets the name with neither a transaction check nor a journal entry.
        /// </summary>
        public void SetName(string name) => Name = name;
    }

    public class DirectShapeType : ElementType
    {
        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            if (!DirectShape.IsValidCategoryId(categoryId, document))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a direct shape.");
            return document.AddCreated(new DirectShapeType { Name = name, Category = document.Settings.Categories[(BuiltInCategory)categoryId.Value] });
        }

        public bool IsValidShape(IList<GeometryObject> shape) => shape.All(o => o is Solid or Mesh or Curve);

        public void SetShape(IList<GeometryObject> shape)
        {
            List<GeometryObject> old = StoredGeometry;
            Document?.Changed(() => StoredGeometry = old);
            StoredGeometry = shape.ToList();
        }
    }

    /// <summary>The document's named direct shape definitions.</summary>
    public class DirectShapeLibrary
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, DirectShapeLibrary> Libraries = new();
        private readonly Dictionary<string, ElementId> definitions = new();

        private DirectShapeLibrary() { }

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => Libraries.GetValue(document, _ => new DirectShapeLibrary());

        public void AddDefinitionType(string id, ElementId typeId) => definitions[id] = typeId;

        public ElementId FindDefinitionType(string id) => definitions.TryGetValue(id, out ElementId typeId) ? typeId : ElementId.InvalidElementId;
    }
}
