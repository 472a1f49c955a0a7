using System;
using System.Collections.Generic;
using System.Linq;

using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// One surface of a body, grouped from its faces: coplanar faces with one normal.
///
/// **Faces** are the indices of the grouped faces in the list that was grouped.
///
/// **Normal** is the area-weighted sum of the grouped faces' normals, scaled to unit length.
/// **Point** is the first corner of the first face of the group: a face is tested against the
/// plane by its distance to this point along the first face's normal.
///
/// **Class** is decided by the normal's height part: Top when `nz ≥ cos(topMaxDegrees)`,
/// otherwise Vertical when `|nz| ≤ sin(2°)`, otherwise Underside when `nz ≤ -cos(topMaxDegrees)`,
/// else Other.
///
/// **SlopeDegrees** is `acos(|nz|)`. **AzimuthDegrees** is the heading of the horizontal part
/// of the normal, in degrees from the X axis counter-clockwise, [0, 360), and it is absent when
/// the horizontal part is negligible.
///
/// **ZMin/ZMax** are the height extent of the grouped faces' corners. **FaceCount** is how many
/// faces were grouped.
/// </summary>
internal sealed record RoofPlane(
    Vector3 Normal,
    Vector3 Point,
    double Area,
    double ZMin,
    double ZMax,
    int FaceCount,
    double SlopeDegrees,
    double? AzimuthDegrees,
    RoofPlaneClass Class,
    IReadOnlyList<int> Faces);

/// <summary>Which surface of a roof a <see cref="RoofPlane"/> is.</summary>
internal enum RoofPlaneClass
{
    /// <summary>Points up within the maximum slope: the roof's upper surface.</summary>
    Top,

    /// <summary>Points down within the maximum slope: the roof's lower surface.</summary>
    Underside,

    /// <summary>Neither surface nor a side.</summary>
    Other,

    /// <summary>A side: within two degrees of vertical.</summary>
    Vertical
}

/// <summary>
/// Groups a body's faces into the roof's surfaces, and classifies each surface by its normal.
/// </summary>
/// <remarks>
/// A face joins a plane when its normal agrees with the plane's first normal and its corners lie
/// on that plane. The normal alone is not the surface: two parallel surfaces a roof apart carry
/// the same normal, so a face of the same normal that stands off the plane opens another one.
/// </remarks>
internal static class RoofPlanes
{
    /// <summary>How far a face's normal may tilt from its plane's first normal while sharing it, in degrees.</summary>
    public const double AngleToleranceDegrees = 0.3;

    /// <summary>How far a face's corners may lie from the plane.</summary>
    public const double DistanceTolerance = 0.01;

    /// <summary>The default maximum slope, in degrees, used by the classification.</summary>
    public const double DefaultTopMaxDegrees = 70.0;

    /// <summary>
    /// A normal within two degrees of horizontal has |nz| at most sin 2°, about 0.035, and counts
    /// as a side.
    /// </summary>
    private static readonly double VerticalMaximumNz = Math.Sin(2.0 * Math.PI / 180.0);
    private static readonly double SameNormalDot = Math.Cos(AngleToleranceDegrees * Math.PI / 180.0);

    /// <summary>
    /// Groups <paramref name="worldFaces"/> into planes, in order of first face.
    /// </summary>
    /// <param name="worldFaces">
    /// The body's faces. Faces with fewer than three corners or a negligible area are skipped.
    /// </param>
    /// <param name="outward">The length each face's normal is scaled to; a negative value reverses the normals.</param>
    /// <param name="topMaxDegrees">The maximum slope, in degrees, used by the classification.</param>
    public static IReadOnlyList<RoofPlane> Group(IReadOnlyList<Face> worldFaces, double outward, double topMaxDegrees = DefaultTopMaxDegrees)
    {
        var accumulators = new List<Accumulator>();
        for (int i = 0; i < worldFaces.Count; i++)
        {
            var face = worldFaces[i];
            var rawArea = RoofFaceMath.VectorArea(face);
            var areaLength = RoofFaceMath.Length(rawArea);
            if (face.Vertices.Count < 3 || areaLength < 1e-6)
            {
                continue;
            }

            // Dividing by the area vector's length makes the normal unit length before outward
            // scales it. With outward = -1 every normal is reversed, so a body wound the other way
            // still has its upper surfaces facing up.
            var scale = outward / areaLength;
            var area = new Vector3(rawArea.X * scale, rawArea.Y * scale, rawArea.Z * scale);
            // The first plane that accepts the face takes it, so grouping depends on face order. A
            // later face that would suit an earlier plane better still joins whichever plane
            // accepted it first.
            var accumulator = accumulators.FirstOrDefault(g => g.Accepts(area, face.Vertices));
            if (accumulator is null)
            {
                // The new plane keeps this face's scaled normal and first corner as its reference.
                // Every later face is tested against them, never against the running average.
                accumulators.Add(accumulator = new Accumulator(area, face.Vertices[0]));
            }

            // The face's true area is passed as the weight, not the outward-scaled length. Faces
            // therefore weigh by size whatever outward is.
            accumulator.Add(area, areaLength, face.Vertices, i);
        }

        // Planes come out in the order their first face appeared, and each is classified with the
        // same maximum slope.
        return accumulators.Select(g => g.ToPlane(topMaxDegrees)).ToList();
    }

