using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.TID
{
    /// <summary>
    /// Trimble-account implementation of <see cref="ILicenseInfo"/>. Exposes the entitled plan name held by
    /// the authentication provider.
    /// </summary>
    public sealed class TrimbleLicenseInfo : ILicenseInfo
    {
        /// <summary>
        /// Reads the provider on every access, so PlanName follows later entitlement checks and
        /// sign-out.
        /// </summary>
        private TrimbleAuthenticationProvider _authProvider;

        /// <summary>
        /// Public constructor for TrimbleLicenseInfo.
        /// </summary>
        /// <param name="authProvider">Provider holding the Trimble ID session.</param>
        public TrimbleLicenseInfo(TrimbleAuthenticationProvider authProvider) { _authProvider = authProvider; }

        /// <inheritdoc />
        public string? PlanName => _authProvider.LicensePlanName;
    }
}
