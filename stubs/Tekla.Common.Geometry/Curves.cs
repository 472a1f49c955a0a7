// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
namespace Tekla.Common.Geometry
{
    /// <summary>A straight segment from <see cref="NegativeEnd"/> to <see cref="PositiveEnd"/>.</summary>
    public readonly struct Segment3 : IEquatable<Segment3>
    {
        public Vector3 NegativeEnd { get; }
        public Vector3 PositiveEnd { get; }
        public Segment3(Vector3 negativeEnd, Vector3 positiveEnd) { NegativeEnd = negativeEnd; PositiveEnd = positiveEnd; }

        /// <summary>The segment's length.</summary>
        public double Extent => NegativeEnd.DistanceTo(PositiveEnd);

        public static bool operator ==(Segment3 a, Segment3 b) => a.Equals(b);
        public static bool operator !=(Segment3 a, Segment3 b) => !a.Equals(b);
        public bool Equals(Segment3 o) => NegativeEnd == o.NegativeEnd && PositiveEnd == o.PositiveEnd;
        public override bool Equals(object obj) => obj is Segment3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(NegativeEnd, PositiveEnd);
    }

    /// <summary>A circle in the plane spanned by <see cref="UnitU"/> and <see cref="UnitV"/> around <see cref="Center"/>.</summary>
    public readonly struct Circle3 : IEquatable<Circle3>
    {
        public Vector3 Center { get; }
        public UnitVector3 Normal { get; }
        public UnitVector3 UnitU { get; }
        public UnitVector3 UnitV { get; }
        public double Radius { get; }

        public Circle3(Vector3 center, UnitVector3 normal, UnitVector3 unitU, UnitVector3 unitV, double radius)
        {
            Center = center; Normal = normal; UnitU = unitU; UnitV = unitV; Radius = radius;
        }

        public static bool operator ==(Circle3 a, Circle3 b) => a.Equals(b);
        public static bool operator !=(Circle3 a, Circle3 b) => !a.Equals(b);
        public bool Equals(Circle3 o) => Center == o.Center && Normal == o.Normal && UnitU == o.UnitU && UnitV == o.UnitV && Radius == o.Radius;
        public override bool Equals(object obj) => obj is Circle3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Center, Normal, UnitU, UnitV, Radius);
    }

    /// <summary>A part of a circle from <see cref="StartAngle"/> over the signed sweep <see cref="DeltaAngle"/>.</summary>
    public readonly struct Arc3 : IEquatable<Arc3>
    {
        public Circle3 Circle { get; }
        public Angle StartAngle { get; }
        public Angle DeltaAngle { get; }
        public Arc3(Circle3 circle, Angle startAngle, Angle deltaAngle) { Circle = circle; StartAngle = startAngle; DeltaAngle = deltaAngle; }

        public static bool operator ==(Arc3 a, Arc3 b) => a.Equals(b);
        public static bool operator !=(Arc3 a, Arc3 b) => !a.Equals(b);
        public bool Equals(Arc3 o) => Circle == o.Circle && StartAngle == o.StartAngle && DeltaAngle == o.DeltaAngle;
        public override bool Equals(object obj) => obj is Arc3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Circle, StartAngle, DeltaAngle);
    }

    /// <summary>A half line from <see cref="Origin"/> along <see cref="Direction"/>.</summary>
    public readonly struct Ray3
    {
        public Vector3 Origin { get; }
        public UnitVector3 Direction { get; }
        public Ray3(Vector3 origin, UnitVector3 direction) { Origin = origin; Direction = direction; }
    }

    /// <summary>A box with faces parallel to the axes.</summary>
    public readonly struct AxisAlignedBox3 : IEquatable<AxisAlignedBox3>
    {
        public Vector3 Min { get; }
        public Vector3 Max { get; }
        public AxisAlignedBox3(Vector3 min, Vector3 max) { Min = min; Max = max; }

        public Vector3 Center => (Min + Max) / 2;

        public static bool operator ==(AxisAlignedBox3 a, AxisAlignedBox3 b) => a.Equals(b);
        public static bool operator !=(AxisAlignedBox3 a, AxisAlignedBox3 b) => !a.Equals(b);
        public bool Equals(AxisAlignedBox3 o) => Min == o.Min && Max == o.Max;
        public override bool Equals(object obj) => obj is AxisAlignedBox3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Min, Max);
    }
}
