using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Turns a bulging curve segment's three stored vertices into the chords that stand in
/// for it where an arc cannot stand in.
/// </summary>
/// <remarks>
/// GENERIC. <see cref="ArcMath.TryGetArc"/> recovers the circle through the three points,
/// its radius and the angle it sweeps; the chords are placed so that the arc they describe
/// is never off the true one by more than a caller-chosen <c>maxSagitta</c>. Intermediate
/// points lie exactly on that circle, their height linear between the two ends.
/// </remarks>
public static class ArcTessellation
{
	/// <summary>
	/// A radius at or beyond which the segment is treated as a straight run between its
	/// two vertices.
	/// </summary>
	public const double HugeRadiusFt = 1e6;

	/// <summary>
	/// The fewest chords a tessellated arc is split into.
	/// </summary>
	public const int MinChords = 2;

	/// <summary>
	/// Most chords a single arc may shed.
	/// </summary>
	public const int MaxChords = 10000;

	/// <summary>
	/// Tessellate one bulging segment, both ends included, at most
	/// <paramref name="maxSagitta"/> feet from the true arc.
	/// </summary>
	/// <remarks>
	/// A segment that does not really bulge collapses to its two vertices.
	/// </remarks>
	public static List<Vector3> ToPolyline(
		Vector3 start,
		Vector3 mid,
		Vector3 end,
		double maxSagitta)
	{
		// The negated test also rejects NaN, which would otherwise make the step NaN.
		if (!(maxSagitta > 0))
		{
			throw new System.ArgumentOutOfRangeException(nameof(maxSagitta), maxSagitta, "The maximum sagitta must be positive.");
		}

		// Tessellation works in plan; heights are added back afterwards from the two ends.
		if (!ArcMath.TryGetArc(start.As2D(), mid.As2D(), end.As2D(), out Vector2 center, out double radius, out double startAngle, out double sweep)
			|| radius >= HugeRadiusFt)
		{
			return [start, end];
		}

		// The chord of step Δ bellies sagitta = r·(1 − cos(Δ/2)) off the arc it joins.
		double step = System.Math.Acos(1 - System.Math.Min(maxSagitta / radius, 2));
		if (!(step > 0))
		{
			return [start, end];
		}

		// Dividing by 2·step counts chords of angle 2·step: r = 10, sagitta 0.01 gives step ≈
		// 0.0447, and a π/2 sweep needs ceil(17.56) = 18 chords.
		double ceilingCount = System.Math.Ceiling(System.Math.Abs(sweep) / (2 * step));
		// The comparison is made on the double before the cast, so a huge ratio never overflows
		// int; at least two chords are always used.
		int count = ceilingCount >= MaxChords ? MaxChords : System.Math.Max(2, (int)ceilingCount);

		// Every point is exact: it lies on the circle the three vertices were read off, and
		// its height is linear between the two ends. The two ends themselves stay the
		// vertices' own, so where the arc meets a plain wall at either end the polyline
		// reads the same on both sides.
		var points = new List<Vector3>(count + 1) { start };
		// The loop covers only interior points, so the two ends are the caller's own vertices,
		// exactly.
		for (int i = 1; i < count; i++)
		{
			double fraction = (double)i / count;
			points.Add(ArcMath.PointOnCircle(center, radius, startAngle + (sweep * fraction))
				.As3D(start.Z + ((end.Z - start.Z) * fraction)));
		}

		points.Add(end);
		return points;
	}
}
