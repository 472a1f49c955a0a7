using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Connect.Client;
using Brimeto.Technology.SolreLio;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Brimeto.Tests.Cloud
{
    /// <summary>
    /// Publish as the pane's Publish button queues it, past the licence check that guards the
    /// button: ConnectTrbPublishExternalRequest converts the active document with RvtSolreLioConverter
    /// and uploads the package through TrimbleConnectService into the stand-in cloud.
    /// </summary>
    [Collection("RevitTrbTranslator")]
    public class PublishTests
    {
        /// <summary>A saved document is saved in place and sent; a never-saved one is first saved under the publish name.</summary>
        [Theory]
        [InlineData(true, "Office.rvt")]
        [InlineData(false, "office-model.rvt")]
        public async Task A_published_document_lands_in_the_cloud_project_as_rvt_and_trb_and_the_trb_reads_back(bool saved, string rvtName)
        {
            string work = Path.Combine(Path.GetTempPath(), "publish-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var (document, view) = Office(saved ? Path.Combine(work, "Office.rvt") : "");
            var ui = new UIApplication(new RevitApplication()) { ActiveUIDocument = new UIDocument(document) { ActiveView = view } };
            _ = new UIControlledApplication(ui);
            string projectId = "publish-" + Guid.NewGuid().ToString("N");
            string cloudProject = Path.Combine(LocalCloud.Folder, projectId);
            Directory.CreateDirectory(cloudProject);

            // Past the licence check: signed in, as the pane requires before it offers Publish.
            var auth = ServiceContainer.AuthenticationServiceProvider().GetRequiredService<TrimbleAuthenticationProvider>();
            Assert.True(await auth.AuthenticateAsync());
            var done = new TaskCompletionSource<ConnectTrbPublishResult>();
            ConnectTrbPublishRequest request = new(projectId, null, null, "office-model.trb", done.SetResult);
            ConnectTrbPublishResult result;
            ConnectTrbPublishExternalRequest.Register();
            try
            {
                Assert.True(await Task.Run(() => ConnectTrbPublishExternalRequest.TryQueuePublish(request)));
                result = await done.Task.WaitAsync(TimeSpan.FromMinutes(1));
            }
            finally
            {
                ConnectTrbPublishExternalRequest.Shutdown();
                await auth.SignOutAsync();
            }

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(projectId + "/" + rvtName, result.UploadedFileId);
            // The stand-in writes a document as a line a element: the wall went with it.
            Assert.Contains("Walls Generic - 200mm", File.ReadAllText(Path.Combine(cloudProject, rvtName)));
            Assert.True(Model.TryParse(File.ReadAllBytes(Path.Combine(cloudProject, "office-model.trb")), out IModel model));
            Assert.Contains(model.Entities.EntityInformations, e => e.ClassName == "IFCWALL");
            Directory.Delete(cloudProject, true);
            Directory.Delete(work, true);
        }

        /// <summary>A project with a storey, one wall and a 3D view, saved at the path when one is given.</summary>
        private static (Document, View3D) Office(string path)
        {
            if (path != "")
                File.WriteAllText(path, "stand-in Revit project");
            var document = new Document("Office", new RevitApplication()) { PathName = path };
            Categories categories = document.Settings.Categories;
            Level level = document.Add(new Level { Name = "Level 1", Category = categories[BuiltInCategory.OST_Levels] });
            ElementType wallType = document.Add(new ElementType { Name = "Generic - 200mm", FamilyName = "Basic Wall" });
            var wall = new Element { Name = "Generic - 200mm", Category = categories[BuiltInCategory.OST_Walls], LevelId = level.Id, TypeId = wallType.Id };
            document.Add(wall).SetGeometry(Box(10, 0.66, 10));
            return (document, document.Add(new View3D { Name = "{3D}" }));
        }

        private static Solid Box(double x1, double y1, double z1)
        {
            XYZ Corner(int i) => new((i & 1) == 0 ? 0 : x1, (i & 2) == 0 ? 0 : y1, (i & 4) == 0 ? 0 : z1);
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            return new Solid(quads.Select(q => new Face(new Mesh(q.Select(Corner).ToList(), new[] { 0, 1, 2, 0, 2, 3 }))));
        }
    }
}
