using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// What a bulging wall's orbit really is, read back off three of its points -- its centre,
/// its radius and the angle it sweeps.
/// </summary>
public readonly record struct ArcCircle(Vector2 Centre, double Radius, double SweepDegrees);

/// <summary>
/// How far a created wall's orbit came back from the one that was asked for.
/// </summary>
public readonly record struct ArcReadBackVerdict(double RadiusGap, double CentreGap, bool WithinTolerance);

/// <summary>Reads a circle back off three points and compares it with the one that was asked for.</summary>
/// <remarks>
/// GENERIC, with no Revit dependency.
/// </remarks>
public static class ArcReadBack
{
	/// <summary>Largest accepted gap, in feet.</summary>
	public const double ToleranceFt = 0.001;

	/// <summary>The circle through the three points, or <see langword="false"/> when they are collinear.</summary>
	public static bool TryDescribe(
		Vector2 start,
		Vector2 mid,
		Vector2 end,
		out ArcCircle circle)
	{
		// The start angle is dropped; only centre, radius and unsigned sweep are reported, so the
		// turning direction is lost here.
		if (!ArcMath.TryGetArc(start, mid, end, out Vector2 centre, out double radius, out _, out double sweepRadians))
		{
			circle = default;
			return false;
		}

		// For a quarter-circle sweep of ±π/2 this gives 90.
		circle = new ArcCircle(centre, radius, System.Math.Abs(sweepRadians) * 180 / System.Math.PI);
		return true;
	}

	/// <summary>How far the actual orbit is from the one that was asked for.</summary>
	public static ArcReadBackVerdict Compare(
		Vector2 requestedCentre,
		double requestedRadius,
		Vector2 actualCentre,
		double actualRadius)
	{
		double radiusGap = System.Math.Abs(actualRadius - requestedRadius);
		double centreGap = DistanceVector2.DistanceTo(requestedCentre, actualCentre);
		// Both gaps must be within the tolerance; a correct radius about a shifted centre still
		// fails.
		return new ArcReadBackVerdict(radiusGap, centreGap, radiusGap <= ToleranceFt && centreGap <= ToleranceFt);
	}
}
