/*
 * Tests the outliner panel on fresh PanelModel projects. OutlinerHandler builds rows from the
 * document, and OutlinerViewModel groups them by category or by level and filters them by search
 * text. Other tests select every instance of a type and run the context-menu rename, erase and
 * family edit, which are private static methods of OutlinerContextMenuHandler reached by
 * reflection through ContextOperation. The last test checks OutlinerFilterMatcher's per-dimension
 * rule. Dialogs are observed through the static TaskDialog.Shown list and answered through
 * TaskDialog.Answer.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services;
using Xunit;

namespace Brimeto.Tests.Panel
{
    [Collection("Panel")]
    public class OutlinerTests
    {
        /// <summary>
        /// Starts at the handler's data pipeline: Execute hands the same rows to the panel only
        /// through a WPF Dispatcher, which the test host does not have.
        /// </summary>
        [Fact]
        public void The_outliner_tree_groups_the_document_by_category_and_by_level_and_searches_it()
        {
            var model = new PanelModel();
            WallType wallType = model.Document.Add(new WallType { Name = "Generic - 200mm", FamilyName = "Basic Wall" });
            FloorType floorType = model.Document.Add(new FloorType { Name = "Slab 250", FamilyName = "Floor" });
            // Level 1 is listed twice, so two walls are placed on Level 1 and one on Level 2.
            foreach (Level level in new[] { model.Level1, model.Level1, model.Level2 })
                model.Document.Add(new Wall { Category = model.Category(BuiltInCategory.OST_Walls), TypeId = wallType.Id, LevelId = level.Id });
            model.Document.Add(new Floor { Category = model.Category(BuiltInCategory.OST_Floors), TypeId = floorType.Id, LevelId = model.Level1.Id });
            List<OutlinerItemModel> rows = OutlinerHandler.BuildOutlinerData(model.Document, model.View);
            var outliner = new OutlinerViewModel { GroupingMode = OutlinerGroupingMode.Category };

            // The first load is treated as a document switch. The reload after changing
            // GroupingMode passes false and regroups the same rows.
            outliner.OnOutlinerLoaded(rows, isDocumentSwitch: true);
            var byCategory = outliner.Nodes.OfType<OutlinerGroupViewModel>().ToDictionary(g => g.GroupName, g => g.TotalInstances);
            outliner.GroupingMode = OutlinerGroupingMode.Level;
            outliner.OnOutlinerLoaded(rows, isDocumentSwitch: false);
            var byLevel = outliner.Nodes.OfType<OutlinerGroupViewModel>().ToDictionary(g => g.GroupName, g => g.TotalInstances);
            // Only the wall type name "Generic - 200mm" contains "200mm", so the search leaves
            // exactly the three walls.
            outliner.SearchText = "200mm";
            var found = outliner.Nodes.OfType<OutlinerGroupViewModel>().SelectMany(g => g.Instances).ToList();

            // Each row has a distinct ElementId, so no element is listed twice in the data.
            Assert.Equal(rows.Count, rows.Select(r => r.ElementId).Distinct().Count());
            Assert.Contains(rows, r => (r.Category, r.FamilyName, r.TypeName) == ("Floors", "Floor", "Slab 250"));
            // The model's two chairs and door join the three walls and one floor here: Doors 1,
            // Floors 1, Furniture 2, Walls 3.
            Assert.Equal(new Dictionary<string, int> { ["Doors"] = 1, ["Floors"] = 1, ["Furniture"] = 2, ["Walls"] = 3 }, byCategory);
            // Level 1 holds two walls, the floor, a chair and the door, giving 5. Level 2 holds
            // one wall and one chair, giving 2.
            Assert.Equal(new Dictionary<string, int> { ["Level 1"] = 5, ["Level 2"] = 2 }, byLevel);
            Assert.Equal(3, found.Count);
            Assert.All(found, i => Assert.Equal(("Basic Wall", "Generic - 200mm"), (i.FamilyName, i.TypeName)));
        }

        [Fact]
        public void A_type_row_selects_every_instance_of_the_type_in_the_host()
        {
            var model = new PanelModel();

            // ElementId 0 with a TypeName makes this a type row. "chair" matches the type Chair
            // regardless of case, and both chair instances are selected in placement order.
            new OutlinerSelectionHandler { ElementId = 0, TypeName = "chair" }.Execute(model.Ui);

            Assert.Equal(new[] { model.ChairOnLevel1.Id, model.ChairOnLevel2.Id }, model.Ui.ActiveUIDocument.Selection.GetElementIds());
        }

        [Fact]
        public void A_level_is_renamed_from_the_context_menu()
        {
            var model = new PanelModel();

            // The level is found as "level 2" although it is named Level 2, so the lookup ignores
            // case.
            ContextOperation("ExecuteRenameLevel", model.Document, "level 2", "Roof");

            Assert.Equal("Roof", model.Level2.Name);
        }

        [Fact]
        public void A_name_another_level_has_is_refused_and_the_level_keeps_its_name()
        {
            var model = new PanelModel();
            int shown = TaskDialog.Shown.Count;

            // Level 1 already exists, so the rename is refused and the dialog text names the
            // clashing name.
            ContextOperation("ExecuteRenameLevel", model.Document, "Level 2", "Level 1");

            Assert.Equal("Level 2", model.Level2.Name);
            Assert.Contains(TaskDialog.Shown.Skip(shown), d => d.Text.Contains("Level 1"));
        }

        [Fact]
        public void Deleting_a_type_from_the_context_menu_erases_its_instances_once_the_user_confirms()
        {
            var model = new PanelModel();
            // Answer makes the erase confirmation return Yes. It is static, so it is cleared in
            // finally to keep the answer from reaching later tests.
            TaskDialog.Answer = _ => TaskDialogResult.Yes;
            try
            {
                // Erasing the Chair type removes both chair instances, while the door, of another
                // type, stays.
                ContextOperation("ExecuteErase", model.Document, null, "Chair", 0L, null);
            }
            finally
            {
                TaskDialog.Answer = null;
            }

            Assert.Null(model.Document.GetElement(model.ChairOnLevel1.Id));
            Assert.Null(model.Document.GetElement(model.ChairOnLevel2.Id));
            Assert.NotNull(model.Document.GetElement(model.DoorOnLevel1.Id));
        }

        [Fact]
        public void Edit_family_from_the_context_menu_opens_the_family_in_the_editor()
        {
            var model = new PanelModel();
            string familyFile = Path.Combine(Path.GetTempPath(), $"stool-{Guid.NewGuid():N}.rfa");
            File.WriteAllText(familyFile, "category OST_Furniture\ntype Standard\n");
            Family family;
            using (var transaction = new Transaction(model.Document, "Load"))
            {
                transaction.Start();
                model.Document.LoadFamily(familyFile, new Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi.OverwriteFamilyLoadOptions(), out family);
                transaction.Commit();
            }
            File.Delete(familyFile);

            // After the family edit, the active UI document must be the family document whose
            // owner family is the one just loaded.
            ContextOperation("ExecuteEditFamily", model.Ui, model.Document, family.Name, null, false, 0L);

            Document editor = model.Ui.ActiveUIDocument.Document;
            Assert.True(editor.IsFamilyDocument);
            Assert.Equal(family.Name, editor.OwnerFamily.Name);
        }

        /// <summary>
        /// Starts at the context-menu operation itself: the handler's ExecuteOne, which picks the
        /// operation, also shows its failure message through WPF (Dispatcher, MessageBox), so it cannot be
        /// compiled in this WPF-less host.
        /// </summary>
        private static void ContextOperation(string operation, params object[] arguments) =>
            typeof(OutlinerContextMenuHandler).GetMethod(operation, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);

        [Fact]
        public void The_filter_matches_an_item_only_when_every_restricted_dimension_names_it()
        {
            var item = new OutlinerItemModel { Category = "Doors", Source = "Revit", Level = "Level 1", PhaseCreated = "" };
            var filter = new OutlinerFilterState
            {
                Categories = { new FilterItem { Name = "doors" }, new FilterItem { Name = "Walls" } },
                Levels = { new FilterItem { Name = "Level 1", IsSelected = false } },
            };

            // The category matches "doors" regardless of case, but Levels lists Level 1
            // unselected, so the item fails that dimension. Once Level 1 is selected, every
            // restricted dimension names the item, and dimensions with no entries, such as Source,
            // do not restrict it.
            Assert.False(OutlinerFilterMatcher.Matches(item, filter));
            filter.Levels[0].IsSelected = true;
            Assert.True(OutlinerFilterMatcher.Matches(item, filter));
        }
    }
}
