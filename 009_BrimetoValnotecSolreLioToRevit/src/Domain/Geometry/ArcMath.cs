using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Vertex arithmetic for one curve segment bulging between two vertices: circles through three
/// points, points on a circle, and angles measured relative to a centre.
/// </summary>
/// <remarks>
/// GENERIC. Angles are radians, and a signed sweep is positive counter-clockwise.
/// </remarks>
public static class ArcMath
{
	/// <summary>Below this signed area the three points are treated as collinear (keeps a straight wall straight).</summary>
	private const double AreaEpsilon = 1e-9;

	/// <summary>
	/// Wrap an angle into [-π, π].
	/// </summary>
	public static double NormalizeAngle(double delta)
	{
		// Each loop moves the angle by one full turn, so an input of 3π leaves as π and -3π as -π;
		// the result stays a signed difference, never pushed into [0, 2π).
		while (delta > System.Math.PI)
		{
			delta -= 2 * System.Math.PI;
		}

		while (delta < -System.Math.PI)
		{
			delta += 2 * System.Math.PI;
		}

		return delta;
	}

	/// <summary>
	/// The point at <paramref name="angleRadians"/> on a circle.
	/// </summary>
	public static Vector2 PointOnCircle(
		Vector2 center,
		double radius,
		double angleRadians)
		=> new(
			center.X + (radius * System.Math.Cos(angleRadians)),
			center.Y + (radius * System.Math.Sin(angleRadians)));

	/// <summary>
	/// The angle of <paramref name="point"/> as seen from <paramref name="center"/>.
	/// </summary>
	public static double AngleOf(
		Vector2 center,
		Vector2 point)
		=> System.Math.Atan2(point.Y - center.Y, point.X - center.X);

	/// <summary>
	/// The circle through three points, or <see langword="false"/> when they are
	/// collinear.
	/// </summary>
	public static bool TryCircleThrough(
		Vector2 a,
		Vector2 b,
		Vector2 c,
		out Vector2 center,
		out double radius)
	{
		center = new Vector2(0, 0);
		radius = 0;

		// Twice the signed area of the triangle a, b, c; near zero the perpendicular bisectors
		// barely meet and the centre would run off to a huge, unstable distance.
		double denominator = ((b.X - a.X) * (c.Y - a.Y)) - ((b.Y - a.Y) * (c.X - a.X));
		if (System.Math.Abs(denominator) < AreaEpsilon)
		{
			return false;
		}

		double aSquared = (a.X * a.X) + (a.Y * a.Y);
		double bSquared = (b.X * b.X) + (b.Y * b.Y);
		double cSquared = (c.X * c.X) + (c.Y * c.Y);

		double twiceDenominator = 2 * denominator;
		// Closed-form circumcentre: for (0,0), (2,0), (0,2) the denominator is 4 and the centre
		// comes out at (1,1) with radius √2.
		double centreX = (
			(aSquared * (b.Y - c.Y)) +
			(bSquared * (c.Y - a.Y)) +
			(cSquared * (a.Y - b.Y))) / twiceDenominator;
		double centreY = (
			(aSquared * (c.X - b.X)) +
			(bSquared * (a.X - c.X)) +
			(cSquared * (b.X - a.X))) / twiceDenominator;

		center = new Vector2(centreX, centreY);
		radius = DistanceVector2.DistanceTo(center, a);
		// A circle of near-zero radius also fails, so callers never get a degenerate point-sized
		// arc back as success.
		return radius > AreaEpsilon;
	}

	/// <summary>
	/// The circle through three points together with the angle at which it passes
	/// through the first and the signed sweep between the outer two. The middle point
	/// fixes the sweep's direction.
	/// </summary>
	public static bool TryGetArc(
		Vector2 start,
		Vector2 mid,
		Vector2 end,
		out Vector2 center,
		out double radius,
		out double startAngle,
		out double signedSweep)
	{
		startAngle = 0;
		signedSweep = 0;

		if (!TryCircleThrough(start, mid, end, out center, out radius))
		{
			return false;
		}

		startAngle = AngleOf(center, start);
		double midAngle = AngleOf(center, mid);
		double endAngle = AngleOf(center, end);

		// Two short hops through the middle point, each wrapped into [-π, π], let the sweep pass
		// beyond π: start 0, mid π/2 and end π give +π, whereas start-to-end alone would be
		// ambiguous.
		signedSweep = NormalizeAngle(midAngle - startAngle) + NormalizeAngle(endAngle - midAngle);
		return true;
	}

