/*
 * Checks the material import request. A document already holds a material named Brick and receives
 * a zipped .skm whose document.xml describes another Brick with an RGB colour. After Register,
 * TryQueueImport must accept the file, and Shutdown follows in finally. The test then expects
 * exactly one material named Brick (SKP 1) with that colour, the temporary .skm deleted, and a
 * message recorded in MessageBoxes.Shown with the import title and text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Brimeto.Tests.Cloud
{
    /// <summary>
    /// A material downloaded from the 3D Warehouse window: the window hands the .skm to
    /// WarehouseMaterialImportExternalRequest, which adds it to the active document.
    /// </summary>
    [Collection("RevitTrbTranslator")]
    public class WarehouseMaterialTests
    {
        [Fact]
        public void A_skm_material_is_added_to_the_document_under_a_name_not_yet_taken()
        {
            var application = new RevitApplication();
            var document = new Document("House", application);
            // Creating a material needs an open transaction; the existing Brick forces the
            // importer to choose another name.
            using (var setup = new Transaction(document, "Setup"))
            {
                setup.Start();
                Material.Create(document, "Brick");
                setup.Commit();
            }
            // A GUID in the file name keeps repeated runs from colliding on the same temp file.
            string skm = Path.Combine(Path.GetTempPath(), $"warehouse-{Guid.NewGuid():N}.skm");
            using (var archive = ZipFile.Open(skm, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("document.xml").Open()))
                writer.Write("<materialDocument><material name=\"Brick\" colorRed=\"180\" colorGreen=\"60\" colorBlue=\"40\" /></materialDocument>");
            // The UI application must carry the document as its active UIDocument, because that is
            // where the import request adds the material.
            _ = new UIControlledApplication(new UIApplication(application) { ActiveUIDocument = new UIDocument(document) });

            WarehouseMaterialImportExternalRequest.Register();
            try
            {
                Assert.True(WarehouseMaterialImportExternalRequest.TryQueueImport(skm, "Brick.skm"));
            }
            finally
            {
                WarehouseMaterialImportExternalRequest.Shutdown();
            }

            // Exactly one material may carry the suffixed name, while the original Brick keeps its
            // own; the colour 180, 60, 40 must come from the XML attributes.
            Material imported = Assert.Single(new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>(), m => m.Name == "Brick (SKP 1)");
            Assert.Equal((180, 60, 40), (imported.Color.Red, imported.Color.Green, imported.Color.Blue));
            // The request removes the .skm it was given once the import is done.
            Assert.False(File.Exists(skm));
            lock (MessageBoxes.Shown)
                Assert.Contains((UiStrings.ConnectImportTitle, UiStrings.WarehouseMaterialImported("Brick (SKP 1)")), MessageBoxes.Shown);
        }
    }
}
