/*
 * Exercises the entity-info panel's edit handlers on a fresh PanelModel project. Each handler gets
 * its target element ids as raw long values and is run by calling Execute with the model's
 * UIApplication, as the host would. The base-offset edit is then read back both directly from the
 * parameter and through ElementInspector. A read-only offset must stay unchanged and show a
 * TaskDialog, and a family type change must retype every listed instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services;
using Xunit;

namespace Brimeto.Tests.Panel
{
    [Collection("Panel")]
    public class EntityInfoTests
    {
        [Fact]
        public void An_entity_edit_sets_the_base_offset_and_the_inspector_reads_it_back()
        {
            var model = new PanelModel();
            Parameter offset = model.DoorOnLevel1.AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0, SpecTypeId.Length);
            var handler = new EntityEditHandler { TargetElementId = model.DoorOnLevel1.Id.Value, NewBaseOffset = "1.5" };

            handler.Execute(model.Ui);

            Assert.Equal(1.5, offset.AsDouble());
            var info = ElementInspector.ResolveSelection(model.Document, new[] { model.DoorOnLevel1.Id }).Info;
            // The string "1.5" is stored as 1.5 in internal feet, and the inspector reports it in
            // millimetres: 1.5 × 304.8 = 457.2, compared to six decimals.
            Assert.Equal(457.2, info.BaseOffsetMm, 6);
            Assert.Equal("Level 1", info.Level);
        }

        [Fact]
        public void A_read_only_parameter_is_left_as_it_is_and_reported()
        {
            var model = new PanelModel();
            Parameter offset = model.DoorOnLevel1.AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, 0.25, SpecTypeId.Length);
            offset.IsReadOnly = true;
            // TaskDialog.Shown is a static list shared by the tests of this collection, so only
            // the entries after this count belong to this edit.
            int shown = TaskDialog.Shown.Count;

            new EntityEditHandler { TargetElementId = model.DoorOnLevel1.Id.Value, NewBaseOffset = "1.5" }.Execute(model.Ui);

            Assert.Equal(0.25, offset.AsDouble());
            Assert.Contains(TaskDialog.Shown.Skip(shown), d => d.Text.Contains(UiStrings.EntityInfoBaseOffset));
        }

        [Fact]
        public void A_family_type_change_moves_every_target_to_the_picked_type()
        {
            var model = new PanelModel();
            var handler = new ChangeFamilyTypeHandler
            {
                TargetElementIds = new List<long> { model.ChairOnLevel1.Id.Value, model.ChairOnLevel2.Id.Value },
                TargetSymbolId = model.Table.Id.Value,
            };

            handler.Execute(model.Ui);

            Assert.Equal(model.Table.Id, model.ChairOnLevel1.GetTypeId());
            Assert.Equal(model.Table.Id, model.ChairOnLevel2.GetTypeId());
        }
    }
}
