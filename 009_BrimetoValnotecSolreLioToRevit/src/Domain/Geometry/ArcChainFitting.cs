namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

using System.Collections.Generic;

using Tekla.Common.Geometry;

/// <summary>
/// Turns sampled boundary <b>points</b> into line runs and <b>arcs</b>, and decides where
/// no arc is justified. Kept free of any model calls so the rules work on plain geometry.
/// </summary>
public static class ArcChainFitting
{
    /// <summary>How far a sample may lie from the fitted arc or line.</summary>
    public const double DefaultToleranceFt = 0.01;

    /// <summary>The largest sagitta a single chord between neighbouring samples may have on a fitted arc.</summary>
    public const double MaxChordSagittaFt = 0.02;

    /// <summary>Below this the run is straight: no visible arc, and no near-zero radius.</summary>
    private const double MinSagittaFt = 0.002;

    /// <summary>Beyond this radius the run is treated as straight.</summary>
    private const double MaxRadiusFt = 1000;

    /// <summary>A run with more steps than this stops extending after a limited number of failed candidates.</summary>
    private const int LargeStepCount = 150;

    /// <summary>How many consecutive failing candidates a large run tolerates before it stops extending.</summary>
    private const int MaxConsecutiveFailures = 8;

    /// <summary>Slack for samples rounding into a neighbouring angle.</summary>
    private const double AngleOrderSlackRadians = 1e-9;

    /// <summary>Slack for points a rounding error either side of the chord line.</summary>
    private const double LengthOrderSlackFt = 1e-9;

    private const double DegenerateLengthFt = 1e-12;

    /// <summary>About 190°; arcs sweeping further are rejected.</summary>
    private const double MaxSweepRadians = 3.3161255787892263;

    /// <summary>
    /// Covers the samples with path elements. From each start point the longest candidate
    /// that fits an arc or a line is taken; a single segment to the next sample is the fallback.
    /// </summary>
    public static List<ArcFitting.PathElement> Cover(IReadOnlyList<Vector2> samples, double tolerance = DefaultToleranceFt)
    {
        var result = new List<ArcFitting.PathElement>();
        if (samples.Count < 2)
        {
            return result;
        }

        var end = samples.Count - 1;
        // Runs of up to 150 steps try every candidate end; longer ones give up after more than 8
        // consecutive misses to bound the quadratic search.
        var stride = end > LargeStepCount ? MaxConsecutiveFailures : int.MaxValue;
        for (var start = 0; start < end;)
        {
            // The one-step segment is the fallback, so each pass advances at least one sample and
            // the loop always ends.
            ArcFitting.PathElement best = new ArcFitting.StraightRun(samples[start], samples[start + 1]);
            var bestEnd = start + 1;
            var failedRun = 0;
            for (var candidate = start + 2; candidate <= end; candidate++)
            {
                var fitted = FitCandidate(samples, start, candidate, tolerance);
                if (fitted != null)
                {
                    // Later fits replace earlier ones, so the furthest fitting end wins, not the
                    // first.
                    best = fitted;
                    bestEnd = candidate;
                    failedRun = 0;
                }
                else if (++failedRun > stride)
                {
                    break;
                }
            }

            result.Add(best);
            start = bestEnd;
        }

        return result;
    }

    /// <summary>The arc or line the samples <c>first..last</c> follow, or <c>null</c> if there is none.</summary>
    private static ArcFitting.PathElement? FitCandidate(IReadOnlyList<Vector2> samples, int first, int last, double tolerance)
    {
        var start = samples[first];
        var finish = samples[last];
        // The middle sample fixes the third point of the circle; with first = 0 and last = 5 it is
        // sample 2.
        var mid = (first + last) / 2;
        // Arc maths runs relative to the start point, keeping coordinates small; the centre is
        // shifted back when the arc is built.
        if (ArcMath.TryGetArc(Vector2.Zero, samples[mid] - start, finish - start, out var localCenter, out var radius, out var startAngle, out var sweep)
            && !IsStraight(radius, sweep))
        {
            // A genuine curve that fails any arc check is rejected outright rather than retried as
            // a line.
            return Math.Abs(sweep) > MaxSweepRadians
                || !SamplesFollowArc(samples, first, last, localCenter, radius, startAngle, sweep, tolerance)
                || !ChordsStayNearCircle(samples, first, last, radius)
                    ? null
                    : new ArcFitting.FittedArc(start, finish, localCenter + start, radius, sweep, ArcMath.PointOnCircle(localCenter + start, radius, startAngle + sweep / 2), last - first);
        }

        // Reached when no circle exists or the curve is too flat or too large, so a straight test
        // decides.
        return !SamplesFollowLine(samples, first, last, tolerance) ? null : (ArcFitting.PathElement)new ArcFitting.StraightRun(start, finish);
    }

