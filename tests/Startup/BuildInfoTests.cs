/*
 * Checks what BuildInfoCommand.GatherFacts reads from a service provider: the assembly version,
 * the build number and the log folder. The licence line must say not signed in whenever the login
 * service reports signed out, or when the service cannot be resolved at all. Two private fakes
 * supply a login service that is always signed out and a licence with a plan name.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DomainUtils = Brimeto.Valnotec.SolreLioToRevit.Domain.Utils;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

namespace Brimeto.Tests.Startup
{
    /// <summary>
    /// What the Info command reports before its window opens (BuildInfoCommand.GatherFacts over the
    /// sign-in services): the add-in's version and build, the licence line and the log folder.
    /// </summary>
    public class BuildInfoTests
    {
        private sealed class SignedOut : ILoginService
        {
            public bool IsLoggedIn => false;

            /// <summary>
            /// Subscribing and unsubscribing do nothing, as this login state never changes.
            /// </summary>
            public event EventHandler<bool> OnLoginChanged { add { } remove { } }

            /// <summary>
            /// Signing in or out throws, so the test fails if gathering the facts tries either.
            /// </summary>
            public Task<LoginResult> LoginAsync() => throw new NotSupportedException();

            public Task<bool> LogoutAsync() => throw new NotSupportedException();
        }

        private sealed class Plan : ILicenseInfo
        {
            public string PlanName => "ValnoTec Pro Yearly";
        }

        [Fact]
        public void ASignedOutUserIsShownNotSignedInWhateverThePlanSays()
        {
            var services = new ServiceCollection()
                .AddSingleton<ILoginService, SignedOut>()
                .AddSingleton<ILicenseInfo, Plan>()
                .BuildServiceProvider();

            // A plan is registered, yet the licence line must still read not signed in with no
            // detail: the sign-in state decides before the plan is shown.
            var facts = BuildInfoCommand.GatherFacts(services);

            Assert.Equal(typeof(BuildInfoCommand).Assembly.GetName().Version, facts.InstalledVersion);
            Assert.Equal(DomainUtils.GetBuildNumber(), facts.Build);
            Assert.Equal(UiStrings.InfoAboutLicenseNotSignedIn, facts.LicenseName);
            Assert.Null(facts.LicenseDetail);
            Assert.Equal(DomainUtils.GetTempPath(), facts.LogFolder);
        }

        [Fact]
        public void ALoginServiceThatCannotBeMadeCountsAsSignedOut()
        {
            var services = new ServiceCollection()
                .AddSingleton<ILoginService>(_ => throw new InvalidOperationException("no token store"))
                .BuildServiceProvider();

            var facts = BuildInfoCommand.GatherFacts(services);

            Assert.Equal(UiStrings.InfoAboutLicenseNotSignedIn, facts.LicenseName);
        }
    }
}
