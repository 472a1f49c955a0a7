using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Brimeto.Connect.Client;
using Brimeto.Connect.WorkspaceApi.Models;
using Brimeto.Tests.Import;
using Brimeto.Valnotec.SolreLioToRevit.Data.Connect;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;
using Newtonsoft.Json;
using Xunit;
using Wall = Autodesk.Revit.DB.Wall;

namespace Brimeto.Tests.Cloud
{
    /// <summary>
    /// Import from the cloud: the file the pane opens is downloaded through TrimbleConnectService from
    /// the stand-in cloud, then imported as ConnectTrbImportExternalRequest has TrbImporter do it once
    /// its preview and progress windows are past (the same joins as tests/Import).
    /// </summary>
    [Collection("Import")]
    public class CloudImportTests
    {
        [Fact]
        public async Task A_trb_in_a_cloud_project_folder_is_downloaded_and_becomes_the_house_in_the_document()
        {
            string projectId = "import-" + Guid.NewGuid().ToString("N");
            string models = Path.Combine(LocalCloud.Folder, projectId, "Models");
            Directory.CreateDirectory(models);
            File.WriteAllBytes(Path.Combine(models, "house.trb"), HouseModel.Write());
            var auth = new TrimbleAuthenticationProvider(new HttpClient(new LocalServers()));
            Assert.True(await auth.AuthenticateAsync());

            string local = await TrimbleConnectService.DownloadTrbToTempFileAsync(
                auth.GetUserAccessTokenAsync, projectId, null, projectId + "/Models/house.trb", null, "house.trb");
            var project = new RevitProject();
            var run = ImportRunner.Import(project, local, new TestProgress(), HouseModel.Selection());
            TrimbleConnectService.DeleteDownload(local);
            Directory.Delete(Path.Combine(LocalCloud.Folder, projectId), true);

            Assert.Equal("house.trb", Path.GetFileName(local));
            Assert.Equal(ImportOutcome.Succeeded, run.Outcome);
            Assert.Equal(2, project.All<Wall>().Count(w => w.WallType.Kind == WallKind.Basic));
            Assert.Single(project.All<Floor>());
            Assert.Single(project.All<RoofBase>());
            // The download's own folder goes with the file.
            Assert.False(Directory.Exists(Path.GetDirectoryName(local)));
        }

        /// <summary>
        /// The pane imports a file row at once when the embedded explorer's event says the row was opened;
        /// a plain selection waits for a second click. The event is read as the Workspace API client reads it.
        /// </summary>
        [Fact]
        public void An_open_action_on_a_file_row_is_told_from_a_plain_selection()
        {
            static WorkspaceApiEventMessage Event(string row) => JsonConvert.DeserializeObject<WorkspaceApiEventMessage>(
                "{\"type\":\"event\",\"scope\":\"Brimeto.dispatcher.v1\",\"event\":\"" + CallbackEvent.Embed.OnAction
                + "\",\"data\":{\"data\":[" + row + "],\"origin\":{\"isSelf\":false}}}");

            Assert.True(EmbedOpenAction.IsOpenLikeEmbedAction(Event("{\"type\":\"FILE\",\"id\":\"f1\",\"action\":\"open\"}")));
            Assert.False(EmbedOpenAction.IsOpenLikeEmbedAction(Event("{\"type\":\"FILE\",\"id\":\"f1\"}")));
        }
    }
}
