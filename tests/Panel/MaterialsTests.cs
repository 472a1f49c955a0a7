/*
 * Drives the materials panel's handlers on a PanelModel project. Requests are queued with Enqueue
 * and only applied by a later Execute, and MaterialExtractor reads the outcome back as a
 * MaterialDetailModel. The tests cover identity, rename and appearance edits and a rename refused
 * because another material already has the name. They also cover the mapping runner's private
 * apply step reached by reflection, edits queued while no document is active, and the keyword and
 * number formatting helpers.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;
using Xunit;

namespace Brimeto.Tests.Panel
{
    [Collection("Panel")]
    public class MaterialsTests
    {
        [Fact]
        public void A_material_edit_renames_the_material_and_sets_its_identity_fields()
        {
            var model = new PanelModel();
            Material oak = model.AddMaterial("Wood");
            var handler = new MaterialEditHandler();

            // One Identity request carries both the new name and the description, and both must be
            // written by the same Execute.
            handler.Enqueue(new MaterialEditRequest { MaterialId = oak.Id.Value, Section = MaterialEditSection.Identity, NewMaterialName = "Oak", NewDescription = "Floor boards" });
            handler.Execute(model.Ui);

            MaterialDetailModel detail = MaterialExtractor.GetMaterialDetail(model.Document, oak.Id);
            Assert.Equal("Oak", detail.Name);
            Assert.Equal("Floor boards", detail.Description);
        }

        [Fact]
        public void A_rename_to_a_name_another_material_has_is_refused_and_the_user_told()
        {
            var model = new PanelModel();
            model.AddMaterial("Oak");
            Material wood = model.AddMaterial("Wood");
            var handler = new MaterialEditHandler();
            int shown = TaskDialog.Shown.Count;

            // Another material is already called Oak, so this rename must fail. The failure dialog
            // names the material by its current name, Wood.
            handler.Enqueue(new MaterialEditRequest { MaterialId = wood.Id.Value, Section = MaterialEditSection.Rename, NewMaterialName = "Oak" });
            handler.Execute(model.Ui);

            Assert.Equal("Wood", wood.Name);
            Assert.Contains(TaskDialog.Shown.Skip(shown), d => d.Title == UiStrings.MaterialEditFailedTitle && d.Text.Contains(UiStrings.MaterialEditFailedInstruction("Wood")));
        }

        [Fact]
        public void An_appearance_edit_writes_the_generic_colour_and_glossiness_of_the_material_appearance()
        {
            var model = new PanelModel();
            Material brick = model.AddMaterial("Brick");
            var handler = new AppearanceEditHandler();

            handler.Enqueue(new AppearanceEditRequest { MaterialId = brick.Id.Value, GenericColorR = 200, GenericColorG = 40, GenericColorB = 0, GenericGlossiness = 0.8 });
            handler.Execute(model.Ui);

            MaterialDetailModel detail = MaterialExtractor.GetMaterialDetail(model.Document, brick.Id);
            Assert.Equal(new byte[] { 200, 40, 0 }, new[] { detail.AppearGenericColorR, detail.AppearGenericColorG, detail.AppearGenericColorB });
            // Glossiness is stored as a double, so it is compared to nine decimals rather than
            // exactly.
            Assert.Equal(0.8, detail.AppearGenericGlossiness, 9);
        }

        /// <summary>
        /// Starts at the mapping's apply step: MapMaterialsHandler hands the request to
        /// MaterialMappingRunner.Run, where the user picks the new materials in MaterialManagementDialog
        /// (a WPF window) and Run reports through MessageBox — neither can be compiled in this WPF-less host.
        /// </summary>
        [Fact]
        public void Material_mapping_assigns_the_chosen_material_to_the_instance_parameter()
        {
            var model = new PanelModel();
            Material oak = model.AddMaterial("Oak");
            // A GUID in the file name keeps repeated or parallel runs from sharing one temp family
            // file.
            string familyFile = Path.Combine(Path.GetTempPath(), $"chair-{Guid.NewGuid():N}.rfa");
            File.WriteAllText(familyFile, "category OST_Furniture\ntype Standard\n");
            FamilyInstance chair;
            // Loading the family and placing its instance are document changes, so both happen
            // inside one started and committed transaction.
            using (var transaction = new Transaction(model.Document, "Load"))
            {
                transaction.Start();
                model.Document.LoadFamily(familyFile, new OverwriteFamilyLoadOptions(), out Family family);
                chair = model.Document.Add(new FamilyInstance { Category = family.FamilyCategory, TypeId = family.GetFamilySymbolIds().First(), LevelId = model.Level1.Id });
                transaction.Commit();
            }
            File.Delete(familyFile);
            Parameter finish = chair.AddParameter("Finish", StorageType.ElementId, ElementId.InvalidElementId);
            // The location "NativeParam:Finish" aims the change at the instance parameter Finish.
            // That parameter starts as InvalidElementId, so the final assertion only passes if the
            // runner writes Oak's id into it.
            var change = new ElementMaterialInfo { ElementId = chair.Id.Value, MaterialLocation = "NativeParam:Finish", NewMaterialName = "Oak" };

            // ApplyMaterialsToFamily is a private instance method, so it is looked up by
            // reflection and invoked on a new runner. The test expects it to return true.
            object applied = typeof(MaterialMappingRunner).GetMethod("ApplyMaterialsToFamily", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(new MaterialMappingRunner(), new object[] { model.Document, chair, new List<ElementMaterialInfo> { change } });

            Assert.True((bool)applied);
            Assert.Equal(oak.Id, finish.AsElementId());
        }

        [Fact]
        public void Edits_queued_while_no_document_is_active_are_dropped()
        {
            var model = new PanelModel();
            Material oak = model.AddMaterial("Wood");
            var handler = new MaterialEditHandler();
            UIDocument active = model.Ui.ActiveUIDocument;
            // With no active UI document, the first Execute has nothing to apply to. The queued
            // rename must be discarded then, not kept, so the second Execute after the document is
            // restored changes nothing.
            model.Ui.ActiveUIDocument = null;

            handler.Enqueue(new MaterialEditRequest { MaterialId = oak.Id.Value, Section = MaterialEditSection.Rename, NewMaterialName = "Oak" });
            handler.Execute(model.Ui);
            model.Ui.ActiveUIDocument = active;
            handler.Execute(model.Ui);

            Assert.Equal("Wood", oak.Name);
        }

        [Fact]
        public void Keywords_are_shown_comma_separated_and_stored_colon_prefixed()
        {
            // Stored keywords are each wrapped in colons. ToStorage trims entries and drops empty
            // ones: " brick , red ," becomes ":brick:red:", and ",," becomes an empty string.
            Assert.Equal("brick,red", KeywordsFormatter.ToDisplay(":brick: :red:"));
            Assert.Equal(":brick:red:", KeywordsFormatter.ToStorage(" brick , red ,"));
            Assert.Equal(string.Empty, KeywordsFormatter.ToStorage(",,"));
        }

        [Fact]
        public void Numbers_are_shown_without_trailing_zeros_or_exponent()
        {
            Assert.Equal("2400", 2400.0.ToPlainString());
            // 1.2e-5 is printed in fixed notation, using the UI culture's decimal separator rather
            // than an exponent.
            Assert.Equal("0" + UiCulture.Format.NumberFormat.NumberDecimalSeparator + "000012", 1.2e-5.ToPlainString());
        }
    }
}
