/*
 * Turns one source entity into a list of text lines, each starting with the "[ROOF] " prefix, that
 * describe how its geometries would be read as a roof. Describe converts each geometry to
 * world-space faces and leaves out those for which RoofWorldFaces.Of returns null. It then writes
 * a header with counts and a bounding box, followed by one line per kept geometry with its shell
 * facts and its planes sorted by area. AddCombined pools the faces of every kept geometry and
 * reports plane areas and thickness pairs. AddAnalysis then runs RoofSource.Analyze on that pool
 * and reports the plan, its outline, openings, parts and fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Read-only description of the roof reconstruction decisions for a
    /// source entity.
    /// </summary>
    internal static class RoofDiagnostics
    {
        /// <summary>
        /// Every emitted line begins with this prefix, which lets the roof lines be picked out of a
        /// larger mixed log.
        /// </summary>
        public const string Prefix = "[ROOF] ";

        /// <summary>
        /// Lines come in a fixed order: the header, then each kept geometry with its planes, then
        /// the combined block. frontInstances and backInstances are only echoed into the header. If
        /// every geometry is skipped, the result holds just the header, because AddCombined returns
        /// at once on an empty list.
        /// </summary>
        public static IReadOnlyList<string> Describe(
            Entity entity, int frontInstances, int backInstances)
        {
            // The geometry is kept beside its faces so the per-geometry line can print the source
            // type, layer and material.
            var analysed =
                new List<(IGeometry Geometry, List<Face> Faces)>();
            foreach (IGeometry geometry in entity.Geometries)
            {
                List<Face> faces = RoofWorldFaces.Of(
                    geometry, entity.GlobalPlacement);
                // A null result marks a skipped geometry. Header reports these as Geometries.Count
                // minus analysed.Count.
                if (faces != null)
                    analysed.Add((geometry, faces));
            }

            var lines = new List<string> { Header(
                entity, frontInstances, backInstances, analysed) };
            for (int i = 0; i < analysed.Count; i++)
            {
                (IGeometry geometry, List<Face> faces) = analysed[i];
                // Outward from the shell analysis is passed to plane grouping, and Winding later
                // prints it as outward or reversed.
                RoofShellFacts shell = RoofShell.Analyze(faces);
                // AddCombined passes the same 70d to Group, so per-geometry and combined planes
                // are grouped alike. Sorting by descending area makes plane 1 the largest.
                List<RoofPlane> planes = RoofPlanes.Group(
                    faces, shell.Outward, 70d).OrderByDescending(
                    p => p.Area).ToList();
                // Numbering runs over kept geometries only, so with 3 geometries and 1 skipped the
                // lines read 1/2 and 2/2. A null material prints as empty quotes.
                lines.Add($"{Prefix}geometry {i + 1}/{analysed.Count} " +
                    $"type={geometry.GeometryType} " +
                    $"layer='{geometry.Layer}' " +
                    $"material='{geometry.Material?.Name}' " +
                    $"faces={shell.FaceCount} " +
                    $"degenerate={shell.DegenerateFaces} " +
                    $"{ShellFields(shell)} planes={planes.Count}");
                for (int p = 0; p < planes.Count; p++)
                {
                    RoofPlane plane = planes[p];
                    // Azimuth is optional per plane and prints as n/a when absent; slope is always
                    // printed.
                    lines.Add(
                        $"{Prefix}  plane {p + 1}: class={plane.Class} " +
                        $"slope={Num(plane.SlopeDegrees)} " +
                        $"az={(plane.AzimuthDegrees.HasValue ? Num(plane.AzimuthDegrees.Value) : "n/a")} " +
                        $"normal=({Num(plane.Normal.X)},{Num(plane.Normal.Y)},{Num(plane.Normal.Z)}) " +
                        $"area={Num(plane.Area)} z=[{Num(plane.ZMin)},{Num(plane.ZMax)}] " +
                        $"faces={plane.FaceCount}");
                }
            }
            AddCombined(lines, analysed);
            return lines;
        }

        /// <summary>
        /// Collapse a name made of two identical halves joined by a space.
        /// </summary>
        public static string NameOnce(string name)
        {
            // Null and empty names come back unchanged.
            if (string.IsNullOrEmpty(name)) return name;
            // Example: "Roof A Roof A" has length 13, so mid is 6 and name[6] is the space. Left
            // and right are both "Roof A", so "Roof A" is returned. "Roof A Roof B" is returned
            // whole.
            int mid = name.Length / 2;
            // Only an odd length can form two equal halves around one middle character, so even
            // lengths are returned as they are.
            if (name.Length % 2 != 1 || name[mid] != ' ') return name;
            string left = name.Substring(0, mid);
            string right = name.Substring(mid + 1);
            return string.Equals(left, right, StringComparison.Ordinal)
                ? left : name;
        }

        private static void AddCombined(
            List<string> lines,
            IReadOnlyList<(IGeometry Geometry, List<Face> Faces)> analysed)
        {
            // Returning here also skips AddAnalysis, so an entity with no kept geometry gets no
            // analysis line.
            if (analysed.Count == 0) return;

            // What a world-space builder would receive before any per-roof
            // split. Keeping this diagnostic-only avoids changing translation.
            List<Face> combined = analysed.SelectMany(a => a.Faces).ToList();
            RoofShellFacts shell = RoofShell.Analyze(combined);
            IReadOnlyList<RoofPlane> planes = RoofPlanes.Group(
                combined, shell.Outward, 70d);
            lines.Add($"{Prefix}combined geometries={analysed.Count} " +
                $"faces={shell.FaceCount} {ShellFields(shell)} " +
                $"planes={planes.Count} " +
                $"topArea={Num(planes.Where(p => p.Class == RoofPlaneClass.Top).Sum(p => p.Area))} " +
                $"undersideArea={Num(planes.Where(p => p.Class == RoofPlaneClass.Underside).Sum(p => p.Area))}");
            // Pairs are listed largest top plane first. A pair without a perpendicular depth
            // prints none for both depths.
            foreach (RoofThicknessPair pair in
                RoofThickness.Pairs(planes).OrderByDescending(
                    p => p.Top.Area))
            {
                RoofPlane top = pair.Top;
                // Vertical can be missing even when Perpendicular is present, and then prints n/a.
                // The millimetre figure multiplies the perpendicular value as feet.
                string depth = pair.Perpendicular == null
                    ? "perpendicular=none vertical=none"
                    : $"perpendicular={Num(pair.Perpendicular.Value)} " +
                      $"vertical={(pair.Vertical.HasValue ? Num(pair.Vertical.Value) : "n/a")} " +
                      // Revit feet are fixed: 1 International foot
                      // = 304.8 mm exactly.
                      $"perpendicularMm={Num(pair.Perpendicular.Value * UnitConversion.MillimetresPerFoot)}";
                lines.Add($"{Prefix}  thickness top slope=" +
                    $"{Num(top.SlopeDegrees)} az=" +
                    $"{(top.AzimuthDegrees.HasValue ? Num(top.AzimuthDegrees.Value) : "n/a")} " +
                    $"area={Num(top.Area)}: {depth}");
            }
            AddAnalysis(lines, combined);
        }

        private static void AddAnalysis(
            List<string> lines, IReadOnlyList<Face> faces)
        {
            RoofAnalysis outcome;
            // Any failure except running out of memory becomes one "analysis failed" line. The
            // lines already built are still returned, and the outline and part lines are left out.
            try
            {
                outcome = RoofSource.Analyze(faces, null);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                lines.Add($"{Prefix}analysis failed: " +
                    $"{e.GetType().Name}: {e.Message}");
                return;
            }
            RoofPlan plan = outcome.Plan;
            // A null plan means the shape was rejected, so only the rejection reason and detail
            // are printed.
            if (plan == null)
            {
                lines.Add($"{Prefix}analysis unsupported " +
                    $"reason={outcome.Rejection} " +
                    $"detail='{outcome.Detail}'");
                return;
            }
            lines.Add($"{Prefix}analysis supported shape={plan.Shape} " +
                $"edges={plan.Outline.Count} " +
                $"eaves={plan.Outline.Count(e => e.DefinesSlope)} " +
                $"eaveElevation={Num(plan.EaveElevation)} " +
                $"thicknessPerpendicular={Num(plan.ThicknessPerpendicular)} " +
                $"thicknessVertical={Num(plan.ThicknessVertical)} " +
                $"uniformPerpendicular={plan.UniformPerpendicular} " +
                $"uniformVertical={plan.UniformVertical} " +
                $"planArea={Num(plan.PlanArea)} " +
                $"openings={plan.Openings.Count}");
            // Edges that define a slope print as eaves with their slope; all others print as
            // walls. Only the X and Y coordinates are printed.
            for (int e = 0; e < plan.Outline.Count; e++)
            {
                RoofEdge edge = plan.Outline[e];
                lines.Add($"{Prefix}  outline {e + 1}: " +
                    $"{(edge.DefinesSlope
                        ? "eave slope=" + Num(edge.Slope)
                        : "wall")} " +
                    $"length={Num(edge.Length)} " +
                    $"from=({Num(edge.Start.X)},{Num(edge.Start.Y)}) " +
                    $"to=({Num(edge.End.X)},{Num(edge.End.Y)})");
            }
            // Each opening prints as its vertices in order, space-separated.
            for (int h = 0; h < plan.Openings.Count; h++)
            {
                lines.Add($"{Prefix}  opening {h + 1}: " +
                    string.Join(" ", plan.Openings[h].Select(
                        v => $"({Num(v.X)},{Num(v.Y)})")));
            }
            // Parts are listed only when there are two or more, so a single part does not repeat
            // the plan line above.
            if (outcome.Parts.Count >= 2)
            {
                for (int p = 0; p < outcome.Parts.Count; p++)
                {
                    RoofPlan part = outcome.Parts[p].Plan;
                    lines.Add(
                        $"{Prefix}  part {p + 1}/{outcome.Parts.Count} " +
                        $"role='{outcome.Parts[p].Role}' " +
                        $"shape={part.Shape} " +
                        $"edges={part.Outline.Count} " +
                        $"eaves={part.Outline.Count(e => e.DefinesSlope)} " +
                        $"eaveElevation={Num(part.EaveElevation)} " +
                        $"thicknessPerpendicular=" +
                        $"{Num(part.ThicknessPerpendicular)} " +
                        $"planArea={Num(part.PlanArea)} " +
                        $"openings={part.Openings.Count}");
                }
            }
            // The fallback count follows the same rule and is printed only from two roofs upward.
            if (outcome.Fallback.Count >= 2)
                lines.Add($"{Prefix}  fallback one roof per plane: " +
                    $"{outcome.Fallback.Count} roofs");
        }

        /// <summary>
        /// Shared by the per-geometry and combined lines, so both report the same shell fields in
        /// the same order.
        /// </summary>
        private static string ShellFields(RoofShellFacts shell) =>
            $"closed={shell.IsClosed} sealed={shell.IsSealed} " +
            $"winding={Winding(shell)} volume={Num(shell.SignedVolume)} " +
            $"areaResidual={Num(shell.AreaResidual)} " +
            $"components={shell.Components} openEdges={shell.OpenEdges} " +
            $"nonManifoldEdges={shell.NonManifoldEdges} " +
            $"inconsistentEdges={shell.InconsistentEdges}";

        private static string Header(Entity entity,
            int frontInstances, int backInstances,
            IReadOnlyList<(IGeometry Geometry, List<Face> Faces)> analysed)
        {
            // The box spans all vertices of the kept faces and prints as "none" when there are no
            // vertices at all.
            List<Vector3> vertices = analysed.SelectMany(
                a => a.Faces).SelectMany(f => f.Vertices).ToList();
            string bbox = vertices.Count == 0 ? "none" :
                $"({Num(vertices.Min(v => v.X))},{Num(vertices.Min(v => v.Y))}," +
                $"{Num(vertices.Min(v => v.Z))})-" +
                $"({Num(vertices.Max(v => v.X))},{Num(vertices.Max(v => v.Y))}," +
                $"{Num(vertices.Max(v => v.Z))})";
            return $"{Prefix}entity={entity.Id} " +
                $"name='{NameOnce(entity.Name)}' " +
                $"class={entity.IfcClassName} " +
                $"geometries={entity.Geometries.Count} " +
                $"skipped={entity.Geometries.Count - analysed.Count} " +
                $"front={frontInstances} back={backInstances} " +
                $"faces={analysed.Sum(a => a.Faces.Count)} bbox={bbox}";
        }

        /// <summary>
        /// An unsealed shell prints as open whatever Outward holds. A sealed shell with Outward of
        /// zero or below prints as reversed.
        /// </summary>
        private static string Winding(RoofShellFacts shell) =>
            !shell.IsSealed ? "open" :
            shell.Outward > 0 ? "outward" : "reversed";

        // Zero-safe fixed notation: invariant culture and no accidental
        // negative zero after millimetre rounding.
        private static string Num(double value) =>
            (Math.Abs(value) < 0.0005 ? 0d : value)
                .ToString("0.000", CultureInfo.InvariantCulture);
    }
}
