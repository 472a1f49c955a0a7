/*
 * Builds small hand-made models and runs each through one import processor, then checks the
 * geometry or decision it derives. The tests cover walls with a door, a slab with a hole, a gable
 * roof, a curtain wall from panels and bars, a window sill from a property, a storey-to-level
 * move, a circle fit, a stepped wall head and swept-disk unit conversion. No state is shared
 * between tests, so they can run in any order. Expected values come from the input numbers, traced
 * in the comments at each assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Topology;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using Brimeto.Valnotec.SolreLioToRevit.Data.Converters;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Xunit;
using static Brimeto.Tests.Domain.DomainModels;

namespace Brimeto.Tests.Domain
{
    /// <summary>One small model through each family of the import's processors.</summary>
    public class ProcessorTests
    {
        [Fact]
        public void A_wall_band_with_a_door_opening_becomes_one_wall_carrying_the_door_hole()
        {
            // 4 ft long, 0.5 ft thick, 3 ft high, a door 1 ft wide and 2.2 ft high in the middle.
            double l = 4, t = 0.5, h = 3, a = 1.5, b = 2.5, d = 2.2;
            // The faces form a closed band from y = 0 to t: the top, two bottom pieces on either
            // side of the door gap from a to b, front and back faces notched up to d, two end
            // caps, the two jambs and the door head at height d.
            var faces = new List<Face>
            {
                Face((0, 0, h), (l, 0, h), (l, t, h), (0, t, h)),
                Face((0, 0, 0), (0, t, 0), (a, t, 0), (a, 0, 0)),
                Face((b, 0, 0), (b, t, 0), (l, t, 0), (l, 0, 0)),
                Face((0, 0, 0), (a, 0, 0), (a, 0, d), (b, 0, d), (b, 0, 0), (l, 0, 0), (l, 0, h), (0, 0, h)),
                Face((0, t, 0), (0, t, h), (l, t, h), (l, t, 0), (b, t, 0), (b, t, d), (a, t, d), (a, t, 0)),
                Face((0, 0, 0), (0, 0, h), (0, t, h), (0, t, 0)),
                Face((l, 0, 0), (l, t, 0), (l, t, h), (l, 0, h)),
                Face((a, 0, 0), (a, t, 0), (a, t, d), (a, 0, d)),
                Face((b, 0, 0), (b, 0, d), (b, t, d), (b, t, 0)),
                Face((a, 0, d), (a, t, d), (b, t, d), (b, 0, d)),
            };

            var wall = Assert.Single(WallProcessor.ExtractWallProperties(faces, faces));

            // Start and End sit on the wall's centre line, half the thickness in from the front
            // (0.5 / 2 = 0.25), at the base z = 0.
            Assert.Equal(new Vector3(0, 0.25, 0), wall.Start);
            Assert.Equal(new Vector3(4, 0.25, 0), wall.End);
            Assert.Equal(0.5, wall.Thickness, 6);
            Assert.Equal(3, wall.Height, 6);
            var door = Assert.Single(wall.DoorHoles);
            // The door spans x from 1.5 to 2.5, so the centroid is at (1.5 + 2.5) / 2 = 2, and its
            // highest boundary point is the head at d = 2.2.
            Assert.Equal(2, door.FrontCentroid.X, 6);
            Assert.Equal(2.2, door.FrontBoundary.Max(p => p.Z), 6);
        }

        [Fact]
        public void A_floor_outline_with_a_hole_becomes_one_slab_with_that_hole()
        {
            double x = 6, y = 4, t = 0.3;
            // The top face runs counter-clockwise seen from above and its hole runs clockwise; the
            // bottom is wound the other way round. The four faces at x, y 2..3 and 1..2 line the
            // hole through the slab.
            var faces = new List<Face>
            {
                WithHole(Face((0, 0, t), (x, 0, t), (x, y, t), (0, y, t)), (2, 1, t), (2, 2, t), (3, 2, t), (3, 1, t)),
                WithHole(Face((0, 0, 0), (0, y, 0), (x, y, 0), (x, 0, 0)), (2, 1, 0), (3, 1, 0), (3, 2, 0), (2, 2, 0)),
                Face((0, 0, 0), (x, 0, 0), (x, 0, t), (0, 0, t)),
                Face((0, y, 0), (0, y, t), (x, y, t), (x, y, 0)),
                Face((0, 0, 0), (0, 0, t), (0, y, t), (0, y, 0)),
                Face((x, 0, 0), (x, y, 0), (x, y, t), (x, 0, t)),
                Face((2, 1, 0), (2, 1, t), (3, 1, t), (3, 1, 0)),
                Face((3, 1, 0), (3, 1, t), (3, 2, t), (3, 2, 0)),
                Face((3, 2, 0), (3, 2, t), (2, 2, t), (2, 2, 0)),
                Face((2, 2, 0), (2, 2, t), (2, 1, t), (2, 1, 0)),
            };

            var slab = Assert.Single(FloorProcessor.ExtractFloorSegments(faces));

            Assert.Equal(0.3, slab.Thickness, 6);
            // The outline is the plain 6 x 4 rectangle, so exactly four corners are expected.
            Assert.Equal(4, slab.Boundary.Count);
            var hole = Assert.Single(slab.Holes);
            // Only the distinct corner coordinates are compared, so the order and start point of
            // the hole's corners do not matter.
            Assert.Equal(new[] { 2.0, 3.0 }, hole.Select(p => p.X).Distinct().OrderBy(v => v));
            Assert.Equal(new[] { 1.0, 2.0 }, hole.Select(p => p.Y).Distinct().OrderBy(v => v));
        }

        [Fact]
        public void A_pitched_roof_of_even_thickness_becomes_a_footprint_roof_with_two_sloped_eaves()
        {
            // A 30 degree gable over 10 x 8 ft, 0.5 ft thick square to its slopes, eaves at 10 ft.
            double w = 8, s = 5, z0 = 10, pitch = 30 * Math.PI / 180;
            // zr is the ridge height, 10 + 5 tan 30° ≈ 12.887. dz ≈ 0.577 is the vertical drop
            // that gives a 0.5 thickness measured square to a 30° slope, since 0.5 / cos 30° ≈
            // 0.577.
            double zr = z0 + s * Math.Tan(pitch), dz = 0.5 / Math.Cos(pitch);
            var faces = new List<Face>
            {
                Face((0, 0, z0), (s, 0, zr), (s, w, zr), (0, w, z0)),
                Face((s, 0, zr), (2 * s, 0, z0), (2 * s, w, z0), (s, w, zr)),
                Face((0, 0, z0 - dz), (0, w, z0 - dz), (s, w, zr - dz), (s, 0, zr - dz)),
                Face((s, 0, zr - dz), (s, w, zr - dz), (2 * s, w, z0 - dz), (2 * s, 0, z0 - dz)),
                Face((0, 0, z0 - dz), (0, 0, z0), (0, w, z0), (0, w, z0 - dz)),
                Face((2 * s, 0, z0 - dz), (2 * s, w, z0 - dz), (2 * s, w, z0), (2 * s, 0, z0)),
                Face((0, 0, z0 - dz), (s, 0, zr - dz), (2 * s, 0, z0 - dz), (2 * s, 0, z0), (s, 0, zr), (0, 0, z0)),
                Face((0, w, z0 - dz), (0, w, z0), (s, w, zr), (2 * s, w, z0), (2 * s, w, z0 - dz), (s, w, zr - dz)),
            };

            var plan = RoofSource.Analyze(faces).Plan;

            Assert.NotNull(plan);
            // The eave elevation is the top surface at the eaves (z0 = 10), not the underside at
            // z0 - dz.
            Assert.Equal(10, plan.EaveElevation, 6);
            Assert.Equal(0.5, plan.ThicknessPerpendicular, 6);
            // Only the two eave edges at x = 0 and x = 10 define a slope; the gable edges at y = 0
            // and y = w do not. Each eave runs the full depth w = 8 with slope tan 30° ≈ 0.577.
            var eaves = plan.Outline.Where(e => e.DefinesSlope).ToList();
            Assert.Equal(2, eaves.Count);
            Assert.All(eaves, e => Assert.Equal(Math.Tan(pitch), e.Slope, 6));
            Assert.All(eaves, e => Assert.Equal(8, e.Length, 6));
        }

        [Fact]
        public void A_curtain_wall_of_panels_and_bars_becomes_one_segment_with_its_mullion()
        {
            var glass = new Material(1, "Glass", System.Drawing.Color.FromArgb(80, 200, 220, 255), null, null, 0, 0);
            var frame = new Material(2, "Aluminium", System.Drawing.Color.Gray, null, null, 0, 0);
            // Part turns a solid box into the face-vertex lists that a curtain-wall part carries.
            CurtainWallPart Part(int id, CurtainWallPartKind kind, Material material, double x0, double y0, double z0, double x1, double y1, double z1) =>
                new(id, kind, Box(x0, y0, z0, x1, y1, z1).Select(f => (IReadOnlyList<Vector3>)f.Vertices).ToList(), material);
            // The glass panels sit in a 0.02-thick plane between bars 0.2 deep. There are posts at
            // x 0..0.1, 1.95..2.05 and 3.9..4, and rails at z 0..0.1 and 2.9..3.
            var parts = new List<CurtainWallPart>
            {
                Part(1, CurtainWallPartKind.Panel, glass, 0.1, -0.01, 0.1, 1.95, 0.01, 2.9),
                Part(2, CurtainWallPartKind.Panel, glass, 2.05, -0.01, 0.1, 3.9, 0.01, 2.9),
                Part(3, CurtainWallPartKind.Bar, frame, 0, -0.1, 0, 0.1, 0.1, 3),
                Part(4, CurtainWallPartKind.Bar, frame, 1.95, -0.1, 0, 2.05, 0.1, 3),
                Part(5, CurtainWallPartKind.Bar, frame, 3.9, -0.1, 0, 4, 0.1, 3),
                Part(6, CurtainWallPartKind.Bar, frame, 0.1, -0.1, 0, 3.9, 0.1, 0.1),
                Part(7, CurtainWallPartKind.Bar, frame, 0.1, -0.1, 2.9, 3.9, 0.1, 3),
            };

            Assert.True(IfcCurtainWallDeriver.TryDerive(parts, out var derivation, out string refusal), refusal);

            var segment = Assert.Single(derivation.Geometry.CurtainWallSegments);
            // The overall frame spans x 0..4 and z 0..3, which gives length 4 and height 3.
            Assert.Equal(4, segment.Start.DistanceTo(segment.End), 6);
            Assert.Equal(3, segment.Height, 6);
            // Only the middle post at (1.95 + 2.05) / 2 = 2 counts as a mullion; the two end posts
            // do not. All seven parts are reported as used.
            var post = Assert.Single(derivation.Geometry.MullionPosts);
            Assert.Equal(2, post.Position.X, 6);
            Assert.Equal(7, derivation.UsedPartIds.Count);
        }

        [Fact]
        public void A_window_takes_the_sill_height_written_on_it()
        {
            var reading = WindowSillHeightReader.Read(Properties("Pset_WindowCommon", new PropertyStringValue("Sill Height", "900 mm")));

            // The opening's own bottom is 5 above the wall base, but the sill is still taken from
            // the property, not from the opening geometry.
            var sill = WindowSillResolver.Resolve(reading, hasOpening: true, openingBottomZ: 5, wallBaseZ: 0, openingHeight: 4, wallHeight: 10);

            Assert.Equal(SillHeightSource.Property, sill.Source);
            // 900 mm is 900 / 304.8 ≈ 2.953 ft.
            Assert.Equal(900 / 304.8, sill.Feet, 9);
            Assert.Empty(sill.Warnings);
        }

        [Fact]
        public void A_wall_stack_moves_to_the_level_of_the_storey_written_above_the_import_level()
        {
            // Ground carries no elevation property, while First carries an elevation of 3000.
            var ground = Entity(2, "Ground", "IFCBUILDINGSTOREY", 0, new());
            var first = Entity(3, "First", "IFCBUILDINGSTOREY", 0, Properties("IfcBuildingStorey", new PropertyLengthMeasure("Elevation", 3000)));
            var building = Entity(1, "Building", "IFCBUILDING", 0, new(), ground, first);
            var level0 = new LevelCandidate(10, "Level 0", 0);
            var level1 = new LevelCandidate(11, "Level 1", 10);

            var storeys = StoreyScan.Find(new[] { building });
            // Level 0 is the import level. First at 3000 mm ≈ 9.843 ft is about 48 mm below Level
            // 1 at 10 ft, which is within the 100 mm tolerance, so the stack moves there.
            var decision = StoreyLevelRule.Decide(storeys, new[] { level0, level1 }, level0, toleranceMm: 100);

            // Storeys come back in the order the building lists them as children.
            Assert.Equal(new[] { "Ground", "First" }, storeys.Select(s => s.Name));
            Assert.Equal(StoreyLevelOutcome.Move, decision.Outcome);
            Assert.Equal(level1, decision.Level);
            Assert.Equal(3000 / 304.8, decision.Storey.ElevationFeet, 9);
        }

        [Fact]
        public void An_arc_faceted_far_from_the_model_origin_fits_its_own_circle()
        {
            // There are eight points at angles 0 to 0.7 rad, which is only about 40° of a circle
            // with radius 4 centred at (503, 498). This puts the fit's conditioning under test far
            // from the origin.
            var points = Enumerable.Range(0, 8).Select(i => 0.1 * i)
                .Select(a => new Vector2(503 + 4 * Math.Cos(a), 498 + 4 * Math.Sin(a))).ToList();

            (Vector2 center, double radius) = Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry.ArcFitting.FitCircleLeastSquares(points);

            Assert.Equal(4, radius, 3);
            Assert.Equal(503, center.X, 3);
            Assert.Equal(498, center.Y, 3);
        }

        [Fact]
        public void A_wall_head_stepping_up_just_past_its_end_keeps_the_height_inside_the_span()
        {
            // The head stays at height 3 up to x = 3.998 and steps to 5 by 4.002. Straight
            // interpolation would give (3 + 5) / 2 = 4 at the span end x = 4.
            var head = new[] { new Vector2(0, 3), new Vector2(3.998, 3), new Vector2(4.002, 5), new Vector2(6, 5) };

            var shape = WallProfileOutline.Build(head, null, 0, 4, 0, 5);

            Assert.NotNull(shape);
            // Among the corners at the span end x = 4, none may rise above 3.
            Assert.Equal(3, shape.Corners.Where(c => Math.Abs(c.X - 4) < 1e-9).Max(c => c.Y), 9);
        }

        [Fact]
        public void A_swept_disk_takes_its_wire_to_feet_with_its_radius()
        {
            var wire = new Wire(new Edge[]
            {
                new EdgeLineSegment3(new Segment3(new Vector3(0, 0, 0), new Vector3(2, 0, 0))),
                new EdgePolyLineSegment3(new[] { new Vector3(2, 0, 0), new Vector3(2, 1, 0) }),
            });

            // Both the line edge and the polyline edge must keep their edge type while their
            // coordinates are converted.
            var disk = Assert.Single(new[] { new Tekla.Common.Geometry.Shapes.SweptDiskSolid(wire, 0.05) }.SweptDiskSolidsToRevitLength());

            // The expected values divide by 0.3048. The radius 0.05 becomes ≈ 0.164, the line end
            // 2 becomes ≈ 6.562 and the polyline end y = 1 becomes ≈ 3.281.
            Assert.Equal(0.05 / 0.3048, disk.Radius, 9);
            var line = Assert.IsType<EdgeLineSegment3>(disk.Wire.Edges[0]);
            Assert.Equal(2 / 0.3048, line.Segment.PositiveEnd.X, 9);
            var polyLine = Assert.IsType<EdgePolyLineSegment3>(disk.Wire.Edges[1]);
            Assert.Equal(1 / 0.3048, polyLine.Vertices[1].Y, 9);
        }
    }
}