    /// <summary>
    /// What a normal's height part makes of a surface: Top, Vertical (a side), Underside, or
    /// Other.
    /// </summary>
    internal static RoofPlaneClass Classify(double nz, double topMaxDegrees = DefaultTopMaxDegrees)
    {
        var cosMax = Math.Cos(topMaxDegrees * Math.PI / 180.0);
        // Top is tested before Vertical. A topMaxDegrees of 88 or more would let near-vertical
        // upward faces count as Top: cos 88° is about 0.035, which equals sin 2°.
        if (nz >= cosMax)
        {
            return RoofPlaneClass.Top;
        }

        if (Math.Abs(nz) <= VerticalMaximumNz)
        {
            return RoofPlaneClass.Vertical;
        }

        // At 70°, cosMax is about 0.342, so nz = -0.5 gives Underside and nz = -0.2 gives Other.
        return nz <= -cosMax ? RoofPlaneClass.Underside : RoofPlaneClass.Other;
    }

    /// <summary>A plane under construction: its summed normal, and the corners seen so far.</summary>
    private sealed class Accumulator
    {
        private readonly Vector3 referenceNormal;
        private readonly Vector3 referencePoint;
        private readonly List<int> _faceIndices = new();
        private double _area;
        private double _nx;
        private double _ny;
        private double _nz;
        private double _zMin = double.PositiveInfinity;
        private double _zMax = double.NegativeInfinity;
        private int _faces;

        public Accumulator(Vector3 referenceNormal, Vector3 referencePoint)
        {
            this.referenceNormal = referenceNormal;
            this.referencePoint = referencePoint;
        }

        /// <summary>
        /// The angle test compares the face's normal with the reference normal, which is scaled by
        /// outward. The dot product therefore reaches SameNormalDot only when outward is near unit
        /// length.
        /// </summary>
        public bool Accepts(Vector3 normal, IReadOnlyList<Vector3> vertices) =>
            RoofFaceMath.Dot(normal, referenceNormal) >= SameNormalDot &&
            vertices.All(v => Math.Abs(RoofFaceMath.Dot(referenceNormal, v - referencePoint)) <= DistanceTolerance);

        public void Add(Vector3 normal, double area, IReadOnlyList<Vector3> vertices, int faceIndex)
        {
            _faceIndices.Add(faceIndex);
            // Weighted by area, not a mean of unit normals: a large face counts for more.
            _area += area;
            _nx += normal.X * area;
            _ny += normal.Y * area;
            _nz += normal.Z * area;
            _faces++;
            foreach (var vertex in vertices)
            {
                _zMin = Math.Min(_zMin, vertex.Z);
                _zMax = Math.Max(_zMax, vertex.Z);
            }
        }

        public RoofPlane ToPlane(double topMaxDegrees)
        {
            // Faces with opposite normals are never grouped together, so this sum is not expected
            // to cancel to zero.
            var length = Math.Sqrt(_nx * _nx + _ny * _ny + _nz * _nz);
            var normal = new Vector3(_nx / length, _ny / length, _nz / length);
            var horizontal = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
            double? azimuth = null;
            // A flat surface has no meaningful heading, so its azimuth stays null.
            if (horizontal > 1e-6)
            {
                var degrees = Math.Atan2(normal.Y, normal.X) * 180.0 / Math.PI;
                // Atan2 gives (-180, 180]; adding 360 to negatives maps it into [0, 360).
                azimuth = degrees < 0.0 ? degrees + 360.0 : degrees;
            }

            return new RoofPlane(
                normal,
                referencePoint,
                _area,
                _zMin,
                _zMax,
                _faces,
                Math.Acos(Math.Min(1.0, Math.Abs(normal.Z))) * 180.0 / Math.PI,
                azimuth,
                Classify(normal.Z, topMaxDegrees),
                _faceIndices.ToList());
        }
    }
}
