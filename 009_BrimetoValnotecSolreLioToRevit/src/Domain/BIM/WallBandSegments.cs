/*
 * Reads each extracted wall band as a path of arcs and straight pieces and turns it into wall
 * segments standing on the band's lowest elevation. Bands with no height are only counted as flat.
 * A band with any arc that fails the feasibility check is skipped whole and recorded with the
 * reason of its first failing arc. The other bands add their segments, their pins and their
 * consumed run indices to one shared plan. The formatting helpers build culture-invariant log
 * lines from that plan and from the extractor's rejected chains.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using static Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.ArcFitting;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Vector2 = Tekla.Common.Geometry.Vector2;
using Vector3 = Tekla.Common.Geometry.Vector3;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>Converts the wall bands the strips admit into arcs and the straight pieces they fail.</summary>
    internal static class WallBandSegments
    {
        /// <summary>
        /// Records why a band was dropped: the failing arc's reason and radius, the width tested,
        /// and the arc's midpoint as the place to report.
        /// </summary>
        internal sealed record Infeasible(ArcWallFeasibility.Reason Reason, double RadiusFt, double WidthFt, Vector2 At);

        /// <summary>
        /// Only bands that pass every check add to the arc, line, run and pin collections;
        /// BandsKept counts those bands, and flat and infeasible bands are tallied apart.
        /// </summary>
        internal sealed record Plan(
            IReadOnlyList<WallSegment> Arcs,
            IReadOnlyList<WallSegment> Lines,
            IReadOnlySet<int> ConsumedRuns,
            IReadOnlyList<Vector2> Pins,
            int BandsKept,
            int FlatBands,
            IReadOnlyList<Infeasible> Infeasible);

        /// <summary>
        /// Floor applied to every wall width; a band measured at 0.05 ft is built 0.1 ft thick.
        /// </summary>
        internal const double MinThicknessFt = 0.1;

        // A band without a circular fit whose thickness varies by more than this is reported with one warning.
        internal const double SpreadWarningFt = 0.0328;   // 10 mm
        /// <summary>
        /// The warning threshold is the larger of the fixed spread and this share of the width: at
        /// 1.0 ft wide it is 0.05 ft, at 0.5 ft wide it stays 0.0328 ft.
        /// </summary>
        internal const double SpreadWarningFraction = 0.05;

        private const string OpeningsReason = "Openings";
        private const string FlatReason = "Flat";

        /// <summary>
        /// Used only to print feet as millimetres in the log lines.
        /// </summary>
        private const double MillimetresPerFoot = 304.8;

        /// <summary>
        /// Turns every band into the walls it warrants: an arc where the strips run along a circle an
        /// observer can tell from a straight line, the straight path it has always been otherwise.
        /// </summary>
        internal static Plan Convert(IEnumerable<WallBandExtractor.Band> bands)
        {
            List<WallSegment> arcs = new();
            List<WallSegment> lines = new();
            HashSet<int> consumed = new();
            List<Vector2> pins = new();
            List<Infeasible> infeasible = new();
            int kept = 0;
            int flat = 0;
            foreach (WallBandExtractor.Band band in bands)
            {
                // Lifts a plan point onto the band's base elevation, so every segment of a band
                // starts at the same height.
                Vector3 At(Vector2 point) => new Vector3(point.X, point.Y, band.MinZ);

                double height = band.MaxZ - band.MinZ;
                // Written as a negated comparison so a NaN height is also counted as flat, not
                // built.
                if (!(height > 1e-6))
                {
                    flat++;
                    continue;
                }

                // The circle's own reading of the width where there is one, never below the minimum thickness.
                double width = Math.Max(MinThicknessFt, band.CircularFit?.Thickness ?? band.Thickness);
                IReadOnlyList<PathElement> elements = ElementsOf(band);
                // Arcs are checked at the clamped width the walls will be built with, so the check
                // matches what gets created.
                Infeasible? problem = FirstProblem(elements, width);
                if (problem != null)
                {
                    infeasible.Add(problem);
                    continue;
                }

                kept++;
                // Only bands without a circular fit are warned about, since their width comes from
                // the band's thickness, which the spread describes.
                if (band.CircularFit == null && band.ThicknessSpread > Math.Max(SpreadWarningFt, SpreadWarningFraction * width))
                {
                    Log.Warning(DescribeThicknessSpread(band.ThicknessSpread, width));
                }

                // Runs are marked consumed only after the band passes, so a rejected band leaves
                // its runs on the strips.
                consumed.UnionWith(band.ConsumedRuns);
                foreach (PathElement element in elements)
                {
                    AddPin(pins, element.Start);
                    AddPin(pins, element.End);
                    if (element is FittedArc curve)
                    {
                        // The arc's midpoint, lifted to the base, is passed last so the wall
                        // follows the same circle that was checked.
                        arcs.Add(new WallSegment(At(curve.Start), At(curve.End), width, height, band.MinZ, null, null, null, null, At(curve.MidPoint)));
                    }
                    else
                    {
                        lines.Add(new WallSegment(At(element.Start), At(element.End), width, height, band.MinZ));
                    }
                }
            }

            return new Plan(arcs, lines, consumed, pins, kept, flat, infeasible);
        }

        /// <summary>One line, safe to hand to the log, for a band that could not be converted in either shape.</summary>
        internal static string DescribeInfeasible(Infeasible infeasible)
        {
            // Invariant formatting keeps a dot as the decimal mark whatever the machine's culture;
            // width is printed in whole millimetres.
            return FormattableString.Invariant($"[CURVED-WALL] band not converted: reason={infeasible.Reason} radiusFt={infeasible.RadiusFt:F3} widthMm={infeasible.WidthFt * MillimetresPerFoot:F0} at=({infeasible.At.X:F2},{infeasible.At.Y:F2})");
        }

        internal static string DescribeThicknessSpread(double spreadFt, double meanFt)
        {
            return FormattableString.Invariant($"[CURVED-WALL] band thickness varies by {spreadFt * MillimetresPerFoot:F0}mm, the mean {meanFt * MillimetresPerFoot:F0}mm is used");
        }

        internal static string DescribeOpenings(int faceCount, int bandCount)
        {
            return FormattableString.Invariant($"[CURVED-WALL] plan of {faceCount} face(s): {bandCount} curved band(s) stay on the straight path, the entity carries openings");
        }

        /// <summary>
        /// One line summarising what the converter did with a plan: the counts, and what did not
        /// survive and the ways it failed.
        /// </summary>
        internal static string DescribePlan(int faceCount, WallBandExtractor.Result extracted, Plan? plan, int bandsHeldByOpenings)
        {
            // An ordinal sorted dictionary prints the reasons in a fixed order by name, so
            // repeated runs give identical lines.
            SortedDictionary<string, int> rejected = new(StringComparer.Ordinal);
            foreach (WallBandExtractor.RejectedChain chain in extracted.Rejected)
            {
                Count(rejected, chain.Reason.ToString(), 1);
            }

            if (bandsHeldByOpenings > 0)
            {
                Count(rejected, OpeningsReason, bandsHeldByOpenings);
            }

            if (plan != null)
            {
                if (plan.FlatBands > 0)
                {
                    Count(rejected, FlatReason, plan.FlatBands);
                }

                foreach (Infeasible infeasible in plan.Infeasible)
                {
                    Count(rejected, infeasible.Reason.ToString(), 1);
                }
            }

            // Prints "none" when no chain, opening, flat band or infeasible arc was counted.
            string describedRejected = rejected.Count == 0
                ? "none"
                : string.Join(" ", rejected.Select(pair => FormattableString.Invariant($"{pair.Key}={pair.Value}")));
            // With no plan, every plan-derived count prints as zero, while the chain count still
            // comes from the extractor.
            return FormattableString.Invariant($"[CURVED-WALL] plan of {faceCount} face(s): {extracted.Chains} smooth chain(s), {plan?.BandsKept ?? 0} band(s) kept, {plan?.Arcs.Count ?? 0} arc(s) and {plan?.Lines.Count ?? 0} straight piece(s), {plan?.ConsumedRuns.Count ?? 0} run(s) taken off the strips; rejected: {describedRejected}");
        }

        private static void Count(SortedDictionary<string, int> counts, string reason, int by)
        {
            // A missing reason reads as zero, so the first call simply stores the given count.
            counts[reason] = counts.GetValueOrDefault(reason) + by;
        }

        /// <summary>
        /// The run the band is read as: the cover of the centreline when the band has no circular fit,
        /// otherwise the fitted circle as one arc, or as two halves when its sweep is over the limit.
        /// </summary>
        internal static IReadOnlyList<PathElement> ElementsOf(WallBandExtractor.Band band)
        {
            WallBandExtractor.CircularFit? circle = band.CircularFit;
            if (circle == null)
            {
                // Without a circle the centreline is covered by a chain of elements instead of a
                // single arc.
                return ArcChainFitting.Cover(band.Centerline, 0.01);
            }

            // The sweep is measured from the angle of the fit's start point about the centre.
            double start = ArcMath.AngleOf(circle.Center, circle.Start);
            int last = band.Centerline.Count - 1;
            if (ArcWallFeasibility.IsSweepWithinLimit(circle.SweepRadians))
            {
                Vector2 bulge = ArcMath.ThreePoints(circle.Center, circle.Radius, start, circle.SweepRadians).Item2;
                return new PathElement[] { new FittedArc(circle.Start, circle.End, circle.Center, circle.Radius, circle.SweepRadians, bulge, last) };
            }

            // A sweep over the limit is split evenly: 4 rad gives two 2 rad arcs meeting at start
            // angle plus 2.
            double half = circle.SweepRadians / 2.0;
            Vector2 middle = ArcMath.PointOnCircle(circle.Center, circle.Radius, start + half);
            Vector2 firstBulge = ArcMath.ThreePoints(circle.Center, circle.Radius, start, half).Item2;
            Vector2 secondBulge = ArcMath.ThreePoints(circle.Center, circle.Radius, start + half, half).Item2;
            // The centreline's last index is split between the halves with integer division: for
            // last = 5 the first half gets 2 and the second 3.
            int division = last / 2;
            return new PathElement[]
            {
                new FittedArc(circle.Start, middle, circle.Center, circle.Radius, half, firstBulge, division),
                new FittedArc(middle, circle.End, circle.Center, circle.Radius, half, secondBulge, last - division)
            };
        }

        private static Infeasible? FirstProblem(IReadOnlyList<PathElement> elements, double thickness)
        {
            // Only arcs are tested; straight elements never make a band infeasible.
            foreach (FittedArc curve in elements.OfType<FittedArc>())
            {
                ArcWallFeasibility.Result result = ArcWallFeasibility.Evaluate(curve.Start, curve.MidPoint, curve.End, thickness);
                if (!result.IsFeasible)
                {
                    return new Infeasible(result.Reason, curve.Radius, thickness, curve.MidPoint);
                }
            }

            return null;
        }

        private static void AddPin(List<Vector2> pins, Vector2 point)
        {
            // A point exactly equal to the last pin is skipped, so the shared end and start of
            // consecutive elements, even across bands, appear once; an equal pin further back is
            // still added again.
            if (pins.Count == 0 || pins[pins.Count - 1].X != point.X || pins[pins.Count - 1].Y != point.Y)
            {
                pins.Add(point);
            }
        }
    }
}
