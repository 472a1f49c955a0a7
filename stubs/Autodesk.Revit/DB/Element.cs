// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An element keeps what it was given: category, level, type, phases, parameters and geometry.
    /// Properties the host owns have setters here so a test can set up the host's content before
    /// <see cref="Document.Add{T}"/>; changes to an element already in a document need an open
    /// transaction and are undone when it rolls back.
    /// </summary>
    public class Element
    {
        private readonly List<Parameter> parameters = new();
        private string name = "";
        private bool pinned;

        public Document Document { get; internal set; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public string UniqueId { get; internal set; } = "";

        public bool IsValidObject => Document != null && Document.Contains(this);

        public virtual string Name
        {
            get => name;
            set { string old = name; Document?.Changed(() => name = old); name = value; }
        }

        public bool Pinned
        {
            get => pinned;
            set { bool old = pinned; Document?.Changed(() => pinned = old); pinned = value; }
        }

        /// <summary>Stand-in setup.</summary>
        public Category Category { get; set; }

        /// <summary>Stand-in setup.</summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in setup: the id of the element's type, read by <see cref="GetTypeId"/>.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in setup.</summary>
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in setup.</summary>
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        /// <summary>What <see cref="get_Geometry"/> answers; null for an element without geometry.</summary>
        internal List<GeometryObject> StoredGeometry { get; set; }

        public ElementId GetTypeId() => TypeId;

        public bool HasPhases() => CreatedPhaseId != ElementId.InvalidElementId;

        public bool IsPhaseCreatedValid(ElementId phaseId) => Document?.GetElement(phaseId) is Phase;

        public bool IsPhaseDemolishedValid(ElementId phaseId) =>
            phaseId == ElementId.InvalidElementId || Document?.GetElement(phaseId) is Phase;

        public bool IsHidden(View view) => view != null && view.HiddenElementIds.Contains(Id);

        public GeometryElement get_Geometry(Options options) =>
            StoredGeometry == null ? null : new GeometryElement(StoredGeometry);

        /// <summary>Stand-in setup: the element's geometry, in model coordinates.</summary>
        public void SetGeometry(params GeometryObject[] objects) => StoredGeometry = objects.ToList();

        /// <summary>The materials of the stored faces and meshes, instances included.</summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            var ids = new List<ElementId>();
            void Collect(IEnumerable<GeometryObject> objects)
            {
                foreach (GeometryObject obj in objects)
                {
                    switch (obj)
                    {
                        case Solid solid:
                            foreach (Face face in solid.Faces)
                                ids.Add(face.MaterialElementId);
                            break;
                        case Face face:
                            ids.Add(face.MaterialElementId);
                            break;
                        case Mesh mesh:
                            ids.Add(mesh.MaterialElementId);
                            break;
                        case GeometryInstance instance:
                            Collect(instance.GetSymbolGeometry());
                            break;
                    }
                }
            }
            Collect(StoredGeometry ?? new List<GeometryObject>());
            return ids.Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.INVALID
                ? null
                : parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        public ParameterSet Parameters => new ParameterSet(parameters);

        public ParameterMap ParametersMap => new ParameterMap(parameters);

        public IList<Parameter> GetOrderedParameters() => parameters.ToList();

        /// <summary>Stand-in setup: gives the element a built-in parameter, named by its label.</summary>
        public Parameter AddParameter(BuiltInParameter parameterId, StorageType storageType, object value = null,
            ForgeTypeId dataType = null, ForgeTypeId group = null)
        {
            var definition = new InternalDefinition(LabelUtils.GetLabelFor(parameterId), parameterId, dataType, group);
            return AddParameter(new Parameter(this, definition, storageType, value));
        }

        /// <summary>Stand-in setup: gives the element a project or family parameter.</summary>
        public Parameter AddParameter(string name, StorageType storageType, object value = null,
            ForgeTypeId dataType = null, ForgeTypeId group = null)
        {
            var definition = new InternalDefinition(name, BuiltInParameter.INVALID, dataType, group);
            return AddParameter(new Parameter(this, definition, storageType, value));
        }

        private Parameter AddParameter(Parameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }
    }

    public class ElementType : Element
    {
        /// <summary>Stand-in setup.</summary>
        public string FamilyName { get; set; } = "";
    }

    public class FamilySymbol : ElementType
    {
    }

    public class FamilyInstance : Element
    {
        /// <summary>Stand-in setup.</summary>
        public Autodesk.Revit.DB.Structure.StructuralType StructuralType { get; set; }

        /// <summary>Stand-in setup: null for an instance without MEP content.</summary>
        public MEPModel MEPModel { get; set; }
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class Phase : Element
    {
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);

        public int Transparency { get; set; }
    }

    public class GraphicsStyle : Element
    {
        /// <summary>Stand-in setup.</summary>
        public Category GraphicsStyleCategory { get; set; }
    }

    public class ProjectInfo : Element
    {
    }

    public class ImportInstance : Element
    {
    }

    public class BasePoint : Element
    {
        /// <summary>The parameter number the callers read the angle to true north under.</summary>
        internal const BuiltInParameter AngleToTrueNorth = (BuiltInParameter)(-1150194);

        /// <summary>Stand-in setup: true for the survey point.</summary>
        public bool IsShared { get; set; }

        public XYZ Position { get; set; } = XYZ.Zero;

        public XYZ SharedPosition { get; set; } = XYZ.Zero;

        public static BasePoint GetProjectBasePoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault(p => !p.IsShared);

        public static BasePoint GetSurveyPoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault(p => p.IsShared);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Railing : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
    }
}
