/*
 * Tests sign-in twice, once through the full flow and once on the provider alone. The first test
 * builds a Revit UI application and registers LoginFlow. It runs the flow once and shuts it down
 * in every case, then reads the authentication services from ServiceContainer to check that the
 * user is not logged in and no plan was granted. It also checks that a task dialog recorded the
 * licence-required title and message. The second test gives the authentication provider an HTTP
 * handler that throws on every send. The licence step then fails while the provider itself stays
 * authenticated.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Brimeto.Tests.Cloud
{
    /// <summary>
    /// Sign-in as the ribbon button and the pane's Sign in button run it (LoginFlow), on the sign-in
    /// stand-in and the licence server of this machine (LocalServers), which refuses.
    /// </summary>
    [Collection("RevitTrbTranslator")]
    public class SignInTests
    {
        [Fact]
        public async Task Signing_in_ends_signed_out_with_the_licence_required_message()
        {
            // Only the construction matters here and the reference is discarded; it happens before
            // Register so the UI application exists when the flow is registered.
            _ = new UIControlledApplication(new UIApplication(new RevitApplication()));
            LoginFlow.Register();
            try
            {
                await LoginFlow.RunAsync();
            }
            finally
            {
                // Shutdown sits in finally so a failing run still unregisters the flow before the
                // next test in the shared collection.
                LoginFlow.Shutdown();
            }

            // The assertions read state from the provider ServiceContainer returns, after the flow
            // has finished.
            var services = ServiceContainer.AuthenticationServiceProvider();
            Assert.False(services.GetRequiredService<ILoginService>().IsLoggedIn);
            Assert.False(services.GetRequiredService<TrimbleAuthenticationProvider>().IsAuthenticated);
            Assert.Null(services.GetRequiredService<ILicenseInfo>().PlanName);
            // TaskDialog.Shown is a shared list, so it is locked while searched; each entry is a
            // title then a message.
            lock (TaskDialog.Shown)
                Assert.Contains((UiStrings.LoginLicenseRequiredTitle, UiStrings.LoginNoLicense), TaskDialog.Shown);
        }

        private sealed class Unreachable : HttpMessageHandler
        {
            /// <summary>
            /// Every request fails before any response exists, which is what the login service must
            /// report as a network error.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                throw new HttpRequestException("no route to the licence server");
        }

        [Fact]
        public async Task An_unreachable_licence_server_keeps_the_session_for_a_retry_but_grants_nothing()
        {
            var provider = new TrimbleAuthenticationProvider(new HttpClient(new Unreachable()));
            var login = new TrimbleLoginService(provider);

            // LoginAsync reports NetworkError, yet the provider stays authenticated so a retry
            // need not sign in again, and IsLoggedIn stays false because no licence was granted.
            Assert.Equal(LoginResult.NetworkError, await login.LoginAsync());
            Assert.True(provider.IsAuthenticated);
            Assert.False(login.IsLoggedIn);
        }
    }
}
