// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
// No geometry kernel: a face is the triangulation it was made with, a solid is its faces, and every
// query answers from those stored triangles.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length == 0 ? Zero : this / length;
        }

        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;

        public double DistanceTo(XYZ p) => (this - p).GetLength();

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    public class Transform
    {
        public Transform(Transform source)
        {
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
            Origin = source.Origin;
        }

        private Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        /// <summary>This transform applied after <paramref name="right"/>.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        internal static Transform CreateTranslation(XYZ offset) =>
            new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, offset);

        /// <summary>Rotation by <paramref name="angle"/> radians about the axis through <paramref name="point"/>.</summary>
        internal static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform(Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ), XYZ.Zero);
            rotation.Origin = point - rotation.OfVector(point);
            return rotation;
        }
    }

    public abstract class GeometryObject
    {
        /// <summary>Stand-in setup.</summary>
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in setup.</summary>
        public Visibility Visibility { get; set; } = Visibility.Visible;

        /// <summary>A copy moved by <paramref name="transform"/>.</summary>
        internal abstract GeometryObject Transformed(Transform transform);

        internal T CopyStyleTo<T>(T copy) where T : GeometryObject
        {
            copy.GraphicsStyleId = GraphicsStyleId;
            copy.Visibility = Visibility;
            return copy;
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        /// <summary>Stand-in: the host builds these; here a test or creator lists the objects.</summary>
        public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new GeometryElement(objects.Select(o => o.Transformed(transform))));
    }

    /// <summary>A placed symbol: the symbol's geometry in its own coordinates and where it is placed.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;
        private readonly ElementId symbolId;

        /// <summary>Stand-in: the host builds these for family instances.</summary>
        public GeometryInstance(ElementId symbolId, GeometryElement symbolGeometry, Transform transform)
        {
            this.symbolId = symbolId;
            this.symbolGeometry = symbolGeometry;
            Transform = new Transform(transform);
        }

        public Transform Transform { get; }

        public GeometryElement GetSymbolGeometry() => symbolGeometry;

        public ElementId GetSymbolGeometryId() => symbolId;

        public GeometryElement GetInstanceGeometry() => GetInstanceGeometry(Transform.Identity);

        /// <summary>The instance's geometry in model coordinates, then moved by <paramref name="transform"/>.</summary>
        public GeometryElement GetInstanceGeometry(Transform transform) =>
            (GeometryElement)symbolGeometry.Transformed(transform.Multiply(Transform));

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new GeometryInstance(symbolId, symbolGeometry, transform.Multiply(Transform)));
    }

    /// <summary>Triangles over a vertex list; three indices a triangle.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> vertices;
        private readonly int[] triangles;

        /// <summary>Stand-in: the host makes meshes; here a test or creator gives vertices and triangle corners.</summary>
        public Mesh(IList<XYZ> vertices, IList<int> triangleCorners, ElementId materialId = null)
        {
            this.vertices = vertices.ToList();
            triangles = triangleCorners.ToArray();
            MaterialElementId = materialId ?? ElementId.InvalidElementId;
        }

        public IList<XYZ> Vertices => vertices.AsReadOnly();

        public int NumTriangles => triangles.Length / 3;

        public ElementId MaterialElementId { get; }

        public MeshTriangle get_Triangle(int index) =>
            new MeshTriangle(vertices[triangles[3 * index]], vertices[triangles[3 * index + 1]], vertices[triangles[3 * index + 2]]);

        internal IEnumerable<MeshTriangle> Triangles => Enumerable.Range(0, NumTriangles).Select(get_Triangle);

        internal double Area => Triangles.Sum(t => (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).GetLength() / 2);

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new Mesh(vertices.Select(transform.OfPoint).ToList(), triangles, MaterialElementId));
    }

    public class MeshTriangle
    {
        private readonly XYZ[] corners;

        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { corners = new[] { a, b, c }; }

        public XYZ get_Vertex(int index) => corners[index];
    }

    /// <summary>A face is the triangulation it was made with.</summary>
    public class Face : GeometryObject
    {
        private readonly Mesh triangulation;

        /// <summary>Stand-in: the host makes faces; here a test or creator gives their triangles.</summary>
        public Face(Mesh triangulation, ElementId materialId = null)
        {
            this.triangulation = triangulation;
            MaterialElementId = materialId ?? triangulation.MaterialElementId;
        }

        public ElementId MaterialElementId { get; }

        public double Area => triangulation.Area;

        public Mesh Triangulate() => triangulation;

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new Face((Mesh)triangulation.Transformed(transform), MaterialElementId));
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> faces = new();

        public int Size => faces.Count;

        public void Append(Face face) => faces.Add(face);

        public IEnumerator<Face> GetEnumerator() => faces.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A solid is its faces; for a closed shell with outward triangles the volume is positive.</summary>
    public class Solid : GeometryObject
    {
        /// <summary>Stand-in: the host makes solids; here a test or creator gives their faces.</summary>
        public Solid(IEnumerable<Face> faces)
        {
            foreach (Face face in faces)
                Faces.Append(face);
        }

        public FaceArray Faces { get; } = new FaceArray();

        public double SurfaceArea => Faces.Sum(f => f.Area);

        public double Volume => Faces.SelectMany(f => f.Triangulate().Triangles)
            .Sum(t => t.get_Vertex(0).DotProduct(t.get_Vertex(1).CrossProduct(t.get_Vertex(2))) / 6);

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new Solid(Faces.Select(f => (Face)f.Transformed(transform))));
    }

    public abstract class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }

        public abstract XYZ GetEndPoint(int index);

        public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    public class Line : Curve
    {
        private readonly XYZ origin;
        private readonly XYZ end;
        private readonly XYZ direction;

        private Line(XYZ origin, XYZ end, XYZ direction)
        {
            this.origin = origin;
            this.end = end;
            this.direction = direction;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) =>
            new Line(endpoint1, endpoint2, (endpoint2 - endpoint1).Normalize());

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, null, direction.Normalize());

        public override bool IsBound => end != null;

        public XYZ Origin => origin;

        public XYZ Direction => direction;

        public override XYZ GetEndPoint(int index)
        {
            if (!IsBound)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An unbound line has no end points.");
            return index == 0 ? origin : end;
        }

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new Line(transform.OfPoint(origin), end == null ? null : transform.OfPoint(end), transform.OfVector(direction)));
    }

    /// <summary>An edge is the points it was tessellated into.</summary>
    public class Edge : GeometryObject
    {
        private readonly List<XYZ> points;

        /// <summary>Stand-in: the host makes edges; here a test or creator gives their points.</summary>
        public Edge(IList<XYZ> points) { this.points = points.ToList(); }

        public IList<XYZ> Tessellate() => points.ToList();

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new Edge(points.Select(transform.OfPoint).ToList()));
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> coordinates;

        private PolyLine(IEnumerable<XYZ> coordinates) { this.coordinates = coordinates.ToList(); }

        public static PolyLine Create(IList<XYZ> coordinates) => new PolyLine(coordinates);

        public IList<XYZ> GetCoordinates() => coordinates.ToList();

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new PolyLine(coordinates.Select(transform.OfPoint)));
    }

    public class Options
    {
        public View View { get; set; }

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

        public bool IncludeNonVisibleObjects { get; set; }

        public bool ComputeReferences { get; set; }
    }
}
