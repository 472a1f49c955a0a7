using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Vec3 = Tekla.Common.Geometry.Vector3;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Whether a roof plan describes a roof Revit can build, and
    /// whether a roof that was built is the one the plan asked
    /// for.
    ///
    /// The first is judged before anything is handed across - a
    /// roof that could never be what was asked for does not
    /// become a wrong roof. The one that comes out of it is judged
    /// on what was read back afterwards, because that is the only
    /// roof there is to judge.
    /// </summary>
    internal static class RoofVerification
    {
        /// <summary>
        /// Whether a plan describes a roof Revit can be asked to
        /// make: why not, or null where it can.
        ///
        /// The outline needs at least three edges, each with a
        /// length, and every edge that sets a slope needs a finite
        /// one that is not zero, all of them rising or all of them
        /// falling. The outline must close, and each opening must
        /// be a loop of at least three points with edges that have
        /// a length and an area of its own.
        ///
        /// The thickness must be a positive one and, unless the
        /// roof is extruded, the same across the slope on every
        /// plane or the same straight up.
        /// </summary>
        public static string? CanBuild(RoofPlan plan, RoofVerificationTolerances? tolerances = null)
        {
            RoofVerificationTolerances tol = tolerances ?? RoofVerificationTolerances.Default;

            IReadOnlyList<RoofEdge> outline = plan.Outline;
            if (outline.Count < 3)
            {
                return $"the outline has {outline.Count} edge(s) and a roof needs at least three";
            }

            if (!double.IsFinite(plan.ThicknessPerpendicular) || plan.ThicknessPerpendicular <= 0)
            {
                return "the thickness of " + Num(plan.ThicknessPerpendicular) + " ft is not a thickness";
            }

            if (plan.Extrusion == null && !plan.UniformPerpendicular && !plan.UniformVertical)
            {
                return "the thickness is not the same across the slope on every plane, nor straight up";
            }

            // An extruded roof must have a profile and a direction
            // that an extrusion can be made from.
            RoofExtrusion? extrusion = plan.Extrusion;
            if (extrusion != null)
            {
                string? shape = CheckExtrusion(extrusion);
                if (shape != null)
                {
                    return shape;
                }
            }

            for (int i = 0; i < outline.Count; i++)
            {
                // Written as a negated greater-than so a NaN length also fails; a plain "Length <=
                // 1e-6" would let NaN through.
                if (!(outline[i].Length > 1e-6))
                {
                    return $"edge {i} has no length";
                }

                if (outline[i].DefinesSlope && (!double.IsFinite(outline[i].Slope) || outline[i].Slope == 0))
                {
                    return $"edge {i} is an eave with no slope";
                }
            }

            // Only edges that define a slope take part, so an outline whose edges set no slope at
            // all passes here.
            if (outline.Any(e => e.DefinesSlope && e.Slope > 0) && outline.Any(e => e.DefinesSlope && e.Slope < 0))
            {
                return "Revit builds no roof from slopes that rise and fall together";
            }

            // The outline is shut when the end of one edge is
            // where the next begins. A gap is not the roof drawn
            // wrong, it is no roof at all, and Revit's own checks
            // are what decide that once the roof is already made.
            for (int i = 0; i < outline.Count; i++)
            {
                Vec3 end = outline[i].End;
                // The modulo wraps the last edge back to the first, so the closing joint is
                // checked too. Only X and Y are compared, so edges that meet in plan but at
                // different heights still count as shut.
                Vec3 next = outline[(i + 1) % outline.Count].Start;
                double gap = Math.Sqrt((end.X - next.X) * (end.X - next.X) + (end.Y - next.Y) * (end.Y - next.Y));
                if (gap > tol.LoopGap)
                {
                    return $"the outline does not close at edge {i} (a gap of {Num(gap)} ft)";
                }
            }

            // A hole is nothing but a loop of its own, so what
            // makes an outline a roof makes one as well.
            for (int o = 0; o < plan.Openings.Count; o++)
            {
                IReadOnlyList<Vec3> loop = plan.Openings[o];
                if (loop.Count < 3)
                {
                    return $"opening {o} has {loop.Count} point(s) and a loop needs at least three";
                }

                for (int i = 0; i < loop.Count; i++)
                {
                    Vec3 a = loop[i];
                    Vec3 b = loop[(i + 1) % loop.Count];
                    // The negated comparison rejects NaN coordinates as well as coincident points;
                    // the modulo makes the last point's edge run back to the first.
                    if (!(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) > 1e-6))
                    {
                        return $"edge {i} of opening {o} has no length";
                    }
                }

                // Only the Z part of the vector area is used, so a loop that folds back on itself
                // or stands upright has no area in plan and is refused.
                if (!(Math.Abs(RoofFaceMath.VectorArea(loop).Z) > 1e-6))
                {
                    return $"opening {o} has no area";
                }
            }

            return null;
        }

        /// <summary>
        /// Why an extruded roof's profile and direction are not
        /// what one looks like, or null where they are.
        ///
        /// The direction must be a level unit vector and the length
        /// a positive one. The profile is a section of the roof, so
        /// every point of it lies in the plane square to the
        /// direction through its first point, and each one lies
        /// further along that plane than the last.
        /// </summary>
        private static string? CheckExtrusion(RoofExtrusion extrusion)
        {
            IReadOnlyList<Vec3> profile = extrusion.Profile;
            if (profile.Count < 2)
            {
                return $"the extrusion profile has {profile.Count} point(s) and a profile needs at least two";
            }

            Vec3 direction = extrusion.Direction;
            // Summing the components catches a NaN or infinity in any one of them in a single
            // test, since the sum is then not finite.
            if (!double.IsFinite(direction.X + direction.Y + direction.Z) || Math.Abs(direction.Z) > 1e-6)
            {
                return "the extrusion direction is not horizontal";
            }

            if (Math.Abs(RoofFaceMath.Length(direction) - 1) > 1e-6)
            {
                return "the extrusion direction is not a unit vector";
            }

            if (!double.IsFinite(extrusion.Length) || extrusion.Length <= 0)
            {
                return "the extrusion length of " + Num(extrusion.Length) + " ft is not a length";
            }

            // The level vector square to the direction, a quarter turn of it in the XY plane: a
            // direction of (1, 0, 0) gives (0, 1, 0).
            Vec3 across = new Vec3(-direction.Y, direction.X, 0);
            Vec3 origin = profile[0];
            double previous = 0;
            double forward = 0;
            for (int i = 1; i < profile.Count; i++)
            {
                Vec3 point = profile[i] - origin;
                if (!(Math.Abs(RoofFaceMath.Dot(point, direction)) <= 1e-6))
                {
                    return $"profile point {i} is not in the plane of point 0, square to the extrusion direction";
                }

                double along = RoofFaceMath.Dot(point, across);
                if (i == 1)
                {
                    // The sign of the first step fixes which way the profile runs; a first step of
                    // exactly zero counts as forward and then fails the check below.
                    forward = along >= 0 ? 1 : -1;
                }

                // Every later step must advance by more than 1e-6 the same way as the first.
                // Profile points along across of 0, 2, 5 pass; 0, 2, 1 fail at point 2.
                if (!(forward * (along - previous) > 1e-6))
                {
                    return $"profile point {i} is not further along the profile's plane than point {i - 1}";
                }

                previous = along;
            }

            return null;
        }

        /// <summary>
        /// The slant of every leg an extruded roof's profile has, in
        /// degrees.
        /// </summary>
        private static IEnumerable<double> ProfileSlopes(RoofExtrusion extrusion)
        {
            // A profile of n points gives n - 1 legs; CheckExtrusion guarantees at least two
            // points, so at least one leg.
            for (int i = 0; i + 1 < extrusion.Profile.Count; i++)
            {
                Vec3 a = extrusion.Profile[i];
                Vec3 b = extrusion.Profile[i + 1];
                double run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // The absolute rise makes a leg that falls read the same as one that rises. A rise
                // of 1 over a run of 1 gives 45 degrees; a vertical leg gives 90.
                yield return Math.Atan2(Math.Abs(b.Z - a.Z), run) * 180.0 / Math.PI;
            }
        }

        /// <summary>
        /// Whether a roof that was read back is the roof the plan
        /// described, and where it is not, why.
        ///
        /// Judged by what it actually is - its area looking down
        /// on it, its volume, how high it is from where to where,
        /// how far its plane extends each way, and which slopes it
        /// has - rather than by being made with what was put in.
        /// </summary>
        public static RoofComparison Compare(RoofPlan plan, RoofMeasurement measured, RoofVerificationTolerances? tolerances = null)
        {
            RoofVerificationTolerances tol = tolerances ?? RoofVerificationTolerances.Default;
            List<string> problems = new List<string>();

            // Holes make the built area smaller than the outline's, so the allowed difference is
            // capped at a share of the smallest opening. Plan area 1000 with AreaRatio 0.01 allows
            // 10; a smallest opening of 4 with an OpeningShare of 0.5 brings it down to 2.
            double openings = plan.Openings.Count == 0
                ? tol.AreaRatio * plan.PlanArea
                : Math.Min(tol.AreaRatio * plan.PlanArea, tol.OpeningShare * plan.Openings.Min(o => Math.Abs(RoofFaceMath.VectorArea(o).Z)));
            // Negated so a NaN measured area is reported rather than passed.
            if (!(Math.Abs(measured.ProjectedTopArea - plan.PlanArea) <= openings))
            {
                problems.Add("plan area " + Num(measured.ProjectedTopArea) + " sq ft, the plan has " + Num(plan.PlanArea));
            }

            // An extruded roof is judged by its volume, the one its
            // extrusion makes, rather than by a thickness.
            RoofExtrusion? extrusion = plan.Extrusion;
            string volume;
            if (extrusion != null)
            {
                // The extrusion's volume tolerance reuses the thickness ratio, so it scales with
                // the volume planned.
                if (!(Math.Abs(measured.Volume - extrusion.Volume) <= tol.ThicknessRatio * extrusion.Volume))
                {
                    problems.Add("volume " + Num(measured.Volume) + " cubic feet, the plan's extrusion makes " + Num(extrusion.Volume));
                }

                volume = "volume " + Num(measured.Volume) + " (plan " + Num(extrusion.Volume) + ")";
            }
            else
            {
                // The volume over the area of the top faces is the
                // thickness square to the slope.
                double thickness = measured.TopArea > 0 ? measured.Volume / measured.TopArea : 0;
                // The absolute floor keeps a thin roof from being held to a ratio too small to
                // measure.
                double allowed = Math.Max(tol.ThicknessAbs, tol.ThicknessRatio * plan.ThicknessPerpendicular);
                if (!(Math.Abs(thickness - plan.ThicknessPerpendicular) <= allowed))
                {
                    problems.Add("thickness " + Num(thickness) + " ft across the slope, the plan has " + Num(plan.ThicknessPerpendicular));
                }

                volume = "thickness " + Num(thickness) + " (plan " + Num(plan.ThicknessPerpendicular) + ")";
            }

            // With no slope-defining edge the offset defaults to 0 rather than Min throwing on an
            // empty sequence.
            double eaveOffset = plan.Outline.Where(e => e.DefinesSlope).Select(e => e.Offset).DefaultIfEmpty(0).Min();
            // A lowest point given by the extrusion takes precedence over the plan's, and only
            // where neither is given is it worked out from the eave.
            double? lowest = extrusion?.Lowest ?? plan.UndersideLowest;
            // The eave's underside sits one vertical thickness below the eave elevation, moved by
            // the lowest eave offset: eave 10, thickness 1, offset 0 gives 9.
            double wantedLowest = lowest ?? plan.EaveElevation - plan.ThicknessVertical + eaveOffset;
            if (!(Math.Abs(measured.Min.Z - wantedLowest) <= tol.HeightAbs))
            {
                problems.Add(
                    "underside " + Num(measured.Min.Z) + " ft up at its lowest, the plan puts " +
                    (lowest == null ? "the underside of the eave" : "the lowest point of the underside") +
                    " at " + Num(wantedLowest));
            }

            // The outline has at least three edges when it has passed CanBuild; an empty outline
            // would make Min throw here.
            double planMinX = plan.Outline.Min(e => Math.Min(e.Start.X, e.End.X));
            double planMaxX = plan.Outline.Max(e => Math.Max(e.Start.X, e.End.X));
            double planMinY = plan.Outline.Min(e => Math.Min(e.Start.Y, e.End.Y));
            double planMaxY = plan.Outline.Max(e => Math.Max(e.Start.Y, e.End.Y));
            double[] extent = new[]
            {
                measured.Min.X - planMinX,
                measured.Max.X - planMaxX,
                measured.Min.Y - planMinY,
                measured.Max.Y - planMaxY,
            };
            // Each side of the bounding box is checked on its own, and a NaN on any side counts as
            // out of range.
            if (extent.Any(d => !(Math.Abs(d) <= tol.ExtentAbs)))
            {
                problems.Add(
                    "extent x " + Num(measured.Min.X) + ".." + Num(measured.Max.X) + ", y " + Num(measured.Min.Y) + ".." + Num(measured.Max.Y) + " ft, " +
                    "the plan's outline reaches x " + Num(planMinX) + ".." + Num(planMaxX) + ", y " + Num(planMinY) + ".." + Num(planMaxY));
            }

            // An extruded roof's slopes are those of its profile's
            // legs rather than the outline's.
            List<double> planned = Distinct(extrusion != null ? ProfileSlopes(extrusion).Where(s => s > tol.SlopeDegrees) : plan.Outline.Where(e => e.DefinesSlope).Select(e => Math.Abs(Math.Atan(e.Slope)) * 180.0 / Math.PI), tol.SlopeDegrees);
            // Level faces measured are dropped the same way, so a flat top matches neither list.
            List<double> made = Distinct(measured.SlopesDegrees.Where(s => s > tol.SlopeDegrees), tol.SlopeDegrees);

            // Matching runs both ways: a slope asked for and missing and a slope built and not
            // asked for are reported separately.
            foreach (double s in planned.Where(p => !made.Any(m => Math.Abs(m - p) <= tol.SlopeDegrees)))
            {
                problems.Add("a slope of " + Num(s) + " degrees was asked for and the roof has none like it");
            }

            foreach (double s in made.Where(m => !planned.Any(p => Math.Abs(m - p) <= tol.SlopeDegrees)))
            {
                problems.Add("the roof has a slope of " + Num(s) + " degrees the plan does not ask for");
            }

            // Each of the source's top planes must have top faces
            // of the roof lying on it, covering enough of its area
            // seen from above.
            int present = 0;
            double worst = 0;
            foreach (RoofTopPlane plane in plan.TopPlanes)
            {
                string slope = "the source's top plane sloping " + Num(SlopeDegrees(plane.Normal)) + " degrees towards " + Azimuth(plane.Normal);
                (double? nearest, double covered) = MeasureTopFaces(plane, measured.TopFaces, tol);
                double distance;
                if (nearest.HasValue)
                {
                    distance = nearest.GetValueOrDefault();
                }
                else
                {
                    problems.Add("no top face of the roof lies on " + slope);
                    continue;
                }

                worst = Math.Max(worst, distance);
                // The plane's area times its normal's Z is its area seen from above, provided the
                // normal has unit length.
                double wanted = plane.Area * plane.Normal.Z;
                // A plane whose nearest face is too far is reported for distance only, and
                // coverage is not checked for it.
                if (distance > tol.HeightAbs)
                {
                    problems.Add(slope + " is " + Num(distance) + " ft from the roof's");
                }
                else if (covered < tol.PlaneAreaShare * wanted)
                {
                    problems.Add("the roof covers " + Num(covered) + " of the " + Num(wanted) + " square feet seen from above of " + slope);
                }
                else
                {
                    present++;
                }
            }

            string found =
                "plan area " + Num(measured.ProjectedTopArea) + " (plan " + Num(plan.PlanArea) + "); " +
                volume + "; " +
                "underside " + Num(measured.Min.Z) + " (plan " + Num(wantedLowest) + "); " +
                "extent x " + Num(measured.Min.X) + ".." + Num(measured.Max.X) + " y " + Num(measured.Min.Y) + ".." + Num(measured.Max.Y) + " " +
                "(plan x " + Num(planMinX) + ".." + Num(planMaxX) + " y " + Num(planMinY) + ".." + Num(planMaxY) + "); " +
                "slopes " + Slopes(made) + " (plan " + Slopes(planned) + ")";

            if (plan.TopPlanes.Count > 0)
            {
                found += "; top planes " + present + " of " + plan.TopPlanes.Count + ", worst " + Num(worst) + " ft";
            }

            return new RoofComparison(problems, found);
        }

        /// <summary>
        /// How far the nearest upward face of the built roof that
        /// slopes like the plane lies from it, and how much area
        /// seen from above the faces lying on it cover.
        ///
        /// Only upward faces whose normal is within the slope
        /// tolerance of the plane's are looked at; the nearest is
        /// null where there is none.
        /// </summary>
        private static (double? Nearest, double Covered) MeasureTopFaces(RoofTopPlane plane, IReadOnlyList<RoofTopFace> faces, RoofVerificationTolerances tol)
        {
            double? nearest = null;
            double covered = 0;
            foreach (RoofTopFace face in faces)
            {
                // Faces turned down or standing upright are skipped, which also keeps the division
                // by Normal.Z below away from zero.
                if (!(face.Normal.Z > 1e-9 && AngleDegrees(face.Normal, plane.Normal) <= tol.SlopeDegrees))
                {
                    continue;
                }

                // The face's height at the plane's own centroid,
                // read off the plane through one point of the face.
                double height = face.Origin.Z - (face.Normal.X * (plane.Centroid.X - face.Origin.X) + face.Normal.Y * (plane.Centroid.Y - face.Origin.Y)) / face.Normal.Z;
                double distance = Math.Abs(height - plane.Centroid.Z);
                if (nearest == null || distance < nearest)
                {
                    nearest = distance;
                }

                // A face counts towards coverage only when it lies on the plane, not merely when
                // it slopes like it.
                if (distance <= tol.HeightAbs)
                {
                    covered += face.ProjectedArea;
                }
            }

            return (nearest, covered);
        }

        private static double AngleDegrees(Vec3 a, Vec3 b)
        {
            // The cosine is clamped before Acos, since rounding can push it just past 1 and return
            // NaN.
            double cos = RoofFaceMath.Dot(a, b) / (RoofFaceMath.Length(a) * RoofFaceMath.Length(b));
            return Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180.0 / Math.PI;
        }

        /// <summary>
        /// The slant of a normal from the vertical, in degrees - 0
        /// for a plane that lies level.
        /// </summary>
        private static double SlopeDegrees(Vec3 normal)
        {
            return Math.Acos(Math.Max(-1, Math.Min(1, normal.Z / RoofFaceMath.Length(normal)))) * 180.0 / Math.PI;
        }

        /// <summary>
        /// The bearing a normal's slant faces, 0 at the +x axis and
        /// counting towards +y, or "n/a" for a level plane.
        /// </summary>
        private static string Azimuth(Vec3 normal)
        {
            if (Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y) <= 1e-6)
            {
                return "n/a";
            }

            double bearing = Math.Atan2(normal.Y, normal.X) * 180.0 / Math.PI;
            return Num(bearing < 0 ? bearing + 360 : bearing);
        }

        /// <summary>
        /// Sorts slopes and drops any within the tolerance of one
        /// already kept, since what is being matched there is the
        /// set of slopes rather than sheets of them.
        /// </summary>
        private static List<double> Distinct(IEnumerable<double> values, double tolerance)
        {
            List<double> kept = new List<double>();
            foreach (double value in values.OrderBy(v => v))
            {
                // Values arrive sorted, so comparing with the last kept value is enough. With a
                // tolerance of 1, the slopes 30, 30.5, 31.2 keep 30 and 31.2.
                if (kept.Count == 0 || value - kept[kept.Count - 1] > tolerance)
                {
                    kept.Add(value);
                }
            }

            return kept;
        }

        private static string Slopes(IReadOnlyList<double> degrees)
        {
            return degrees.Count == 0 ? "none" : string.Join(", ", degrees.Select(Num));
        }

        private static string Num(double value)
        {
            // The invariant culture keeps the decimal point a point in every message whatever the
            // machine's locale, and up to three decimals are shown.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
