// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
// Walls, floors, ceilings and roofs keep the curves, type, level and parameters they were made with;
// their extent is worked out from those (a wall: its location line, the type's width, its base and height).

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown, Basic, Curtain, Stacked }

    public enum ShellLayerType { Exterior, Interior }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public enum AttachmentLocation { Top, Base, Body }

    public enum WallCrossSection { Vertical, SingleSlanted, Tapered }

    public enum EaveCutterType { Plumb, TwoCutPlumb, TwoCutSquare }

    /// <summary>An element that hosts inserts (doors, windows, openings).</summary>
    public class HostObject : Element
    {
        /// <summary>
        /// Only the first flag is read. Shadows, embedded walls and shared embedded inserts are
        /// never added, though Revit includes them when those arguments are true.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e is FamilyInstance fi && fi.Host == this || addRectOpenings && e is Opening o && o.Host == this)
                .Select(e => e.Id).ToList();

        /// <summary>The level's elevation, where the element's base is measured from.</summary>
        internal double LevelElevation => (Document?.GetElement(LevelId) as Level)?.Elevation ?? 0;
    }

    /// <summary>A type made of layers; the structure is copied in and out.</summary>
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure structure;

        public CompoundStructure GetCompoundStructure() => structure?.Copy();

        public void SetCompoundStructure(CompoundStructure compoundStructure)
        {
            CompoundStructure old = structure;
            Document?.Changed(() => structure = old);
            structure = compoundStructure?.Copy();
        }

        internal override ElementType CopyAs(string name)
        {
            var copy = (HostObjAttributes)base.CopyAs(name);
            copy.structure = structure?.Copy();
            return copy;
        }
    }

    public class CompoundStructure : IDisposable
    {
        private List<CompoundStructureLayer> layers = new();
        private readonly Dictionary<ShellLayerType, int> shellLayers = new() { [ShellLayerType.Exterior] = 0, [ShellLayerType.Interior] = 0 };

        /// <summary>Stand-in: a structure of the given layers, as a type of the host's own content has.</summary>
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var structure = new CompoundStructure();
            structure.SetLayers(layers);
            return structure;
        }

        public int LayerCount => layers.Count;

        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();

        public void SetLayers(IList<CompoundStructureLayer> newLayers) => layers = newLayers.ToList();

        public double GetWidth() => layers.Sum(l => l.Width);

        public double GetLayerWidth(int layerIndex) => layers[layerIndex].Width;

        public MaterialFunctionAssignment GetLayerFunction(int layerIndex) => layers[layerIndex].Function;

        public ElementId GetMaterialId(int layerIndex) => layers[layerIndex].MaterialId;

        public void SetMaterialId(int layerIdx, ElementId materialId) => layers[layerIdx].MaterialId = materialId;

        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) => shellLayers[shellLayerType];

        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers) => shellLayers[shellLayerType] = numLayers;

        public int GetFirstCoreLayerIndex() => shellLayers[ShellLayerType.Exterior];

        public int GetLastCoreLayerIndex() => layers.Count - 1 - shellLayers[ShellLayerType.Interior];

        /// <summary>
        /// The empty body records nothing, so no layer's wrapping setting is kept; in Revit this
        /// call sets whether the layer wraps at inserts and ends.
        /// </summary>
        public void SetParticipatesInWrapping(int layerIndex, bool participates) { }

        /// <summary>Valid when it has layers, each of them thicker than zero.</summary>
        public bool IsValid(Document document, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            // Any layer of zero width is flagged, membranes included, though Revit requires
            // membrane layers to have zero width. The two-layer error map always comes back empty
            // here.
            errMap = new Dictionary<int, CompoundStructureError>();
            twoLayerErrorsMap = new Dictionary<int, int>();
            for (int i = 0; i < layers.Count; i++)
                if (layers[i].Width <= 0)
                    errMap[i] = CompoundStructureError.NonPositiveWidth;
            return layers.Count > 0 && errMap.Count == 0;
        }

        internal CompoundStructure Copy()
        {
            var copy = new CompoundStructure { layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList() };
            foreach (var (kind, count) in shellLayers)
                copy.shellLayers[kind] = count;
            return copy;
        }

        /// <summary>
        /// Dispose does nothing here, unlike Revit, where it releases the native structure.
        /// </summary>
        public void Dispose() { }
    }

    public enum CompoundStructureError { NonPositiveWidth }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class WallType : HostObjAttributes
    {
        /// <summary>Stand-in setup.</summary>
        public WallKind Kind { get; set; } = WallKind.Basic;

        public double Width => GetCompoundStructure()?.GetWidth() ?? 0;

        internal override ElementType CopyAs(string name)
        {
            var copy = (WallType)base.CopyAs(name);
            copy.Kind = Kind;
            return copy;
        }
    }

    public class FloorType : HostObjAttributes
    {
        /// <summary>Stand-in setup.</summary>
        public bool IsFoundationSlab { get; set; }
    }

    public class CeilingType : HostObjAttributes { }

    public class RoofType : HostObjAttributes { }

    public class PanelType : ElementType { }

    public class MullionType : ElementType { }

    /// <summary>
    /// A wall stands on its location curve, from its level plus the base offset up by its
    /// height (the unconnected height parameter), as wide as its type.
    /// </summary>
    public class Wall : HostObject
    {
        private WallCrossSection crossSection = WallCrossSection.Vertical;

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var type = document.GetElement(wallTypeId) as WallType
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (curve.Length < document.Application.ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The curve is too short.");
            // The structural argument is never read, so no wall made here is marked structural as
            // Revit would mark it.
            var wall = new Wall { TypeId = wallTypeId, LevelId = levelId, Flipped = flip, Name = type.Name };
            wall.Category = document.Settings.Categories[BuiltInCategory.OST_Walls];
            wall.Location = new LocationCurve(curve);
            wall.AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height, SpecTypeId.Length);
            wall.AddParameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, offset, SpecTypeId.Length);
            wall.AddParameter(BuiltInParameter.WALL_KEY_REF_PARAM, StorageType.Integer, 0);
            wall.AddParameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL, StorageType.Double, 0.0, SpecTypeId.Angle);
            wall.AddCommonParameters();
            return document.AddCreated(wall);
        }

        /// <summary>A wall whose elevation profile is the closed loop of <paramref name="profile"/>; it stands on the profile's lowest edge.</summary>
        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ normal)
        {
            List<XYZ> points = profile.SelectMany(c => c.Tessellate()).ToList();
            double bottom = points.Min(p => p.Z), top = points.Max(p => p.Z);
            List<XYZ> low = points.Where(p => p.Z - bottom < 1e-6).ToList();
            XYZ along = normal.CrossProduct(XYZ.BasisZ).Normalize();
            XYZ start = low.OrderBy(p => p.DotProduct(along)).First(), end = low.OrderBy(p => p.DotProduct(along)).Last();
            Level level = document.GetElement(levelId) as Level;
            // Here too the structural flag passed on has no effect, and the profile only sets the
            // location line, height and base offset; the stored profile does not shape the extent.
            Wall wall = Create(document, Line.CreateBound(start, end), wallTypeId, levelId, top - bottom, bottom - (level?.Elevation ?? 0), false, structural);
            wall.Profile = profile.ToList();
            return wall;
        }

        public WallType WallType => Document?.GetElement(TypeId) as WallType;

        public double Width => WallType?.Width ?? 0;

        /// <summary>Stand-in setup.</summary>
        public bool Flipped { get; set; }

        /// <summary>The exterior side: to the right of the location line, or the left when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                XYZ along = (LineCurve.GetEndPoint(1) - LineCurve.GetEndPoint(0)).Normalize();
                XYZ right = new XYZ(along.Y, -along.X, 0);
                return Flipped ? -right : right;
            }
        }

        public WallCrossSection CrossSection
        {
            get => crossSection;
            set { WallCrossSection old = crossSection; Document?.Changed(() => crossSection = old); crossSection = value; }
        }

        public bool IsWallCrossSectionValid(WallCrossSection wallCrossSection) =>
            wallCrossSection != WallCrossSection.SingleSlanted || WallType?.Kind == WallKind.Basic;

        /// <summary>Curtain grids are not modelled: no wall has one.</summary>
        public CurtainGrid CurtainGrid => null;

        /// <summary>The profile sketch made by <see cref="CreateProfileSketch"/>, invalid until then.</summary>
        public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;

        public Sketch CreateProfileSketch()
        {
            var sketch = Document.AddCreated(new Sketch(this));
            SketchId = sketch.Id;
            return sketch;
        }

        /// <summary>The elevation profile, when the wall was made from one.</summary>
        internal List<Curve> Profile { get; set; }

        private readonly List<(ElementId Target, AttachmentLocation Where)> attachments = new();

        public void AddAttachment(ElementId targetId, AttachmentLocation attachmentLocation)
        {
            attachments.Add((targetId, attachmentLocation));
            Document?.Changed(() => attachments.Remove((targetId, attachmentLocation)));
        }

        public ICollection<ElementId> GetAttachmentIds(AttachmentLocation attachmentLocation) =>
            attachments.Where(a => a.Where == attachmentLocation).Select(a => a.Target).ToList();

        public static bool IsValidTargetAttachment(Document document, ElementId targetId) => document.GetElement(targetId) is RoofBase or Floor or Ceiling;

        internal Curve LineCurve => ((LocationCurve)Location).Curve;

        internal double BaseZ => LevelElevation + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);

        internal double Height => get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;

        internal override IEnumerable<XYZ> ExtentPoints()
        {
            XYZ side = Orientation * (Width / 2);
            foreach (XYZ p in LineCurve.Tessellate())
                foreach (double z in new[] { BaseZ, BaseZ + Height })
                {
                    yield return new XYZ(p.X + side.X, p.Y + side.Y, z);
                    yield return new XYZ(p.X - side.X, p.Y - side.Y, z);
                }
        }
    }

    /// <summary>A slab on a level, made of its boundary loops.</summary>
    public class Floor : HostObject
    {
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            document.AddCreated(Slab.Make(new Floor(), document, profile, floorTypeId, levelId, BuiltInCategory.OST_Floors, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM));

        internal List<CurveLoop> Loops { get; set; }

        public override GeometryElement get_Geometry(Options options) => Slab.Body(this, Loops, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
    }

    public class Ceiling : HostObject
    {
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) =>
            document.AddCreated(Slab.Make(new Ceiling(), document, profile, ceilingTypeId, levelId, BuiltInCategory.OST_Ceilings, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM));

        internal List<CurveLoop> Loops { get; set; }

        public override GeometryElement get_Geometry(Options options) => Slab.Body(this, Loops, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
    }

    internal static class Slab
    {
        internal static T Make<T>(T slab, Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, BuiltInCategory category, BuiltInParameter offset)
            where T : HostObject
        {
            if (document.GetElement(typeId) is not HostObjAttributes type)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a type of this kind.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (profile.Count == 0 || profile.Any(loop => loop.Count() < 3))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not a set of closed loops.");
            slab.TypeId = typeId;
            slab.LevelId = levelId;
            slab.Name = type.Name;
            slab.Category = document.Settings.Categories[category];
            slab.AddParameter(offset, StorageType.Double, 0.0, SpecTypeId.Length);
            slab.AddCommonParameters();
            switch (slab)
            {
                case Floor floor: floor.Loops = profile.ToList(); break;
                case Ceiling ceiling: ceiling.Loops = profile.ToList(); break;
            }
            return slab;
        }

        /// <summary>
        /// The slab's body: its first loop is the outline and the others are openings; the top is at
        /// the level plus the offset, the type's thickness below it.
        /// </summary>
        internal static GeometryElement Body(HostObject slab, List<CurveLoop> loops, BuiltInParameter offset)
        {
            double top = slab.LevelElevation + (slab.get_Parameter(offset)?.AsDouble() ?? 0);
            double bottom = top - ((slab.Document?.GetElement(slab.TypeId) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0);
            List<List<XYZ>> plan = loops.Select(loop => loop.Select(c => c.GetEndPoint(0)).ToList()).ToList();
            List<XYZ> At(IEnumerable<XYZ> points, double z) => points.Select(p => new XYZ(p.X, p.Y, z)).ToList();
            var faces = new List<Face>
            {
                new PlanarFace(Mesh.Polygon(At(plan[0], top), plan.Skip(1).Select(h => (IList<XYZ>)At(h, top)), ElementId.InvalidElementId)),
                new PlanarFace(Mesh.Polygon(At(Enumerable.Reverse(plan[0]), bottom), plan.Skip(1).Select(h => (IList<XYZ>)At(Enumerable.Reverse(h), bottom)), ElementId.InvalidElementId)),
            };
            foreach (List<XYZ> loop in plan)
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    faces.Add(new PlanarFace(Mesh.Fan(new List<XYZ> { new(a.X, a.Y, bottom), new(b.X, b.Y, bottom), new(b.X, b.Y, top), new(a.X, a.Y, top) }, ElementId.InvalidElementId)));
                }
            return new GeometryElement(new GeometryObject[] { new Solid(faces) });
        }
    }

    public class RoofBase : HostObject
    {
        /// <summary>The outline the roof was drawn with.</summary>
        internal List<Curve> Outline { get; set; } = new();

        /// <summary>The roof's body where it has one, else the outline it was drawn with.</summary>
        internal override IEnumerable<XYZ> ExtentPoints() =>
            get_Geometry(new Options()) is { } body ? body.SelectMany(GeometryObject.PointsOf) : Outline.SelectMany(c => c.Tessellate());
    }

    /// <summary>A roof over a footprint; each edge can define a slope.</summary>
    public class FootPrintRoof : RoofBase
    {
        private readonly ModelCurveArray profile;
        private readonly Dictionary<ModelCurve, (bool DefinesSlope, double Angle, double Offset)> edges = new();

        internal FootPrintRoof(ModelCurveArray profile)
        {
            this.profile = profile;
            foreach (ModelCurve curve in profile)
                edges[curve] = (false, 0, 0);
        }

        public ModelCurveArrArray GetProfiles() => new ModelCurveArrArray(profile);

        public void set_DefinesSlope(ModelCurve curve, bool value) => Edit(curve, e => e with { DefinesSlope = value });

        public void set_SlopeAngle(ModelCurve curve, double value) => Edit(curve, e => e with { Angle = value });

        public void set_Offset(ModelCurve curve, double value) => Edit(curve, e => e with { Offset = value });

        /// <summary>
        /// The body over the footprint's outer loop: each sloped edge's underside starts at the
        /// roof's base (level, base offset and the edge's offset) and rises inward at the edge's
        /// slope; the top lies above it by the type's thickness measured square to the slope; the
        /// lowest top wins where planes meet, and the other edges close the body with upright faces.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            double baseZ = LevelElevation + (get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
            double thickness = (Document?.GetElement(TypeId) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0;
            var loop = new List<(XYZ Start, XYZ End, bool Slope, double Tan, double Offset)>();
            foreach (ModelCurve curve in profile)
            {
                var (definesSlope, tan, offset) = edges[curve];
                loop.Add((curve.GeometryCurve.GetEndPoint(0), curve.GeometryCurve.GetEndPoint(1), definesSlope, tan, offset));
            }
            Solid body = RoofBody.Build(loop, baseZ, thickness);
            return body == null ? null : new GeometryElement(new GeometryObject[] { body });
        }

        public bool get_DefinesSlope(ModelCurve curve) => edges[curve].DefinesSlope;

        public double get_SlopeAngle(ModelCurve curve) => edges[curve].Angle;

        private void Edit(ModelCurve curve, Func<(bool DefinesSlope, double Angle, double Offset), (bool DefinesSlope, double Angle, double Offset)> change)
        {
            var old = edges[curve];
            Document?.Changed(() => edges[curve] = old);
            edges[curve] = change(old);
        }
    }

    /// <summary>A roof extruded from a profile drawn on a reference plane.</summary>
    public class ExtrusionRoof : RoofBase
    {
        public EaveCutterType EaveCuts { get; set; }
    }

    /// <summary>A rectangular cut through a wall between two corners.</summary>
    public class Opening : Element
    {
        internal Opening(Element host, IList<XYZ> boundaryRect)
        {
            Host = host;
            BoundaryRect = boundaryRect.ToList();
        }

        public Element Host { get; }

        public IList<XYZ> BoundaryRect { get; }

        /// <summary>True for a cut made between two corners rather than along a profile.</summary>
        public bool IsRectBoundary => BoundaryRect.Count == 2;

        internal override IEnumerable<XYZ> ExtentPoints() => BoundaryRect;
    }

    /// <summary>Curtain grids are not modelled: no wall has one (<see cref="Wall.CurtainGrid"/> is null).</summary>
    public class CurtainGrid
    {
        private CurtainGrid() { }

        public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly) => null;

        public Element ChangePanelType(Element panel, ElementType newSymbol) => null;

        public ICollection<ElementId> GetPanelIds() => new List<ElementId>();

        public ICollection<ElementId> GetUGridLineIds() => new List<ElementId>();

        public ICollection<ElementId> GetVGridLineIds() => new List<ElementId>();

        public ICollection<ElementId> GetMullionIds() => new List<ElementId>();
    }

    public class CurtainGridLine : Element
    {
        /// <summary>
        /// Always null here, while Revit gives the grid line's full curve.
        /// </summary>
        public Curve FullCurve => null;
    }

    /// <summary>The body of a footprint roof, worked out in plan from its edges.</summary>
    internal static class RoofBody
    {
        private sealed record Plane2(double A, double B, double C)
        {
            public double At(double x, double y) => A * x + B * y + C;
        }

        internal static Solid Build(List<(XYZ Start, XYZ End, bool Slope, double Tan, double Offset)> loop, double baseZ, double thickness)
        {
            if (loop.Count < 3 || thickness <= 0)
                return null;
            var outline = loop.Select(e => (e.Start.X, e.Start.Y)).ToList();
            double area = 0;
            for (int i = 0; i < outline.Count; i++)
                area += outline[i].X * outline[(i + 1) % outline.Count].Y - outline[(i + 1) % outline.Count].X * outline[i].Y;
            double turn = area >= 0 ? 1 : -1;

            // Underside and top of each sloped edge, z = A x + B y + C; a roof with none is flat.
            var planes = new List<(Plane2 Under, Plane2 Top)>();
            foreach (var (start, end, slope, tan, offset) in loop.Where(e => e.Slope))
            {
                double dx = end.X - start.X, dy = end.Y - start.Y, length = Math.Sqrt(dx * dx + dy * dy);
                double nx = -dy / length * turn, ny = dx / length * turn;
                var under = new Plane2(tan * nx, tan * ny, baseZ + offset - tan * (nx * start.X + ny * start.Y));
                planes.Add((under, under with { C = under.C + thickness * Math.Sqrt(1 + tan * tan) }));
            }
            if (planes.Count == 0)
                planes.Add((new Plane2(0, 0, baseZ), new Plane2(0, 0, baseZ + thickness)));

            int Active(double x, double y) => Enumerable.Range(0, planes.Count).MinBy(i => planes[i].Top.At(x, y));
            if (turn < 0)
                outline.Reverse();

            var faces = new List<Face>();
            for (int i = 0; i < planes.Count; i++)
            {
                var region = outline;
                for (int j = 0; j < planes.Count && region.Count >= 3; j++)
                    if (j != i)
                    {
                        var (ti, tj) = (planes[i].Top, planes[j].Top);
                        region = Clip(region, (x, y) => tj.At(x, y) - ti.At(x, y));
                    }
                if (region.Count < 3)
                    continue;
                faces.Add(Flat(region.Select(p => new XYZ(p.X, p.Y, planes[i].Top.At(p.X, p.Y)))));
                faces.Add(Flat(Enumerable.Reverse(region).Select(p => new XYZ(p.X, p.Y, planes[i].Under.At(p.X, p.Y)))));
            }

            // The upright faces along the outline, broken where the topmost plane changes.
            for (int e = 0; e < outline.Count; e++)
            {
                var (ax, ay) = outline[e];
                var (bx, by) = outline[(e + 1) % outline.Count];
                var steps = new SortedSet<double> { 0, 1 };
                for (int i = 0; i < planes.Count; i++)
                    for (int j = i + 1; j < planes.Count; j++)
                    {
                        double fa = planes[i].Top.At(ax, ay) - planes[j].Top.At(ax, ay), fb = planes[i].Top.At(bx, by) - planes[j].Top.At(bx, by);
                        if (fa * fb < 0)
                            steps.Add(fa / (fa - fb));
                    }
                var along = steps.Select(t => (X: ax + (bx - ax) * t, Y: ay + (by - ay) * t)).ToList();
                var bottom = along.Select(p => new XYZ(p.X, p.Y, planes[Active(p.X, p.Y)].Under.At(p.X, p.Y)));
                var top = Enumerable.Reverse(along).Select(p => new XYZ(p.X, p.Y, planes[Active(p.X, p.Y)].Top.At(p.X, p.Y)));
                faces.Add(Flat(bottom.Concat(top)));
            }
            return new Solid(faces);
        }

        private static Face Flat(IEnumerable<XYZ> loop) => new PlanarFace(Mesh.Fan(loop.ToList(), ElementId.InvalidElementId));

        /// <summary>The part of the polygon where <paramref name="keep"/> is not negative.</summary>
        private static List<(double X, double Y)> Clip(List<(double X, double Y)> polygon, Func<double, double, double> keep)
        {
            var result = new List<(double X, double Y)>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                double fa = keep(a.X, a.Y), fb = keep(b.X, b.Y);
                if (fa >= 0)
                    result.Add(a);
                if (fa * fb < 0)
                {
                    double t = fa / (fa - fb);
                    result.Add((a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                }
            }
            return result;
        }
    }
}
