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

        private Location location;

        /// <summary>Stand-in setup: where a point- or line-based element stands.</summary>
        public Location Location
        {
            get => location;
            set { location = value; if (value != null) value.Owner = this; }
        }

        public ElementId GroupId => Document?.Elements.OfType<Group>().FirstOrDefault(g => g.Members.Contains(Id))?.Id ?? ElementId.InvalidElementId;

        public bool IsEditable => true;

        public bool CanBeHidden(View view) => true;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            ElementId old = TypeId;
            Document?.Changed(() => TypeId = old);
            TypeId = typeId;
            return typeId;
        }

        /// <summary>The box around the element's points; null for an element without extent.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<XYZ> points = ExtentPoints().ToList();
            if (points.Count == 0)
                return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>The points the element's extent is taken from: by default those of its geometry.</summary>
        internal virtual IEnumerable<XYZ> ExtentPoints() =>
            get_Geometry(new Options())?.SelectMany(GeometryObject.PointsOf) ?? Enumerable.Empty<XYZ>();

        /// <summary>The parameters every model element the creators make carries.</summary>
        internal void AddCommonParameters()
        {
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null, SpecTypeId.String.Text);
            AddParameter(BuiltInParameter.ALL_MODEL_DESCRIPTION, StorageType.String, null, SpecTypeId.String.Text);
        }

        public ElementId GetTypeId() => TypeId;

        public bool HasPhases() => CreatedPhaseId != ElementId.InvalidElementId;

        public bool IsPhaseCreatedValid(ElementId phaseId) => Document?.GetElement(phaseId) is Phase;

        public bool IsPhaseDemolishedValid(ElementId phaseId) =>
            phaseId == ElementId.InvalidElementId || Document?.GetElement(phaseId) is Phase;

        public bool IsHidden(View view) => view != null && view.HiddenElementIds.Contains(Id);

        public virtual GeometryElement get_Geometry(Options options) =>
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

        /// <summary>The parameter of that name; a parameter bound to the element's category in the document is made on first use.</summary>
        public Parameter LookupParameter(string name) =>
            parameters.FirstOrDefault(p => p.Definition.Name == name) ?? Document?.ParameterBindings.Materialize(this, name);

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

        internal Parameter AddParameter(Parameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }
    }

    public partial class ElementType : Element
    {
        /// <summary>Stand-in setup.</summary>
        public string FamilyName { get; set; } = "";

        /// <summary>A copy of this type under a new name, made inside the open transaction.</summary>
        public ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A type named {name} already exists.");
            return Document.AddCreated(CopyAs(name));
        }

        internal virtual ElementType CopyAs(string name)
        {
            var copy = (ElementType)Activator.CreateInstance(GetType(), nonPublic: true);
            copy.Name = name;
            copy.FamilyName = FamilyName;
            copy.Category = Category;
            foreach (Parameter parameter in Parameters)
                copy.AddParameter(parameter.CopyFor(copy));
            return copy;
        }
    }

    public class FamilySymbol : ElementType
    {
        private bool isActive;

        /// <summary>The family the symbol was loaded with.</summary>
        public Family Family { get; internal set; }

        public bool IsActive => isActive;

        public void Activate()
        {
            bool old = isActive;
            Document.Changed(() => isActive = old);
            isActive = true;
        }
    }

    /// <summary>
    /// A placed symbol. It stands at its location point with the hand (X) and facing (Y) axes it
    /// was placed with; its geometry is the symbol's, moved there.
    /// </summary>
    public class FamilyInstance : Element
    {
        private XYZ hand = XYZ.BasisX;
        private XYZ facing = XYZ.BasisY;
        private bool handFlipped;
        private bool facingFlipped;

        /// <summary>Stand-in setup.</summary>
        public Autodesk.Revit.DB.Structure.StructuralType StructuralType { get; set; }

        /// <summary>Stand-in setup: null for an instance without MEP content.</summary>
        public MEPModel MEPModel { get; set; }

        public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;

        /// <summary>The element the instance is hosted by, or null.</summary>
        public Element Host { get; private set; }

        public XYZ HandOrientation => hand;

        public XYZ FacingOrientation => facing;

        public bool HandFlipped => handFlipped;

        public bool FacingFlipped => facingFlipped;

        public bool Mirrored => false;

        public bool CanFlipHand => Host != null;

        public bool CanFlipFacing => Host != null;

        public bool flipHand() => Flip(ref hand, ref handFlipped);

        public bool flipFacing() => Flip(ref facing, ref facingFlipped);

        public Transform GetTransform()
        {
            var transform = Transform.Identity;
            transform.BasisX = hand;
            transform.BasisY = facing;
            transform.BasisZ = hand.CrossProduct(facing);
            transform.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return transform;
        }

        /// <summary>The geometry it was given, or else its symbol's, placed where it stands.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            FamilySymbol symbol = Symbol;
            if (StoredGeometry != null || symbol?.StoredGeometry == null || Location is not LocationPoint)
                return base.get_Geometry(options);
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(symbol.Id, new GeometryElement(symbol.StoredGeometry), GetTransform()) });
        }

        internal static FamilyInstance Make(FamilySymbol symbol, XYZ location, XYZ hand, XYZ facing, Element host, Autodesk.Revit.DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive && !symbol.Document.IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance
            {
                TypeId = symbol.Id,
                Name = symbol.Name,
                Category = symbol.Category,
                StructuralType = structuralType,
                Host = host,
                hand = hand.Normalize(),
                facing = facing.Normalize(),
            };
            instance.Location = new LocationPoint(location, Math.Atan2(hand.Y, hand.X));
            instance.AddParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
            instance.AddCommonParameters();
            return instance;
        }

        private bool Flip(ref XYZ axis, ref bool flag)
        {
            (XYZ oldHand, XYZ oldFacing, bool oldHandFlipped, bool oldFacingFlipped) = (hand, facing, handFlipped, facingFlipped);
            Document?.Changed(() => (hand, facing, handFlipped, facingFlipped) = (oldHand, oldFacing, oldHandFlipped, oldFacingFlipped));
            axis = -axis;
            flag = !flag;
            return true;
        }
    }

    public partial class Level : Element
    {
        public double Elevation { get; set; }

        /// <summary>The elevation above the project base point, which stands at zero here.</summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
        {
            var level = new Level { Elevation = elevation, Category = document.Settings.Categories[BuiltInCategory.OST_Levels] };
            level.AddParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1);
            return document.AddCreated(level);
        }
    }

    public class Phase : Element
    {
    }

    public partial class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);

        public int Transparency { get; set; }

        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        public bool UseRenderAppearanceForShading { get; set; }

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A material named {name} already exists.");
            return document.AddCreated(new Material { Name = name }).Id;
        }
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
