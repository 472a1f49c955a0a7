using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Tests.Cloud
{
    /// <summary>
    /// The servers the add-in's sign-in, analytics and update services call, on this machine: every
    /// request of the services the ServiceContainer builds goes through this handler, for the whole
    /// test run, so no test reaches the outside network. Its licence server refuses: any account
    /// has no entitlement. Any other address is not served here.
    /// </summary>
    internal sealed class LocalServers : HttpMessageHandler
    {
        [ModuleInitializer]
        internal static void Install() => ServiceContainer.HttpHandler = new LocalServers();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.RequestUri.AbsolutePath.EndsWith("/entitlements/licenses")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"items\":[]}") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
