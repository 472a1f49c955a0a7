// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
using System.Globalization;

namespace Tekla.Common.Geometry
{
    /// <summary>A mutable 2D vector or point.</summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Vector2(double x, double y) { X = x; Y = y; }

        public static Vector2 Zero => default;
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Dot(Vector2 v) => X * v.X + Y * v.Y;
        /// <summary>The perpendicular dot product (the z of the 3D cross product).</summary>
        public double DotPerpendicular(Vector2 v) => X * v.Y - Y * v.X;
        public double DistanceTo(Vector2 v) => (this - v).Length;
        public Vector2 GetNormalized() { var l = Length; return l > 0 ? this / l : this; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, double s) => new(a.X * s, a.Y * s);
        public static Vector2 operator *(double s, Vector2 a) => a * s;
        public static Vector2 operator /(Vector2 a, double s) => new(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Vector2 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
    }

    /// <summary>A mutable 3D vector or point.</summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => default;
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public double this[int i]
        {
            get => i switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException() };
            set { switch (i) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        public double Dot(Vector3 v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3 Cross(Vector3 v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DistanceTo(Vector3 v) => (this - v).Length;
        public UnitVector3 GetNormalized() => new(X, Y, Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(double s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vector3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    /// <summary>A direction of length one; the constructor normalizes its input.</summary>
    public readonly struct UnitVector3 : IEquatable<UnitVector3>
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public UnitVector3(double x, double y, double z)
        {
            var l = Math.Sqrt(x * x + y * y + z * z);
            if (l > 0) { x /= l; y /= l; z /= l; }
            X = x; Y = y; Z = z;
        }

        public static UnitVector3 UnitX => new(1, 0, 0);
        public static UnitVector3 UnitY => new(0, 1, 0);
        public static UnitVector3 UnitZ => new(0, 0, 1);

        public UnitVector3 UnitCross(UnitVector3 u) => ((Vector3)this).Cross(u).GetNormalized();

        public static implicit operator Vector3(UnitVector3 u) => new(u.X, u.Y, u.Z);
        public static Vector3 operator *(UnitVector3 u, double s) => new(u.X * s, u.Y * s, u.Z * s);
        public static Vector3 operator *(double s, UnitVector3 u) => u * s;
        public static UnitVector3 operator -(UnitVector3 u) => new(-u.X, -u.Y, -u.Z);
        public static bool operator ==(UnitVector3 a, UnitVector3 b) => a.Equals(b);
        public static bool operator !=(UnitVector3 a, UnitVector3 b) => !a.Equals(b);

        public bool Equals(UnitVector3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is UnitVector3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => ((Vector3)this).ToString();
    }

    /// <summary>Point-to-point distances in the plane.</summary>
    public struct DistanceVector2
    {
        public static double DistanceTo(Vector2 a, Vector2 b) => a.DistanceTo(b);
    }

    /// <summary>Point-to-point distances in space.</summary>
    public struct DistanceVector3
    {
        public static double DistanceTo(Vector3 a, Vector3 b) => a.DistanceTo(b);
    }

    /// <summary>A plane angle, stored in radians.</summary>
    public readonly struct Angle : IEquatable<Angle>
    {
        public double Radians { get; }
        private Angle(double radians) { Radians = radians; }

        public double Degrees => Radians * 180.0 / Math.PI;
        public static Angle FromRadians(double radians) => new(radians);
        public static Angle FromDegrees(double degrees) => new(degrees * Math.PI / 180.0);

        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle o) => Radians == o.Radians;
        public override bool Equals(object obj) => obj is Angle o && Equals(o);
        public override int GetHashCode() => Radians.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}°", Degrees);
    }
}
