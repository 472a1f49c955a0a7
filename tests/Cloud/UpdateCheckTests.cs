/*
 * Serves one JSON manifest from an HttpListener on a free loopback port and checks that
 * ManifestUpdateService reads the version and download link from it. The server task answers a
 * single request. It is awaited after CheckAsync, so a failure on the serving side also fails the
 * test.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Brimeto.Valnotec.SolreLioToRevit.Data.Update;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Info;
using Xunit;

namespace Brimeto.Tests.Cloud
{
    /// <summary>The update check against a manifest served on this machine.</summary>
    public class UpdateCheckTests
    {
        [Fact]
        public async Task A_newer_version_in_the_manifest_is_reported_with_its_download_link()
        {
            // The listener prefix is this URL with the file name cut off, leaving the trailing
            // slash that HttpListener prefixes need.
            string url = $"http://127.0.0.1:{FreePort()}/manifest.json";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url.Replace("manifest.json", ""));
            listener.Start();
            Task serve = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes("{\"version\":\"2.5\",\"downloadUrl\":\"https://downloads.example/valnotec-2.5.msi\"}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });

            var service = new ManifestUpdateService(new System.Net.Http.HttpClient(), url);
            // 2.4.1 is older than the manifest's 2.5, so an update is expected.
            UpdateCheckResult result = await service.CheckAsync(new Version(2, 4, 1));
            await serve;

            Assert.Equal(UpdateStatus.UpdateAvailable, result.Status);
            // The manifest's "2.5" must come back with build and revision filled as zero, as
            // 2.5.0.0.
            Assert.Equal(new Version(2, 5, 0, 0), result.LatestVersion);
            Assert.Equal("https://downloads.example/valnotec-2.5.msi", result.DownloadUrl.ToString());
        }

        /// <summary>
        /// Binding to port 0 makes the operating system assign an unused port, which is read back
        /// and then released for the HttpListener.
        /// </summary>
        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
