using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Samples a sloped wall's head or foot level along its axis from its plan region.
/// </summary>
public static class WallHeadProfile {
    /// <summary>
    /// Level differences at or below this are treated as flat, both for discarding profiles and for
    /// detecting openings.
    /// </summary>
    internal const double LevelTolerance = 0.05;

    /// <summary>
    /// Sample pitch along the axis. The sample count is clamped to
    /// <see cref="MinSamples"/>..<see cref="MaxSamples"/>.
    /// </summary>
    internal const double SampleSpacing = 0.5;

    internal const int MinSamples = 3;
    internal const int MaxSamples = 64;

    /// <summary>
    /// Factor on the wall thickness that gives the margin kept free of samples at each end.
    /// </summary>
    internal const double EndMargin = 1.5;

    /// <summary>
    /// A crossing is read a small offset to either side of it rather than at the boundary itself.
    /// </summary>
    private const double BreakOffset = 0.001;

    /// <summary>
    /// The end read starts this far inside the wall's end, not at the end point.
    /// </summary>
    private const double EndReadOffset = 0.025;

    private const double EndReadSpacing = 0.1;

    private delegate bool LevelReader(Vector2 point, out double level);

    /// <summary>
    /// Evenly spaced head samples along the axis between the end margins, plus samples to either side
    /// of each edge crossing of the region. Null means the head is level along the axis.
    /// </summary>
    public static IReadOnlyList<Vector3>? Read(
        WallPlanRegion region, Vector2 start, Vector2 end, double thickness) {
        return NullWhenLevel(Sample(region, start, end, thickness,
            (Vector2 point, out double level) => region.TryGetHeadAt(point, out level)));
    }

    /// <summary>
    /// The foot counterpart of <see cref="Read"/>, over the same region and the same crossings but the
    /// floor level instead of the head.
    /// </summary>
    public static IReadOnlyList<Vector3>? ReadFoot(
        WallPlanRegion region, Vector2 start, Vector2 end, double thickness) {
        List<Vector3>? samples = Sample(region, start, end, thickness,
            (Vector2 point, out double level) => region.TryGetFootAt(point, out level));
        if (samples is not null) {
            double length = DistanceVector2.DistanceTo(start, end);
            double margin = Margin(length, thickness);
            double? lowestAtStart = LowestInEndMargin(region, start, end, margin, atStart: true);
            double? lowestAtEnd = LowestInEndMargin(region, start, end, margin, atStart: false);
            LowerOpenings(samples, lowestAtStart, lowestAtEnd);
        }

        return NullWhenLevel(samples);
    }

    /// <summary>
    /// Lowers each sample that stands above lower levels on both sides to the higher of those two levels.
    /// </summary>
    private static void LowerOpenings(List<Vector3> samples, double? lowestAtStart, double? lowestAtEnd) {
        double[] floorBefore = new double[samples.Count];
        double[] floorAfter = new double[samples.Count];
        // MaxValue stands for an unknown end so that side never counts as lower, and a sample next
        // to it is left as read.
        double floor = lowestAtStart ?? double.MaxValue;
        for (int i = 0; i < samples.Count; i++) {
            // floorBefore holds the minimum strictly before i, so a sample is never compared
            // against itself.
            floorBefore[i] = floor;
            floor = Math.Min(floor, samples[i].Z);
        }

        floor = lowestAtEnd ?? double.MaxValue;
        for (int i = samples.Count - 1; i >= 0; i--) {
            floorAfter[i] = floor;
            floor = Math.Min(floor, samples[i].Z);
        }

        for (int i = 0; i < samples.Count; i++) {
            double z = samples[i].Z;
            // A sample counts as an opening only when it stands more than LevelTolerance above the
            // lowest level on each side; raising it to the higher of the two floors keeps a dip at
            // one end from pulling the fill down. E.g. floors 0.0 and 0.3 either side of a 1.2
            // sample lower it to 0.3.
            if (z - floorBefore[i] > LevelTolerance && z - floorAfter[i] > LevelTolerance) {
                samples[i] = new Vector3(samples[i].X, samples[i].Y, Math.Max(floorBefore[i], floorAfter[i]));
            }
        }
    }

