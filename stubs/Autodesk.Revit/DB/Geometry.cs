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

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        /// <summary>This transform applied after <paramref name="right"/>.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        public static Transform CreateTranslation(XYZ offset) =>
            new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, offset);

        /// <summary>Rotation by <paramref name="angle"/> radians about the axis through <paramref name="point"/>.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform(Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ), XYZ.Zero);
            rotation.Origin = point - rotation.OfVector(point);
            return rotation;
        }
    }

    public abstract class GeometryObject : IDisposable
    {
        /// <summary>
        /// Dispose does nothing in this stub, while in Revit it releases the native object behind
        /// the wrapper, so any geometry object here stays usable after it has been disposed.
        /// </summary>
        public void Dispose() { }

        /// <summary>The points a geometry object is made of, in model coordinates.</summary>
        internal static IEnumerable<XYZ> PointsOf(GeometryObject geometry) => geometry switch
        {
            GeometryElement element => element.SelectMany(PointsOf),
            GeometryInstance instance => instance.GetInstanceGeometry().SelectMany(PointsOf),
            Solid solid => solid.Faces.SelectMany(f => f.Triangulate().Vertices),
            Face face => face.Triangulate().Vertices,
            Mesh mesh => mesh.Vertices,
            Curve curve => curve.Tessellate(),
            Edge edge => edge.Tessellate(),
            PolyLine line => line.GetCoordinates(),
            _ => Enumerable.Empty<XYZ>(),
        };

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
        /// <summary>The outline triangulated as a fan from its first point.</summary>
        internal static Mesh Fan(IList<XYZ> outline, ElementId materialId) =>
            new Mesh(outline, Enumerable.Range(1, Math.Max(0, outline.Count - 2)).SelectMany(i => new[] { 0, i, i + 1 }).ToList(), materialId);

        /// <summary>
        /// A flat outline with holes, triangulated by clipping ears after each hole is joined to the
        /// outline by a bridge; the triangles turn as the outline does.
        /// </summary>
        internal static Mesh Polygon(IList<XYZ> outline, IEnumerable<IList<XYZ>> holes, ElementId materialId)
        {
            XYZ normal = XYZ.Zero;
            for (int i = 0; i < outline.Count; i++)
                normal += outline[i].CrossProduct(outline[(i + 1) % outline.Count]);
            // Work in the coordinate plane the outline shows largest in, turning counterclockwise.
            int drop = Math.Abs(normal.Z) >= Math.Max(Math.Abs(normal.X), Math.Abs(normal.Y)) ? 2 : Math.Abs(normal.Y) >= Math.Abs(normal.X) ? 1 : 0;
            double sign = (drop == 2 ? normal.Z : drop == 1 ? -normal.Y : normal.X) >= 0 ? 1 : -1;
            (double U, double V) Flat(XYZ p) => drop == 2 ? (p.X, p.Y * sign) : drop == 1 ? (p.X, p.Z * sign) : (p.Y, p.Z * sign);
            double Area(IList<XYZ> loop)
            {
                double a = 0;
                for (int i = 0; i < loop.Count; i++)
                {
                    var (u0, v0) = Flat(loop[i]);
                    var (u1, v1) = Flat(loop[(i + 1) % loop.Count]);
                    a += u0 * v1 - u1 * v0;
                }
                return a;
            }

            var ring = outline.ToList();
            foreach (IList<XYZ> hole in holes.Select(h => Area(h) > 0 ? h.Reverse().ToList() : h.ToList()).OrderByDescending(h => h.Max(p => Flat(p).U)))
            {
                int m = Enumerable.Range(0, hole.Count).MaxBy(i => Flat(hole[i]).U);
                var (mu, mv) = Flat(hole[m]);
                // The outline vertex the hole's rightmost point sees along +U: the far end of the nearest edge it crosses.
                int bridge = -1;
                double nearest = double.MaxValue;
                for (int i = 0; i < ring.Count; i++)
                {
                    var (au, av) = Flat(ring[i]);
                    var (bu, bv) = Flat(ring[(i + 1) % ring.Count]);
                    if ((av - mv) * (bv - mv) > 0 || av == bv)
                        continue;
                    double u = au + (mv - av) / (bv - av) * (bu - au);
                    if (u >= mu && u - mu < nearest)
                    {
                        nearest = u - mu;
                        bridge = bu > au ? (i + 1) % ring.Count : i;
                    }
                }
                if (bridge < 0)
                    continue;
                var joined = Enumerable.Range(0, hole.Count + 1).Select(k => hole[(m + k) % hole.Count]).ToList();
                joined.Add(ring[bridge]);
                ring.InsertRange(bridge + 1, joined);
            }

            var corners = new List<int>();
            var left = Enumerable.Range(0, ring.Count).ToList();
            bool Inside((double U, double V) p, (double U, double V) a, (double U, double V) b, (double U, double V) c) =>
                Cross(a, b, p) > 0 && Cross(b, c, p) > 0 && Cross(c, a, p) > 0;
            static double Cross((double U, double V) a, (double U, double V) b, (double U, double V) c) =>
                (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
            while (left.Count > 3)
            {
                int ear = -1;
                for (int i = 0; i < left.Count && ear < 0; i++)
                {
                    var (a, b, c) = (Flat(ring[left[(i + left.Count - 1) % left.Count]]), Flat(ring[left[i]]), Flat(ring[left[(i + 1) % left.Count]]));
                    if (Cross(a, b, c) > 1e-12 && !left.Any(k => Inside(Flat(ring[k]), a, b, c)))
                        ear = i;
                }
                if (ear < 0)
                    break;
                corners.AddRange(new[] { left[(ear + left.Count - 1) % left.Count], left[ear], left[(ear + 1) % left.Count] });
                left.RemoveAt(ear);
            }
            if (left.Count == 3)
                corners.AddRange(left);
            return new Mesh(ring, corners, materialId);
        }

        internal static Mesh Join(IEnumerable<Mesh> meshes, ElementId materialId)
        {
            var vertices = new List<XYZ>();
            var corners = new List<int>();
            foreach (Mesh mesh in meshes)
            {
                corners.AddRange(mesh.triangles.Select(c => c + vertices.Count));
                vertices.AddRange(mesh.vertices);
            }
            return new Mesh(vertices, corners, materialId);
        }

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

    /// <summary>A flat face: its normal and a point of it come from its triangles.</summary>
    public class PlanarFace : Face
    {
        /// <summary>Stand-in: a creator's flat face.</summary>
        public PlanarFace(Mesh triangulation, ElementId materialId = null) : base(triangulation, materialId) { }

        public XYZ Origin => Triangulate().Vertices[0];

        public XYZ FaceNormal
        {
            get
            {
                XYZ sum = XYZ.Zero;
                foreach (MeshTriangle t in Triangulate().Triangles)
                    sum += (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0));
                return sum.Normalize();
            }
        }

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new PlanarFace((Mesh)Triangulate().Transformed(transform), MaterialElementId));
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

        /// <summary>The sides of the faces' triangles.</summary>
        public IEnumerable<Edge> Edges => Faces.SelectMany(f => f.Triangulate().Triangles)
            .SelectMany(t => new[] { (0, 1), (1, 2), (2, 0) }.Select(e => new Edge(new List<XYZ> { t.get_Vertex(e.Item1), t.get_Vertex(e.Item2) })));

        /// <summary>The parts of a line inside the solid: between the first and the last crossing of its triangles.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            // The options argument is never read, so the result always holds the parts inside the
            // solid; in Revit the options' result type can ask for the parts outside instead.
            XYZ a = curve.GetEndPoint(0), d = curve.GetEndPoint(1) - a;
            var hits = new List<double>();
            foreach (MeshTriangle t in Faces.SelectMany(f => f.Triangulate().Triangles))
            {
                XYZ p0 = t.get_Vertex(0), e1 = t.get_Vertex(1) - p0, e2 = t.get_Vertex(2) - p0;
                XYZ h = d.CrossProduct(e2);
                double det = e1.DotProduct(h);
                if (Math.Abs(det) < 1e-12)
                    continue;
                XYZ s = a - p0;
                double u = s.DotProduct(h) / det;
                XYZ q = s.CrossProduct(e1);
                double v = d.DotProduct(q) / det, at = e2.DotProduct(q) / det;
                if (u >= 0 && v >= 0 && u + v <= 1 && at >= 0 && at <= 1)
                    hits.Add(at);
            }
            var segments = new List<Curve>();
            if (hits.Count >= 2 && hits.Max() - hits.Min() > 1e-9)
                segments.Add(Line.CreateBound(a + d * hits.Min(), a + d * hits.Max()));
            return new SolidCurveIntersection(segments);
        }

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

        public virtual double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));

        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        /// <summary>A line's parameters run over its length; an arc's are angles.</summary>
        public virtual double GetEndParameter(int index) => index == 0 ? 0 : Length;

        public virtual XYZ Evaluate(double parameter, bool normalized) =>
            GetEndPoint(0) + (GetEndPoint(1) - GetEndPoint(0)) * (normalized ? parameter : parameter / Length);

        public void SetGraphicsStyleId(ElementId id) => GraphicsStyleId = id;

        /// <summary>The point at the parameter (origin) and the unit tangent there (BasisX).</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double step = normalized ? 1e-6 : 1e-6 * Length;
            XYZ at = Evaluate(parameter, normalized);
            // Only Origin and BasisX are filled in; BasisY and BasisZ keep the identity's axes. In
            // Revit, BasisY carries the second derivative and BasisZ the normalized tangent, and
            // BasisX is the first derivative rather than a unit vector.
            var derivatives = Transform.Identity;
            derivatives.Origin = at;
            derivatives.BasisX = (Evaluate(parameter + step, normalized) - at).Normalize();
            return derivatives;
        }

        /// <summary>The nearest point of the tessellated curve.</summary>
        public IntersectionResult Project(XYZ point)
        {
            IList<XYZ> points = Tessellate();
            XYZ best = null;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                XYZ a = points[i], d = points[i + 1] - a;
                double t = Math.Clamp((point - a).DotProduct(d) / Math.Max(d.DotProduct(d), 1e-18), 0, 1);
                XYZ candidate = a + d * t;
                if (best == null || candidate.DistanceTo(point) < best.DistanceTo(point))
                    best = candidate;
            }
            return best == null ? null : new IntersectionResult(best, best.DistanceTo(point));
        }
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double distance)
        {
            XYZPoint = point;
            Distance = distance;
        }

        public XYZ XYZPoint { get; }

        public double Distance { get; }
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

        /// <summary>
        /// No length check is made here: two equal points give a line with a zero direction.
        /// Revit's CreateBound throws when the points are closer than the short curve tolerance.
        /// </summary>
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
            // Any index other than 0 returns the end point here, while Revit throws an
            // ArgumentOutOfRangeException for an index that is not 0 or 1.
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

    public partial class Options
    {
        public View View { get; set; }

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

        public bool IncludeNonVisibleObjects { get; set; }

        public bool ComputeReferences { get; set; }
    }
}
