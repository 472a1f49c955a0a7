using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Tests.Import;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;
using Xunit;
using Wall = Autodesk.Revit.DB.Wall;

namespace Brimeto.Tests.Preview
{
    /// <summary>
    /// The preview dialog's selection as the add-in joins it: ImportSelectionBuilder reads the model, the view model
    /// groups it and takes the user's edits, and the dialog's ImportSelectionResult (built here the way
    /// SelectObjectsToImportDialog.BuildSelectionResult builds it, the window left out) is what the import follows.
    /// </summary>
    [Collection("Import")]
    public class ImportSelectionTests
    {
        [Fact]
        public void An_excluded_group_is_not_created_and_a_roof_set_to_mesh_becomes_a_direct_shape()
        {
            byte[] bytes = HouseModel.Write();
            var model = ImportSelectionBuilder.Build(bytes);

            // One row per entity with geometry: the building and the storeys have none.
            Assert.Equal(new[] { HouseModel.GroundWall, HouseModel.Door, HouseModel.Window, HouseModel.Slab, HouseModel.Box, HouseModel.UpperWall, HouseModel.Roof },
                model.Objects.Select(info => info.ElementId));

            // The category resolver TrbImporter.TryPreview gives the dialog.
            var viewModel = new SelectObjectsToImportViewModel(model.Objects, ifcClassName => RevitUtils.FindBuiltinCategory(ifcClassName) ?? BuiltInCategory.OST_GenericModel);
            Assert.Equal(new[] { "IfcWall (2)", "IfcDoor (1)", "IfcWindow (1)", "IfcSlab (1)", "IfcBuildingelementproxy (1)", "IfcRoof (1)" },
                viewModel.Groups.Select(group => group.Header));
            var roofs = viewModel.Groups.Single(group => group.DisplayName == "IfcRoof");
            Assert.Equal((BuiltInCategory.OST_Roofs, ImportShapeType.Native), (roofs.Category.Category, roofs.ShapeType.ShapeType));

            viewModel.Groups.Single(group => group.DisplayName == "IfcBuildingelementproxy").SelectionState = false;
            roofs.ShapeType = roofs.ShapeTypeOptions.Single(option => option.ShapeType == ImportShapeType.Mesh);

            Assert.Equal(6, viewModel.SelectedObjectCount);
            var selection = new ImportSelectionResult(
                viewModel.SelectedItems.Select(item => new ImportObjectSelection(item.ElementId, (long)item.SelectedCategory, item.SelectedShapeType, NativeShapeSupport.NativeClassFor(item.SelectedCategory))),
                model.Objects.Select(info => info.ElementId));
            Assert.False(selection.ShouldImport(HouseModel.Box));
            Assert.True(selection.IsForcedNonNative(HouseModel.Roof));

            var project = new RevitProject();
            var run = ImportRunner.Import(project, TempFiles.Write(bytes), new TestProgress(), selection);

            Assert.Null(run.Error);
            Assert.DoesNotContain(project.All<DirectShape>(), shape => shape.Name == "Crate");
            Assert.Empty(project.All<RoofBase>());
            Assert.Single(project.All<DirectShape>(), shape => shape.Name == "Gable roof");
            Assert.Equal(2, project.All<Wall>().Count(wall => wall.WallType.Kind == WallKind.Basic));
        }
    }
}
