// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>A circular arc: centre, radius, the plane's X and Y directions and the angles it runs between.</summary>
    public class Arc : Curve
    {
        private readonly double startAngle;
        private readonly double endAngle;

        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center;
            Radius = radius;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            XDirection = xAxis.Normalize();
            YDirection = yAxis.Normalize();
        }

        public XYZ Center { get; }

        public double Radius { get; }

        public XYZ XDirection { get; }

        public XYZ YDirection { get; }

        public XYZ Normal => XDirection.CrossProduct(YDirection);

        public override bool IsBound => true;

        /// <summary>
        /// The axes are normalized here and nothing else about them is checked, unlike the host,
        /// which rejects an x or y axis that is not of unit length or that is not orthogonal to the
        /// other. For example, an x axis of (2,0,0) is accepted here and gives the same arc as
        /// (1,0,0).
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc from <paramref name="end0"/> to <paramref name="end1"/> through <paramref name="pointOnArc"/>.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - end0, b = end1 - end0;
            XYZ normal = a.CrossProduct(b);
            if (normal.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            XYZ axb = normal;
            XYZ center = end0 + (axb.CrossProduct(a) * b.DotProduct(b) + b.CrossProduct(axb) * a.DotProduct(a)) / (2 * axb.DotProduct(axb));
            XYZ x = (end0 - center).Normalize();
            XYZ y = normal.Normalize().CrossProduct(x);
            double Angle(XYZ p) { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(center, end0.DistanceTo(center), 0, Angle(end1), x, y);
        }

        public override XYZ GetEndPoint(int index) => PointAt(index == 0 ? startAngle : endAngle);

        public override double Length => Radius * Math.Abs(endAngle - startAngle);

        public override double GetEndParameter(int index) => index == 0 ? startAngle : endAngle;

        public override XYZ Evaluate(double parameter, bool normalized) =>
            PointAt(normalized ? startAngle + parameter * (endAngle - startAngle) : parameter);

        public override IList<XYZ> Tessellate()
        {
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(endAngle - startAngle) / (Math.PI / 16)));
            return Enumerable.Range(0, steps + 1).Select(i => PointAt(startAngle + (endAngle - startAngle) * i / steps)).ToList();
        }

        private XYZ PointAt(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));

        internal override GeometryObject Transformed(Transform transform) =>
            CopyStyleTo(new Arc(transform.OfPoint(Center), Radius, startAngle, endAngle, transform.OfVector(XDirection), transform.OfVector(YDirection)));
    }

    public class Plane
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal)
        {
            Origin = origin;
            XVec = xVec;
            YVec = yVec;
            Normal = normal;
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        /// <summary>
        /// Both vectors are normalized and the normal is their cross product, with no check that
        /// they are orthogonal or of unit length. The host requires both of the basis.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(origin, basisX.Normalize(), basisY.Normalize(), basisX.CrossProduct(basisY).Normalize());

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : n.CrossProduct(XYZ.BasisX).CrossProduct(n).Normalize();
            return new Plane(origin, x, n.CrossProduct(x), n);
        }

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            XYZ x = (point2 - point1).Normalize();
            XYZ n = x.CrossProduct(point3 - point1).Normalize();
            if (n.GetLength() == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            return new Plane(point1, x, n.CrossProduct(x), n);
        }

        public static Plane Create(Frame frame) => CreateByOriginAndBasis(frame.Origin, frame.BasisX, frame.BasisY);
    }

    public class Frame
    {
        public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin;
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
        }

        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }

        /// <summary>Geometry can be built on a right-handed frame of unit, orthogonal axes.</summary>
        public static bool CanDefineRevitGeometry(Frame frame)
        {
            bool Unit(XYZ v) => Math.Abs(v.GetLength() - 1) < 1e-9;
            return Unit(frame.BasisX) && Unit(frame.BasisY) && Unit(frame.BasisZ)
                && Math.Abs(frame.BasisX.DotProduct(frame.BasisY)) < 1e-9
                && frame.BasisX.CrossProduct(frame.BasisY).DistanceTo(frame.BasisZ) < 1e-9;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve curve in curves)
                loop.Append(curve);
            return loop;
        }

        /// <summary>
        /// Any curve is appended, whereas the host throws when a curve does not start where the
        /// loop's last curve ends. So Create here also builds loops the host would refuse.
        /// </summary>
        public void Append(Curve curve) => curves.Add(curve);

        public int Count() => curves.Count;

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();

        public int Size => curves.Count;

        public void Append(Curve curve) => curves.Add(curve);

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Location
    {
        internal Element Owner { get; set; }

        public abstract bool Move(XYZ translation);

        public abstract bool Rotate(Line axis, double angle);
    }

    public class LocationCurve : Location
    {
        private Curve curve;

        internal LocationCurve(Curve curve) { this.curve = curve; }

        public Curve Curve
        {
            get => curve;
            set { Curve old = curve; Owner?.Document?.Changed(() => curve = old); curve = value; }
        }

        public override bool Move(XYZ translation)
        {
            Curve = (Curve)curve.Transformed(Transform.CreateTranslation(translation));
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            Curve = (Curve)curve.Transformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public class LocationPoint : Location
    {
        private XYZ point;
        private double rotation;

        internal LocationPoint(XYZ point, double rotation)
        {
            this.point = point;
            this.rotation = rotation;
        }

        public XYZ Point => point;

        /// <summary>The angle about Z, in radians.</summary>
        public double Rotation => rotation;

        public override bool Move(XYZ translation)
        {
            XYZ old = point;
            Owner?.Document?.Changed(() => point = old);
            point += translation;
            return true;
        }

        public override bool Rotate(Line axis, double angle)
        {
            (XYZ oldPoint, double oldRotation) = (point, rotation);
            Owner?.Document?.Changed(() => (point, rotation) = (oldPoint, oldRotation));
            point = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).OfPoint(point);
            rotation += angle;
            return true;
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
