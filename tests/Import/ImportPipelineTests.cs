using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Xunit;
using Wall = Autodesk.Revit.DB.Wall;
using Floor = Autodesk.Revit.DB.Floor;

namespace Brimeto.Tests.Import
{
    /// <summary>
    /// The import as the add-in joins it (TrbImporter.ExecuteImport): the provider from
    /// ServiceContainer, the source read, the storeys matched to the levels, every entity
    /// processed, and the outcome resolved from the status.
    /// </summary>
    [Collection("Import")]
    public class ImportPipelineTests
    {
        [Fact]
        public void A_two_storey_house_becomes_levels_walls_with_their_door_and_window_a_floor_a_roof_and_a_direct_shape()
        {
            var project = new RevitProject();
            string trb = TempFiles.Write(HouseModel.Write());

            var run = ImportRunner.Import(project, trb, new TestProgress(), HouseModel.Selection());

            Assert.Null(run.Error);
            Assert.Equal(Status.Succeeded, run.Status);
            Assert.Equal(ImportOutcome.Succeeded, run.Outcome);
            // Ten source elements; the door and window take a second step, the end of the run one more.
            Assert.Equal(10, run.Processed);
            Assert.Equal(run.Progress.Total, run.Progress.Progress);

            // The second level now stands at the first floor's written elevation (3 m).
            Assert.Equal(3000 / 304.8, project.Level1.Elevation, 6);

            var walls = project.All<Wall>().Where(w => w.WallType.Kind == WallKind.Basic).ToList();
            Assert.Equal(2, walls.Count);
            var groundWall = walls.Single(w => w.LevelId == project.Level0.Id);
            Assert.Equal(6 / 0.3048, ((LocationCurve)groundWall.Location).Curve.Length, 3);
            Assert.Equal("Ground wall", groundWall.LookupParameter(EntityProductInformationParameters.Name)?.AsString());
            var inserts = project.All<FamilyInstance>().Where(i => i.Host == groundWall).ToList();
            var door = Assert.Single(inserts, i => i.Category.BuiltInCategory == BuiltInCategory.OST_Doors);
            // The door's category comes from its family document; the binding holds the project's.
            Assert.Equal("Front door", door.LookupParameter(EntityProductInformationParameters.Name)?.AsString());
            Assert.Single(inserts, i => i.Category.BuiltInCategory == BuiltInCategory.OST_Windows);

            var floor = Assert.Single(project.All<Floor>());
            Assert.Equal(project.Level0.Id, floor.LevelId);
            // 6 x 4 m less the 1 x 1 m opening.
            var slab = (Solid)floor.get_Geometry(new Options()).Single();
            Assert.Equal(23 / (0.3048 * 0.3048), slab.Faces.OfType<PlanarFace>().Single(f => f.FaceNormal.Z > 0.99).Area, 3);
            var roof = Assert.Single(project.All<RoofBase>());
            Assert.Equal(project.Level1.Id, roof.LevelId);
            var crate = Assert.Single(project.All<DirectShape>(), s => s.Name == "Crate");
            Assert.Equal(BuiltInCategory.OST_GenericModel, crate.Category.BuiltInCategory);
        }

        [Fact]
        public void A_run_cancelled_after_the_first_wall_keeps_that_wall_places_no_opening_and_ends_cancelled()
        {
            var project = new RevitProject();

            // The building, the ground storey and its wall are three steps; the cancel is seen before the next element.
            var run = ImportRunner.Import(project, TempFiles.Write(HouseModel.Write()), new TestProgress(cancelAt: 3), HouseModel.Selection());

            Assert.Equal(Status.Cancelled, run.Status);
            Assert.True(run.Incomplete);
            Assert.Equal((ImportOutcome.Cancelled, ImportErrorType.UserCancelled), (run.Outcome, run.ErrorType));
            Assert.Single(project.All<Wall>(), w => w.WallType.Kind == WallKind.Basic);
            Assert.Empty(project.All<FamilyInstance>());
            Assert.Empty(project.All<Floor>());
        }

        [Fact]
        public void A_file_that_is_no_model_fails_the_import_as_a_parse_failure_with_nothing_built()
        {
            var project = new RevitProject();

            var run = ImportRunner.Import(project, TempFiles.Write(new byte[] { 1, 2, 3, 4 }), new TestProgress());

            Assert.IsType<InvalidDataException>(run.Error);
            Assert.Equal(Status.ErrorOccurred, run.Status);
            Assert.Equal((ImportOutcome.Failed, ImportErrorType.TrbParseFailed), (run.Outcome, run.ErrorType));
            Assert.Empty(project.All<Wall>());
        }
    }
}
