using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Valnotec.SolreLioToRevit.Data.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Xunit;

namespace Brimeto.Tests.Cloud
{
    /// <summary>The body of one analytics event, taken at the handler instead of being sent.</summary>
    public class AnalyticsTests
    {
        /// <summary>
        /// Answers every request with an empty 200 and records only the first one with its body.
        /// TrySetResult ignores later calls, so any later request is answered but not kept.
        /// </summary>
        private sealed class Capture : HttpMessageHandler
        {
            public readonly TaskCompletionSource<(HttpRequestMessage Request, string Body)> Sent = new();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The body is read here, while the request is still being sent, so the test can
                // inspect it after SendAsync returns.
                Sent.TrySetResult((request, await request.Content.ReadAsStringAsync(cancellationToken)));
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
        }

        [Fact]
        public async Task A_connect_failure_event_names_the_connect_source_the_hashed_project_and_the_signed_in_user()
        {
            var capture = new Capture();
            var auth = new TrimbleAuthenticationProvider(new HttpClient(capture));
            Assert.True(await auth.AuthenticateAsync());
            var anonymizer = new Anonymizer(new AnalyticsSalt());
            var analytics = new AmplitudeAnalyticsService(new HttpClient(capture), auth, new DeviceIdProvider(), new AnalyticsEnrichment(), anonymizer);

            analytics.TrackConnectOperationFailed("download", "IOException", "disk full", anonymizer.HashProjectId("project-7"));
            // TrackConnectOperationFailed is not awaited, so the test waits on the handler
            // instead. The ten-second bound makes a request that never comes fail with a
            // TimeoutException rather than hang.
            var (request, body) = await capture.Sent.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(HttpMethod.Post, request.Method);
            // The bearer value must be the same token the provider hands out to its callers.
            Assert.Equal(await auth.GetUserAccessTokenAsync(), request.Headers.Authorization.Parameter);
            JsonElement json = JsonDocument.Parse(body).RootElement;
            Assert.Equal("v2", json.GetProperty("api_version").GetString());
            Assert.Equal("revit-exporter", json.GetProperty("app_name").GetString());
            Assert.Equal("Connect Operation Failed", json.GetProperty("event_type").GetString());
            Assert.Equal(Environment.UserName, json.GetProperty("user_id").GetString());
            JsonElement properties = json.GetProperty("event_properties");
            Assert.Equal(ImportSource.TrimbleConnect.ToAnalyticsValue(), properties.GetProperty("Import Source").GetString());
            Assert.Equal("download", properties.GetProperty("Operation").GetString());
            string project = properties.GetProperty("TC Project Id").GetString();
            // The project id must arrive only in hashed form: a 32-character value, with the raw
            // "project-7" found nowhere in the body.
            Assert.Equal(32, project.Length);
            Assert.DoesNotContain("project-7", body);
        }
    }
}