	/// <summary>
	/// The centreline of a bulging segment, as three points: its two vertices and the
	/// middle of its arc. <see cref="TryGetArc"/>'s inverse -- the chord's own midpoint
	/// would be a false centreline point, because it sits a full sagitta inside the arc.
	/// </summary>
	public static (Vector2 Start, Vector2 ArcMid, Vector2 End) ThreePoints(
		Vector2 center,
		double radius,
		double startAngle,
		double signedSweep)
		=> (
			PointOnCircle(center, radius, startAngle),
			PointOnCircle(center, radius, startAngle + (signedSweep / 2)),
			PointOnCircle(center, radius, startAngle + signedSweep));

	/// <summary>
	/// The angle a set of points sweeps around a centre, as the signed sum of the
	/// differences in angle between consecutive points.
	/// </summary>
	public static double SweepAround(
		Vector2 center,
		IReadOnlyList<Vector2> points)
		=> SweepAround(center, points, 0, points.Count - 1);

	/// <summary>
	/// The angle a run of points, <paramref name="first"/> through <paramref name="last"/>
	/// inclusive, sweeps around a centre. Read this way the chain's own winding decides
	/// the sign, so no direction is assumed.
	/// </summary>
	public static double SweepAround(
		Vector2 center,
		IReadOnlyList<Vector2> points,
		int first,
		int last)
	{
		// An empty list gives last = -1, and a single point gives last = first; both return a zero
		// sweep without touching the list.
		if (last <= first)
		{
			return 0;
		}

		double sweep = 0;
		double previous = AngleOf(center, points[first]);
		for (int i = first + 1; i <= last; i++)
		{
			double angle = AngleOf(center, points[i]);
			// Each step is wrapped separately, so consecutive points must be less than half a turn
			// apart around the centre or that step is read in the wrong direction.
			sweep += NormalizeAngle(angle - previous);
			previous = angle;
		}

		return sweep;
	}

	/// <summary>
	/// The distance from a point to a bulging segment. A point that does not fall within
	/// the arc's angular span reads to the nearer of the segment's two endpoints; without
	/// an arc the distance is to the straight segment.
	/// </summary>
	public static double PlanDistance(
		Vector2 point,
		Vector2 start,
		Vector2? mid,
		Vector2 end)
	{
		if (!mid.HasValue || !TryGetArc(start, mid.Value, end, out Vector2 center, out double radius, out double startAngle, out double signedSweep))
		{
			return Geometry2D.DistanceToSegment(point, start, end);
		}

		// Measured in the sweep's own direction, an angle inside the arc reads between 0 and
		// |sweep|; for a sweep of -π/2 starting at 0, a point at -π/4 reads π/4.
		double angle = AngleAlongSweep(AngleOf(center, point), startAngle, signedSweep);
		// Written as a negated test so that a NaN angle also falls to the endpoint distance.
		if (!(angle <= System.Math.Abs(signedSweep)))
		{
			return System.Math.Min(DistanceVector2.DistanceTo(point, start), DistanceVector2.DistanceTo(point, end));
		}

		// Within the span the nearest arc point lies on the ray from the centre, so the gap is
		// just the difference from the radius, on either side.
		return System.Math.Abs(DistanceVector2.DistanceTo(point, center) - radius);
	}

	/// <summary>
	/// The angle of a heading measured along the sweep from its starting angle, in
	/// [0, 2π) -- which overruns the sweep when the angle lies outside it.
	/// </summary>
	public static double AngleAlongSweep(
		double angle,
		double startAngle,
		double signedSweep)
	{
		double along = NormalizeAngle(angle - startAngle);
		if (signedSweep < 0)
		{
			along = -along;
		}

		// A negative value means the heading lies behind the start, so it is carried forward a
		// full turn and reads past the sweep's end.
		if (along < 0)
		{
			along += 2 * System.Math.PI;
		}

		return along;
	}
}
