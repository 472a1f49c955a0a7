using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Decides off geometry, before Revit is touched, whether a bulging wall can be drawn as an
/// arc -- not when its "start, middle, end" are collinear, its curve is so tight its inner
/// face collapses, or its sweep is one Revit refuses.
/// </summary>
public static class ArcWallFeasibility
{
	/// <summary>
	/// The inner face's radius a curve may have, in feet.
	/// </summary>
	/// <remarks>
	/// A curve whose inner face collapses to zero has no arc to draw; 0.01 ft is far below
	/// any real curved wall.
	/// </remarks>
	public const double MinInnerRadiusFt = 0.01;

	/// <summary>
	/// The shortest arc a wall's inner face may sweep, in feet -- below this, whatever the
	/// radius, the "curve" is not one a wall can be.
	/// </summary>
	public const double MinInnerArcLengthFt = 0.01;

	/// <summary>The largest sweep Revit's unbound wall line accepts, in degrees.</summary>
	public const double MaxSweepDegrees = 350;

	/// <summary>
	/// 350° in radians. Slack stops a wall built to the limit reading as infeasible.
	/// </summary>
	private const double MaxSweepRadians = MaxSweepDegrees * System.Math.PI / 180;
	/// <summary>
	/// Added to the limit so a sweep of exactly 350° that picked up rounding error still counts as
	/// within range.
	/// </summary>
	private const double SweepSlackRadians = 1e-9;

	/// <summary>
	/// Whether a sweep is within Revit's unbound wall-line limit.
	/// </summary>
	/// <param name="sweepRadians"> The curve's swept angle, in radians.</param>
	internal static bool IsSweepWithinLimit(double sweepRadians)
		=> System.Math.Abs(sweepRadians) <= MaxSweepRadians + SweepSlackRadians;

	/// <summary>
	/// Decide whether a bulging segment can stand as an arc wall, and on what ground
	/// it cannot.
	/// </summary>
	/// <remarks>
	/// Reads the three vertices back through <see cref="ArcMath.TryGetArc"/>, so the verdict
	/// is made on the geometry the dispatcher would draw anyway. <paramref name="widthFt"/>
	/// is the wall's own centreline width; the inner face's radius is the centreline's less
	/// half of it.
	/// </remarks>
	public static Result Evaluate(
		Vector2 start,
		Vector2 mid,
		Vector2 end,
		double widthFt)
	{
		// Centre and start angle are not needed; the checks use only the radius and the sweep's
		// size.
		if (!ArcMath.TryGetArc(start, mid, end, out _, out double radius, out _, out double sweepRadians))
		{
			return new Result(Reason.Collinear);
		}

		// A width of twice the radius or more leaves a zero or negative inner radius, which this
		// rejects.
		double innerRadius = radius - (widthFt / 2);
		if (innerRadius < MinInnerRadiusFt)
		{
			return new Result(Reason.InnerRadiusTooSmall);
		}

		// Arc length is radius times sweep: an inner radius of 0.5 ft over 0.01 rad gives 0.005
		// ft, under the minimum.
		double innerArc = innerRadius * System.Math.Abs(sweepRadians);
		if (innerArc < MinInnerArcLengthFt)
		{
			return new Result(Reason.InnerArcTooShort);
		}

		// The sweep limit is checked last, so a curve that fails more than one test reports the
		// earliest failing reason.
		return IsSweepWithinLimit(sweepRadians)
			? new Result(Reason.None)
			: new Result(Reason.SweepOutOfRange);
	}

	/// <summary>Why a curve cannot stand as an arc, or <see cref="None"/> when it can.</summary>
	public enum Reason
	{
		/// <summary>An arc wall.</summary>
		None = 0,

		/// <summary>The three vertices lie in a line.</summary>
		Collinear = 1,

		/// <summary>The inner face's radius is under <see cref="ArcWallFeasibility.MinInnerRadiusFt"/>.</summary>
		InnerRadiusTooSmall = 2,

		/// <summary>The inner face's arc is under <see cref="ArcWallFeasibility.MinInnerArcLengthFt"/>.</summary>
		InnerArcTooShort = 3,

		/// <summary>The arc sweeps past <see cref="ArcWallFeasibility.MaxSweepDegrees"/>.</summary>
		SweepOutOfRange = 4,
	}

	/// <summary>The verdict of <see cref="Evaluate"/>.</summary>
	public readonly record struct Result(Reason Reason)
	{
		/// <summary><see langword="true"/> when the curve stands as an arc wall.</summary>
		public bool IsFeasible => Reason == Reason.None;
	}
}
