// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
namespace Tekla.Common.Geometry
{
    /// <summary>
    /// A placement: the columns <see cref="AxisX"/>, <see cref="AxisY"/>, <see cref="AxisZ"/> of the linear part, a
    /// uniform <see cref="Scale"/> on that part and a translation <see cref="Origin"/>:
    /// p' = Origin + Scale * (x * AxisX + y * AxisY + z * AxisZ).
    /// </summary>
    public readonly struct AffineTransform3 : IEquatable<AffineTransform3>
    {
        public UnitVector3 AxisX { get; }
        public UnitVector3 AxisY { get; }
        public UnitVector3 AxisZ { get; }
        public Vector3 Origin { get; }
        public double Scale { get; }

        public AffineTransform3(UnitVector3 axisX, UnitVector3 axisY, UnitVector3 axisZ, Vector3 origin, double scale = 1.0)
        {
            AxisX = axisX; AxisY = axisY; AxisZ = axisZ; Origin = origin; Scale = scale;
        }

        public static AffineTransform3 Identity => new(UnitVector3.UnitX, UnitVector3.UnitY, UnitVector3.UnitZ, Vector3.Zero);

        /// <summary>Maps a point of the local frame into the parent frame.</summary>
        public Vector3 Transform(Vector3 p) => Origin + Rotate(p) * Scale;

        internal Vector3 Rotate(Vector3 p) => AxisX * p.X + AxisY * p.Y + AxisZ * p.Z;

        /// <summary>The transform that maps parent-frame points back into this frame (the axes are taken as orthonormal).</summary>
        public AffineTransform3 GetInversed()
        {
            // The inverse rotation is the transpose: its columns are the rows of [AxisX AxisY AxisZ].
            var ix = new UnitVector3(AxisX.X, AxisY.X, AxisZ.X);
            var iy = new UnitVector3(AxisX.Y, AxisY.Y, AxisZ.Y);
            var iz = new UnitVector3(AxisX.Z, AxisY.Z, AxisZ.Z);
            var inverse = new AffineTransform3(ix, iy, iz, Vector3.Zero, 1.0 / Scale);
            return new AffineTransform3(ix, iy, iz, -inverse.Transform(Origin), inverse.Scale);
        }

        public static bool operator ==(AffineTransform3 a, AffineTransform3 b) => a.Equals(b);
        public static bool operator !=(AffineTransform3 a, AffineTransform3 b) => !a.Equals(b);
        public bool Equals(AffineTransform3 o) => AxisX == o.AxisX && AxisY == o.AxisY && AxisZ == o.AxisZ && Origin == o.Origin && Scale == o.Scale;
        public override bool Equals(object obj) => obj is AffineTransform3 o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(AxisX, AxisY, AxisZ, Origin, Scale);
        public override string ToString() => $"[X={AxisX}, Y={AxisY}, Z={AxisZ}, O={Origin}, S={Scale}]";
    }

    /// <summary>Composition of placements.</summary>
    public static class Transform3Factory
    {
        /// <summary>The transform that applies <paramref name="first"/> and then <paramref name="second"/>.</summary>
        public static AffineTransform3 Combine(AffineTransform3 first, AffineTransform3 second)
        {
            // p'' = O2 + s2 R2 (O1 + s1 R1 p): the axes are R2 R1, the scales multiply.
            return new AffineTransform3(second.Rotate(first.AxisX).GetNormalized(), second.Rotate(first.AxisY).GetNormalized(), second.Rotate(first.AxisZ).GetNormalized(),
                second.Transform(first.Origin), first.Scale * second.Scale);
        }
    }
}
