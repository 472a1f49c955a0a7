// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
// No geometry kernel: builders keep the outlines they are given and triangulate each one as a fan
// from its first point (inner loops are kept out of the triangles); nothing is checked for closure.

namespace Autodesk.Revit.DB
{
    public enum BRepType { OpenShell, Solid, Void }

    public enum BRepBuilderOutcome { Failure, Success }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }

    public enum TessellatedShapeBuilderFallback { Abort, Mesh, Salvage }

    public enum TessellatedShapeBuilderOutcome { Nothing, Mesh, SolidOrShell, Solid }

    public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }

    public class BRepBuilderGeometryId
    {
        internal BRepBuilderGeometryId(int id) { Id = id; }

        internal int Id { get; }
    }

    public class BRepBuilderEdgeGeometry
    {
        private BRepBuilderEdgeGeometry(Curve curve) { Curve = curve; }

        internal Curve Curve { get; }

        public static BRepBuilderEdgeGeometry Create(Curve curve) => new BRepBuilderEdgeGeometry(curve);
    }

    public class BRepBuilderSurfaceGeometry
    {
        private BRepBuilderSurfaceGeometry(Plane plane) { Plane = plane; }

        internal Plane Plane { get; }

        public static BRepBuilderSurfaceGeometry Create(Plane plane, BoundingBoxUV boundingBox) => new BRepBuilderSurfaceGeometry(plane);
    }

    public class BoundingBoxUV { }

    /// <summary>Faces made of loops of edges; the result is a solid of the faces' outer loops.</summary>
    public class BRepBuilder : IDisposable
    {
        private readonly Dictionary<int, Curve> edges = new();
        private readonly Dictionary<int, (List<int> Loops, ElementId Material, bool Finished)> faces = new();
        private readonly Dictionary<int, (int Face, List<Curve> Curves)> loops = new();
        private int nextId;
        private Solid result;

        /// <summary>
        /// The BRepType is ignored here: every result is a Solid made of fan-triangulated planar
        /// faces, whereas Revit builds an open shell, a solid or a void as asked.
        /// </summary>
        public BRepBuilder(BRepType brepType) { }

        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry)
        {
            edges[nextId] = edgeGeometry.Curve;
            return new BRepBuilderGeometryId(nextId++);
        }

        /// <summary>
        /// The surface and orientationReversed are ignored, so every face becomes planar and keeps
        /// the winding of its outer loop; Revit uses both to build the face.
        /// </summary>
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool orientationReversed)
        {
            faces[nextId] = (new List<int>(), ElementId.InvalidElementId, false);
            return new BRepBuilderGeometryId(nextId++);
        }

        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId)
        {
            loops[nextId] = (faceId.Id, new List<Curve>());
            faces[faceId.Id].Loops.Add(nextId);
            return new BRepBuilderGeometryId(nextId++);
        }

        public void AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool reversed)
        {
            Curve curve = edges[edgeId.Id];
            loops[loopId.Id].Curves.Add(reversed ? Line.CreateBound(curve.GetEndPoint(1), curve.GetEndPoint(0)) : curve);
        }

        public void FinishLoop(BRepBuilderGeometryId loopId) { }

        public void FinishFace(BRepBuilderGeometryId faceId) => faces[faceId.Id] = faces[faceId.Id] with { Finished = true };

        public void SetFaceMaterialId(BRepBuilderGeometryId faceId, ElementId materialId) =>
            faces[faceId.Id] = faces[faceId.Id] with { Material = materialId };

        public BRepBuilderOutcome Finish()
        {
            var built = new List<Face>();
            foreach (var (loopIds, material, finished) in faces.Values)
            {
                if (!finished || loopIds.Count == 0)
                    continue;
                List<XYZ> outline = loops[loopIds[0]].Curves.Select(c => c.GetEndPoint(0)).ToList();
                if (outline.Count >= 3)
                    built.Add(new PlanarFace(Mesh.Fan(outline, material), material));
            }
            result = built.Count > 0 ? new Solid(built) : null;
            return result == null ? BRepBuilderOutcome.Failure : BRepBuilderOutcome.Success;
        }

        public bool IsResultAvailable() => result != null;

        public Solid GetResult() => result ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The builder has no result.");

        public void Dispose() { }
    }

    public class TessellatedFace
    {
        public TessellatedFace(IList<IList<XYZ>> loops, ElementId materialId)
        {
            if (loops.Count == 0 || loops[0].Distinct(new XyzComparer()).Count() < 3)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The outer loop has fewer than three distinct vertices.");
            Outline = loops[0].ToList();
            MaterialId = materialId;
        }

        internal List<XYZ> Outline { get; }

        internal ElementId MaterialId { get; }

        private sealed class XyzComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

            public int GetHashCode(XYZ p) => HashCode.Combine(p.X, p.Y, p.Z);
        }
    }

    /// <summary>Builds one mesh per face set from the faces added to it.</summary>
    public class TessellatedShapeBuilder
    {
        private readonly List<GeometryObject> built = new();
        private List<TessellatedFace> open;

        /// <summary>
        /// Target and Fallback are only stored here: the result is always meshes, one per material
        /// in each closed face set, whereas Revit tries for a solid or shell when asked and applies
        /// the fallback when that fails.
        /// </summary>
        public TessellatedShapeBuilderTarget Target { get; set; }

        public TessellatedShapeBuilderFallback Fallback { get; set; }

        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        public void OpenConnectedFaceSet(bool isSolid) => open = new List<TessellatedFace>();

        public void AddFace(TessellatedFace face) => open.Add(face);

        public void CloseConnectedFaceSet()
        {
            foreach (var group in open.GroupBy(f => f.MaterialId.Value))
            {
                var mesh = Mesh.Join(group.Select(f => Mesh.Fan(f.Outline, f.MaterialId)), group.First().MaterialId);
                mesh.GraphicsStyleId = GraphicsStyleId;
                built.Add(mesh);
            }
            open = null;
        }

        /// <summary>
        /// Build does nothing in this stub, because the meshes are already made in
        /// CloseConnectedFaceSet; in Revit, Build is where the geometry is made from the face sets.
        /// </summary>
        public void Build() { }

        public TessellatedShapeBuilderResult GetBuildResult() => new TessellatedShapeBuilderResult(built);
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> objects;

        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { this.objects = objects.ToList(); }

        public bool AreObjectsAvailable => objects.Count > 0;

        /// <summary>
        /// The outcome here is only Mesh or Nothing, never Solid or SolidOrShell as Revit can
        /// report.
        /// </summary>
        public TessellatedShapeBuilderOutcome Outcome => objects.Count > 0 ? TessellatedShapeBuilderOutcome.Mesh : TessellatedShapeBuilderOutcome.Nothing;

        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
        {
            MaterialId = materialId;
            GraphicsStyleId = graphicsStyleId;
        }

        public ElementId MaterialId { get; set; }

        public ElementId GraphicsStyleId { get; set; }
    }

    public class SolidCurveIntersection : IDisposable
    {
        private readonly List<Curve> segments;

        internal SolidCurveIntersection(List<Curve> segments) { this.segments = segments; }

        public int SegmentCount => segments.Count;

        public Curve GetCurveSegment(int index) => segments[index];

        public void Dispose() { }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    /// <summary>
    /// Unlike Revit, the union here does not merge the two solids: it only puts the faces of both
    /// together. Faces inside the other solid are kept, so a union of solids with 6 and 5 faces has
    /// 11 faces.
    /// </summary>
    public static class BooleanOperationsUtils
    {
        /// <summary>Only a union is modelled: the faces of both solids.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
            booleanType == BooleanOperationsType.Union
                ? new Solid(solid0.Faces.Concat(solid1.Faces))
                : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a union is modelled here.");
    }

    public class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionMode ResultType { get; set; }
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)solid.Transformed(transform);
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>The profile moved along the path: a side strip for each profile edge along each path edge.</summary>
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops) =>
            CreateSweptGeometry(sweepPath, pathAttachmentCrvIdx, pathAttachmentParam, profileLoops, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));

        /// <summary>
        /// Unlike Revit, this sweep ignores the attachment curve index and parameter, every profile
        /// loop after the first, and the graphics style. It moves the profile along each path edge
        /// without turning it to follow the path, and it adds no end caps, so the result is an open
        /// tube of side strips and not a closed solid.
        /// </summary>
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops, SolidOptions solidOptions)
        {
            List<XYZ> profile = profileLoops[0].SelectMany(c => c.Tessellate().Skip(1)).ToList();
            XYZ start = sweepPath.First().GetEndPoint(0);
            var faces = new List<Face>();
            foreach (Curve path in sweepPath)
            {
                XYZ from = path.GetEndPoint(0) - start, to = path.GetEndPoint(1) - start;
                for (int i = 0; i < profile.Count; i++)
                {
                    XYZ a = profile[i], b = profile[(i + 1) % profile.Count];
                    faces.Add(new PlanarFace(Mesh.Fan(new List<XYZ> { a + from, b + from, b + to, a + to }, solidOptions.MaterialId)));
                }
            }
            return new Solid(faces);
        }
    }
}