    /// <summary>
    /// The lowest foot level inside the wall's end margin at the given end. Null means unknown.
    /// </summary>
    private static double? LowestInEndMargin(
        WallPlanRegion region,
        Vector2 start,
        Vector2 end,
        double margin,
        bool atStart) {
        double length = DistanceVector2.DistanceTo(start, end);
        var distances = new List<double>();
        // Reads start EndReadOffset inside the end and step by EndReadSpacing up to the margin.
        for (double distance = EndReadOffset; distance < margin; distance += EndReadSpacing) {
            distances.Add(distance);
        }

        // The margin itself is always read, even when the stepped reads stop short of it.
        distances.Add(margin);
        double? lowest = null;
        foreach (double distance in distances) {
            Vector2 point = PointAt(start, end, (atStart ? distance : length - distance) / length);
            if (region.TryGetFootAt(point, out double level) && level < (lowest ?? double.MaxValue)) {
                lowest = level;
            }
        }

        return lowest;
    }

    private static double Margin(double length, double thickness) {
        // Capping at a quarter of the length keeps the sampled span at least half the wall.
        return Math.Min(EndMargin * thickness, length / 4.0);
    }

    private static Vector2 PointAt(Vector2 start, Vector2 end, double t) {
        return new Vector2(
            start.X + (end.X - start.X) * t,
            start.Y + (end.Y - start.Y) * t);
    }

    private static List<Vector3>? Sample(
        WallPlanRegion region, Vector2 start, Vector2 end, double thickness, LevelReader levelAt) {
        double length = DistanceVector2.DistanceTo(start, end);
        double margin = Margin(length, thickness);
        double span = length - 2.0 * margin;
        // The negated test also rejects NaN, which a zero-length axis gives, as well as walls
        // shorter than both margins.
        if (!(span > 0.0)) {
            return null;
        }

        // E.g. a 10.0 span gives ceil(10.0 / 0.5) + 1 = 21 evenly spaced samples, margin to margin
        // inclusive.
        int count = Math.Clamp(
            (int)Math.Ceiling(span / SampleSpacing) + 1,
            MinSamples,
            MaxSamples);
        var distances = Enumerable.Range(0, count)
            .Select(i => margin + span * i / (count - 1))
            .ToList();

        foreach (double crossing in region.EdgeCrossings(start, end)) {
            double distance = crossing * length;
            // Crossings inside the end margins are dropped because the margins are kept free of
            // samples.
            if (distance <= margin || distance >= length - margin) {
                continue;
            }

            // Reading just off the boundary gives the level on each side of the break, clamped so
            // the extra samples stay within the margins.
            distances.Add(Math.Max(margin, distance - BreakOffset));
            distances.Add(Math.Min(length - margin, distance + BreakOffset));
        }

        // Crossing samples are merged in by sorting so the result runs from start to end, which
        // LowerOpenings relies on.
        distances.Sort();

        var samples = new List<Vector3>(distances.Count);
        foreach (double distance in distances) {
            Vector2 point = PointAt(start, end, distance / length);
            // Points where the region gives no level are skipped, so the result can be shorter
            // than the distance list.
            if (levelAt(point, out double level)) {
                samples.Add(new Vector3(point.X, point.Y, level));
            }
        }

        return samples;
    }

    private static List<Vector3>? NullWhenLevel(List<Vector3>? samples) {
        // Fewer than two samples cannot show a slope, so they count as level.
        if (samples is null || samples.Count < 2) {
            return null;
        }

        double min = samples.Min(s => s.Z);
        double max = samples.Max(s => s.Z);
        return max - min > LevelTolerance ? samples : null;
    }
}
