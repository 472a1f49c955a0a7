/*
 * Tests the rules the import stands on: how a selection routes entities, how the memory guard
 * reports and releases low headroom, how mesh parts fold into their parent, when storey levels
 * move, and how a hosted door keeps its facing. Each fact builds a fresh RevitProject or Document
 * and drives the production classes directly or through ImportRunner. Two tests set shared static
 * state: ImportDiagnostics.Current and RevitImportSettings.SettingsPath. The "Import" collection
 * keeps xUnit from running these facts in parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using Brimeto.Valnotec.SolreLioToRevit.Application;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Tekla.Common.Geometry;
using Xunit;
using DomainFace = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face;
using DomainFacetedBRep = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.FacetedBRep;
using Floor = Autodesk.Revit.DB.Floor;

namespace Brimeto.Tests.Import
{
    /// <summary>The rules the import rests on: what the selection routes where, memory care, mesh routing, storey levels.</summary>
    [Collection("Import")]
    public class ImportRulesTests
    {
        [Fact]
        public void The_selection_routes_a_slab_forced_to_mesh_to_a_direct_shape_leaves_out_an_unticked_candidate_and_a_roof_not_chosen_native_becomes_a_family()
        {
            var project = new RevitProject();
            // Only the slab carries an explicit choice, forced to Generic Models as a mesh; the
            // second array lists the entities ticked for import. The test expects the crate to be
            // absent and the roof to be built as a family.
            var selection = new ImportSelectionResult(
                new[] { new ImportObjectSelection(HouseModel.Slab, ImportSelectionResult.GenericModelsCategoryId, ImportShapeType.Mesh) },
                new[] { HouseModel.Slab, HouseModel.Box });

            var run = ImportRunner.Import(project, TempFiles.Write(HouseModel.Write()), new TestProgress(), selection);

            Assert.Equal(Status.Succeeded, run.Status);
            Assert.Empty(project.All<Floor>());
            Assert.Single(project.All<DirectShape>(), s => s.Name == "Ground slab");
            Assert.DoesNotContain(project.All<Element>(), e => e.Name.Contains("Crate"));
            // A roof is a system category no family can take, so its family falls back to Generic Models.
            Assert.Empty(project.All<RoofBase>());
            Assert.Single(project.All<FamilyInstance>(), i => i.Symbol.Family.Name == "Gable roof" && i.Category.BuiltInCategory == BuiltInCategory.OST_GenericModel);
            // Exactly one fallback is expected, so no element other than the roof may lose its
            // category in this run.
            Assert.Equal(1, run.Diagnostics.CategoryFallbacks);
        }

        /// <summary>
        /// A fake memory reader whose snapshot varies only in headroom and Known, and which counts
        /// reads so the test can see when the guard reads a second time.
        /// </summary>
        private sealed class Memory : ISystemMemoryReader
        {
            public long HeadroomMb { get; set; }

            public bool Known { get; set; } = true;

            public int Reads { get; private set; }

            public MemorySnapshot Read()
            {
                Reads++;
                // The first argument turns megabytes into bytes, so 4096 MB becomes 4096 × 2^20
                // bytes; the other figures stay fixed.
                return new MemorySnapshot(HeadroomMb << 20, 16L << 30, 90, 1L << 30, 1L << 30, 1L << 29, Known);
            }
        }

        [Fact]
        public void Low_memory_is_reported_once_and_released_again_only_a_gigabyte_lower_and_thirty_seconds_later()
        {
            var memory = new Memory { HeadroomMb = 4096 };
            var now = new DateTime(2025, 1, 1);
            // The clock lambda captures the local now, so reassigning now moves the guard's time
            // without waiting.
            var guard = new ImportMemoryGuard(memory, () => now);
            // Current is static; the finally block clears it so later tests do not inherit these
            // diagnostics.
            var diagnostics = ImportDiagnostics.Current = new ImportDiagnostics();
            try
            {
                // A release reads the figures a second time.
                int ReadsOf(Action check) { int before = memory.Reads; check(); return memory.Reads - before; }

                // At 4096 MB of headroom the guard reads once and reports nothing.
                Assert.Equal(1, ReadsOf(() => guard.Check("plenty")));
                Assert.False(diagnostics.LowMemoryReached);

                memory.HeadroomMb = 1500;
                // At 1500 MB the first low state is reported, and the release read makes two
                // reads.
                Assert.Equal(2, ReadsOf(() => guard.Check("first low")));
                Assert.True(diagnostics.LowMemoryReached);

                memory.HeadroomMb = 400;
                // 400 MB is 1100 MB below the last report, but no time has passed, so there is
                // only one read.
                Assert.Equal(1, ReadsOf(() => guard.Check("a gigabyte lower, too soon")));
                now = now.AddSeconds(31);
                // After 31 seconds the same 1100 MB drop is reported again.
                Assert.Equal(2, ReadsOf(() => guard.Check("a gigabyte lower, later")));
                now = now.AddSeconds(31);
                // A further 31 seconds at an unchanged 400 MB is not lower, so there is one read.
                Assert.Equal(1, ReadsOf(() => guard.Check("later, not lower")));

                memory.Known = false;
                memory.HeadroomMb = 0;
                // With Known false, even zero headroom triggers no report.
                Assert.Equal(1, ReadsOf(() => guard.Check("unknown commit")));
            }
            finally
            {
                ImportDiagnostics.Current = null;
            }
        }

        /// <summary>
        /// Builds an entity with one unit-square faceted BRep at identity placement, translated to
        /// (x, 0, 0), with the given children.
        /// </summary>
        private static Entity Part(int id, string name, string ifcClass, double x, params IElement[] children)
        {
            var square = new DomainFace(new List<Vector3> { new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0) }, new List<FaceHole>());
            var geometry = new List<IGeometry> { new DomainFacetedBRep(AffineTransform3.Identity, GeometryType.FacetedBRep, Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material.GetDefault(), "0", new AxisAlignedBox3(new Vector3(0, 0, 0), new Vector3(1, 1, 0)), 1, new List<DomainFace> { square }) };
            return new Entity(id, name, ifcClass, null, new AffineTransform3(UnitVector3.UnitX, UnitVector3.UnitY, UnitVector3.UnitZ, new Vector3(x, 0, 0)),
                new Dictionary<string, IPropertySet>(), children.ToList(), geometry);
        }

        [Fact]
        public void Furniture_and_proxies_go_to_meshes_and_a_folded_group_keeps_its_parts_where_they_stood()
        {
            Assert.Equal(GeometryImportMode.SmoothEdges, GeometryRoutingPolicy.DefaultImportModeFor("IfcFurniture"));
            Assert.Equal(GeometryImportMode.SmoothEdges, GeometryRoutingPolicy.DefaultImportModeFor(GeometryRoutingPolicy.ProxyIfcClass));
            Assert.Equal(GeometryImportMode.Freeform, GeometryRoutingPolicy.DefaultImportModeFor("IFCCOLUMN"));
            // Two furniture classes against one beam give furniture; with one of each, the proxy
            // class stays.
            Assert.Equal("IFCFURNITURE", GeometryRoutingPolicy.FamilyIfcClassFor(GeometryRoutingPolicy.ProxyIfcClass, new[] { "IFCFURNITURE", "IFCFURNITURE", "IFCBEAM" }));
            Assert.Equal(GeometryRoutingPolicy.ProxyIfcClass, GeometryRoutingPolicy.FamilyIfcClassFor(GeometryRoutingPolicy.ProxyIfcClass, new[] { "IFCFURNITURE", "IFCBEAM" }));

            // A table at x 10 with a leg at x 12 and a lamp (not foldable) beside it.
            var lamp = Part(3, "Lamp", "IFCLIGHTFIXTURE", 15);
            // The leg is a child of the table at x 12; after folding, its placement is relative to
            // the table at x 10.
            var table = Part(1, "Table", "IFCFURNITURE", 10, Part(2, "Leg", "IFCFURNITURE", 12), lamp);
            var resolver = new SelectionShapeTypeResolver(ImportSelectionResult.All);

            // The predicate decides for each part whether it uses a mesh under the all-selected
            // resolver; only parts that pass are absorbed.
            var fold = MeshFolding.Fold(table, part => resolver.ShapeTypeFor(part.Id, part.IfcClassName).UsesMesh());

            // The leg is the only absorbed node; its geometry joins the table's own, giving the
            // two furniture classes below.
            Assert.Equal(1, fold.AbsorbedNodes);
            Assert.Equal(new[] { "IFCFURNITURE", "IFCFURNITURE" }, fold.GeometryIfcClasses);
            Assert.Equal(new IElement[] { lamp }, fold.Entity.Children);
            // The leg's shape is now placed in the table's frame: 2 ft along from the table's origin.
            Assert.Equal(new Vector3(2, 0, 0), fold.Entity.Geometries[1].LocalPlacement.Origin);
        }

        [Fact]
        public void A_storey_level_moves_to_the_written_storey_height_but_not_while_elements_stand_on_it_nor_in_single_level_mode()
        {
            // Only the second storey carries an IfcBuildingStorey set, with an elevation of 3000.
            var storeys = new List<IElement>
            {
                new Entity(1, "Ground", "IFCBUILDINGSTOREY", null, AffineTransform3.Identity, new Dictionary<string, IPropertySet>(), new List<IElement>(), new List<IGeometry>()),
                new Entity(2, "First", "IFCBUILDINGSTOREY", null, AffineTransform3.Identity,
                    new Dictionary<string, IPropertySet> { ["IfcBuildingStorey"] = new StoreySet() }, new List<IElement>(), new List<IGeometry>()),
            };
            (RevitProject Project, RevitImportSettings Settings) Project(LevelAssignmentMode mode)
            {
                var project = new RevitProject();
                // Each project gets its own temp settings file, so Load never reads settings left
                // behind by another run.
                RevitImportSettings.SettingsPath = Path.Combine(Path.GetTempPath(), $"import-settings-{Guid.NewGuid():N}.json");
                var settings = RevitImportSettings.Load(project.Document);
                settings.LevelAssignmentMode = mode;
                // Settings must resolve before StoreyLevelAdjuster.Apply uses them.
                Assert.True(settings.TryResolve(out _));
                return (project, settings);
            }

            var (moved, settings) = Project(LevelAssignmentMode.ByElevation);
            StoreyLevelAdjuster.Apply(moved.Document, settings, storeys);
            // 3000 mm is 3000 / 304.8 ≈ 9.8425 ft.
            Assert.Equal(3000 / 304.8, moved.Level1.Elevation, 9);

            var (inUse, inUseSettings) = Project(LevelAssignmentMode.ByElevation);
            // A furniture instance standing on Level1 holds that level at its starting elevation
            // of 10.
            inUse.Document.Add(new FamilyInstance { LevelId = inUse.Level1.Id, Category = inUse.Document.Settings.Categories[BuiltInCategory.OST_Furniture] });
            StoreyLevelAdjuster.Apply(inUse.Document, inUseSettings, storeys);
            Assert.Equal(10, inUse.Level1.Elevation);

            var (single, singleSettings) = Project(LevelAssignmentMode.SingleLevel);
            StoreyLevelAdjuster.Apply(single.Document, singleSettings, storeys);
            // In single-level mode, the written storey elevation is ignored.
            Assert.Equal(10, single.Level1.Elevation);
        }

        /// <summary>
        /// Supplies the storey elevation 3000 as a length measure; the test above reads it as
        /// millimetres.
        /// </summary>
        private sealed class StoreySet : IPropertySet
        {
            public string Name => "IfcBuildingStorey";

            public IEnumerable<Property> Properties => new Property[] { new PropertyLengthMeasure("Elevation", 3000) };
        }

        [Fact]
        public void A_hosted_instance_whose_axes_already_face_along_the_opening_keeps_its_facing()
        {
            var document = new Document("Office.rvt");
            using var transaction = new Transaction(document, "Place");
            transaction.Start();
            Level level = document.Add(new Level { Name = "Level 1" });
            WallType wallType = document.Add(new WallType { Name = "Generic" });
            // The wall runs from x 10 back to the origin, the reverse of the opening frame given
            // below.
            Autodesk.Revit.DB.Wall wall = Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(10, 0, 0), XYZ.Zero), wallType.Id, level.Id, 10, 0, false, false);
            FamilySymbol symbol = document.Add(new FamilySymbol { Name = "Door" });
            symbol.Activate();
            FamilyInstance door = document.Create.NewFamilyInstance(new XYZ(5, 0, 0), symbol, wall, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // The host runs the other way, so the door faces -Y; flipped, it faces +Y and reports FacingFlipped.
            door.flipFacing();

            // The frame runs from the origin to x 10, so the flipped door's facing (+Y) and hand
            // (+X) already match it.
            var orientation = Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository.HostedInstanceOrientation.Normalize(
                document, door, Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.HostedOpeningFrame.For(Vector3.Zero, new Vector3(10, 0, 0)));
            // Normalize runs inside the open transaction, which is committed only afterwards.
            transaction.Commit();

            // Keep is true and both axes are unchanged, so Normalize flipped nothing.
            Assert.True(orientation.Keep);
            Assert.Equal(1, door.FacingOrientation.Y, 9);
            Assert.Equal(1, door.HandOrientation.X, 9);
        }
    }
}