    /// <summary>
    /// Sagitta r(1 − cos(sweep/2)): r = 10, sweep = 0.04 rad gives about 0.002, right at the
    /// straight limit.
    /// </summary>
    private static bool IsStraight(double radius, double sweep) =>
        radius > MaxRadiusFt || Math.Abs(radius * (1 - Math.Cos(sweep / 2))) < MinSagittaFt;

    /// <summary>Inner points lie within <paramref name="tolerance"/> of the circle and inside the sweep, in order along it.</summary>
    private static bool SamplesFollowArc(IReadOnlyList<Vector2> samples, int first, int last, Vector2 localCenter, double radius, double startAngle, double sweep, double tolerance)
    {
        var start = samples[first];
        var span = Math.Abs(sweep);
        var previousOffset = 0.0;
        for (var i = first + 1; i <= last; i++)
        {
            var point = samples[i] - start;
            // Offset is measured from the start angle in the sweep's own direction, so it rises
            // from 0 to the span along the arc.
            var offset = ArcMath.AngleAlongSweep(ArcMath.AngleOf(localCenter, point), startAngle, sweep);
            // The final sample defines the arc, so only the ordering check applies to it.
            if (i < last)
            {
                // Not the run's own end: it must lie on the circle and inside the sweep.
                if (Math.Abs(localCenter.DistanceTo(point) - radius) > tolerance || offset > span + AngleOrderSlackRadians)
                {
                    return false;
                }
            }

            // Offsets must not fall back, so samples that zigzag or double back are rejected.
            if (offset < previousOffset - AngleOrderSlackRadians)
            {
                return false;
            }

            previousOffset = offset;
        }

        return true;
    }

    /// <summary>Every chord between neighbouring samples fits the circle with a small enough sagitta.</summary>
    private static bool ChordsStayNearCircle(IReadOnlyList<Vector2> samples, int first, int last, double radius)
    {
        for (var i = first; i < last; i++)
        {
            var half = samples[i].DistanceTo(samples[i + 1]) / 2;
            // Negative when the chord is longer than the diameter, which no circle of this radius
            // can hold.
            var notCrossed = radius * radius - half * half;
            // Sagitta of the chord: half² / (r + sqrt(r² - half²)).
            if (notCrossed < 0 || half * half / (radius + Math.Sqrt(notCrossed)) > MaxChordSagittaFt)
            {
                return false;
            }
        }

        return true;
    }

    private static bool SamplesFollowLine(IReadOnlyList<Vector2> samples, int first, int last, double tolerance)
    {
        var start = samples[first];
        var chord = samples[last] - start;
        var length = chord.Length;
        // A closed or near-closed run has no direction to measure against.
        if (length < DegenerateLengthFt)
        {
            return false;
        }

        var direction = chord / length;
        // Starts just below zero so a first point exactly at the start passes the ordering test.
        var previous = -LengthOrderSlackFt;
        for (var i = first + 1; i < last; i++)
        {
            var point = samples[i] - start;
            if (Math.Abs(direction.DotPerpendicular(point)) > tolerance)
            {
                return false;
            }

            var along = direction.Dot(point);
            // Points must advance along the chord and stay within its length, so runs that reverse
            // or overshoot are not straight.
            if (along < previous - LengthOrderSlackFt || along > length + LengthOrderSlackFt)
            {
                return false;
            }

            previous = along;
        }

        return true;
    }
}
