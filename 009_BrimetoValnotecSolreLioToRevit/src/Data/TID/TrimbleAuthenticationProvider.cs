using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Trimble.ID;
using Trimble.ID.Desktop;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID.DTOs;
using Brimeto.Valnotec.SolreLioToRevit.Data.Connect;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.TID
{
    /// <summary>
    /// Thin wrapper around the Trimble.ID SDK <see cref="LocalhostAuthenticator"/>.
    /// </summary>
    public class TrimbleAuthenticationProvider : IDisposable
    {
        private readonly IAuthenticator _authenticator;
        private readonly HttpClient _httpClient;
        private readonly JsonSerializerOptions _jsonOptions;
        private bool _hasValidEntitlement = false;
        private string? _planName;
        private bool _disposed = false;

        /// <summary>
        /// Caller owns the HttpClient; Dispose leaves it open, so one client can serve several
        /// providers. Null is rejected here rather than at the first entitlement request.
        /// </summary>
        public TrimbleAuthenticationProvider(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

            // Case-insensitive binding lets EMS payloads deserialize even when a property's casing
            // differs from the JsonPropertyName attributes.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Tokens are persisted in isolated storage, encrypted with the configured salt.
            _authenticator = new LocalhostAuthenticator(OpenIdEndpointProvider.Production, "YOUR_CLIENT_ID", TrimbleAuthenticationConfig.Scopes, null)
                .WithPersistentStorage(new EncryptedStorage(new IsolatedFileStorage("Authentication.config"), TrimbleAuthenticationConfig.StorageSalt))
                .WithBrowserPreferences(new BrowserPreferences() { NewWindow = true, Height = 800, Width = 900 });

            // Try to load any existing token from storage
            LoadExistingTokenFromStorage();
        }

        /// <summary>
        /// Attempts to load an existing valid token from storage without triggering an interactive login
        /// </summary>
        private void LoadExistingTokenFromStorage()
        {
            try
            {
                // Runs the retrieval on the thread pool and blocks for it, so the constructor can
                // finish with a restored session; IsAuthenticated reflects any stored token
                // straight after construction.
                _ = Task.Run(async () =>
                {
                    // The token itself is discarded; only the side effect of restoring the session
                    // matters here.
                    return await _authenticator.TokenProvider.RetrieveTokenAsync();
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Silent error handling - we don't want to disrupt startup
                Log.Info($"No valid access token found; the user needs to sign in ({ex.GetType().Name}: {ex.Message})");
            }
        }

        /// <summary>
        /// Gets whether the user is currently authenticated and logged in.
        /// </summary>
        public bool IsAuthenticated => _authenticator.IsLoggedIn;

        /// <summary>
        /// Gets whether the user has a valid license entitlement.
        /// </summary>
        public bool HasValidLicense => _hasValidEntitlement;

        /// <summary>
        /// The plan name of the license the user is entitled to, resolved from the matching Trimble Connect
        /// license. Null when not entitled or when it could not be matched to a Connect license.
        /// </summary>
        public string? LicensePlanName => _hasValidEntitlement ? _planName : null;

        /// <summary>
        /// Performs user authentication through Trimble ID
        /// </summary>
        /// <returns>True if authentication succeeds, false otherwise</returns>
        public async Task<bool> AuthenticateAsync()
        {
            try
            {
                if (_authenticator.IsLoggedIn)
                    return true;

                // Interactive browser login, waiting up to 180000 ms (three minutes) for the user
                // to finish.
                bool success = await _authenticator.Login(false, 180000);
                if (!success)
                    return false;

                Log.Info("User authentication successful");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Authentication exception: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the current user's access token asynchronously.
        /// </summary>
        /// <returns>The access token if authenticated; otherwise null.</returns>
        public async Task<string?> GetUserAccessTokenAsync()
        {
            // Callers that only need the token drop the lifetime; null still means not signed in
            // or retrieval failed.
            var (token, _) = await GetUserAccessTokenWithExpiryAsync();
            return token;
        }

        /// <summary>
        /// Gets the current user's access token together with its remaining lifetime in seconds.
        /// </summary>
        /// <returns>The access token (null when unavailable) and its remaining lifetime in seconds.</returns>
        public async Task<(string? token, double expiresInSeconds)> GetUserAccessTokenWithExpiryAsync()
        {
            if (!_authenticator.IsLoggedIn)
                return (null, 0);

            try
            {
                var token = await _authenticator.TokenProvider.RetrieveTokenAsync();
                // Remaining lifetime, e.g. ExpiresOn 10:05:00 and now 10:04:30 gives 30 seconds.
                var expiresInSeconds = (token.ExpiresOn - DateTimeOffset.UtcNow).TotalSeconds;
                // Clamped so an already expired token reports 0 rather than a negative lifetime.
                return (token.Token, Math.Max(0, expiresInSeconds));
            }
            catch (Exception ex)
            {
                Log.Error("Failed to retrieve user access token.", ex);
                return (null, 0);
            }
        }

        /// <summary>
        /// Retrieves the current user's information (subject, email, and name) from Trimble ID
        /// </summary>
        /// <returns>User information if successful; otherwise null</returns>
        public async Task<TIDUserInfoResponseDTO?> GetUserInfoAsync()
        {
            try
            {
                if (!_authenticator.IsLoggedIn)
                {
                    Log.Info("Cannot retrieve user info - user is not authenticated");
                    return null;
                }

                var userInfo = await _authenticator.GetUserInfo();

                if (userInfo == null)
                {
                    Log.Error("User info response is null");
                    return null;
                }

                var dto = new TIDUserInfoResponseDTO
                {
                    Id = userInfo.Id,
                    Email = userInfo.Email,
                    EmailVerified = userInfo.EmailVerified,
                    GivenName = userInfo.GivenName,
                    FamilyName = userInfo.FamilyName
                };

                return dto;
            }
            catch (JsonException ex)
            {
                Log.Error("JSON serialization/deserialization error: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Error retrieving user info: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Signs the user out asynchronously.
        /// </summary>
        /// <param name="singleSignOut">Whether to log out from the single sign-on session.</param>
        /// <returns>True if sign-out succeeds; otherwise false.</returns>
        public async Task<bool> SignOutAsync(bool singleSignOut = true)
        {
            try
            {
                // Entitlement state is cleared only after Logout returns; if Logout throws, the
                // cached entitlement and plan name stay as they were.
                var result = await _authenticator.Logout(singleSignOut);
                _hasValidEntitlement = false;
                _planName = null;
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Sign-out exception: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Validates user entitlements by calling the Trimble EMS Transition Layer API.
        /// </summary>
        /// <param name="accessToken">User's access token.</param>
        /// <param name="requiredFeatureId">Feature ID to check (e.g., "FEA-SKP-RVT-PLTN").</param>
        /// <returns>Tri-state: Entitled, NotEntitled (definitive), or Unavailable (inconclusive).</returns>
        public async Task<EntitlementCheckResult> ValidateUserEntitlementAsync(string accessToken, string requiredFeatureId)
        {
            // Reset first so a failed or inconclusive check never leaves an earlier Entitled state
            // or plan name visible.
            _hasValidEntitlement = false;
            _planName = null;

            // Resolve every Connect account to query, so all locations where the license can be
            // entitled are checked.
            var accountIds = new List<string>();
            IReadOnlyList<ConnectLicenseSummary> connectLicenses = Array.Empty<ConnectLicenseSummary>();
            bool connectLookupFailed = false;
            try
            {
                // Connect is handed the token getter rather than the token, so it reads the
                // current session token itself.
                connectLicenses = await TrimbleConnectService.GetUserLicensesAsync(GetUserAccessTokenAsync);
                accountIds.AddRange(TrimbleConnectService.AccountIdsOf(connectLicenses));
            }
            catch (Exception ex)
            {
                // A failed Connect account lookup makes a negative result inconclusive.
                connectLookupFailed = true;
                Log.Warning("Could not read the user's Connect accounts: " + ex.Message);
            }

            // When Connect gave us no accounts, fall back to the `account_id` claim in the access token.
            if (accountIds.Count == 0)
            {
                // The claim fallback also runs when Connect succeeded but returned no accounts,
                // not only when the lookup threw.
                var accountIdFromToken = TryGetAccountIdFromToken(accessToken);
                if (!string.IsNullOrEmpty(accountIdFromToken))
                    accountIds.Add(accountIdFromToken);
            }

            if (accountIds.Count == 0)
            {
                Log.Error("Cannot validate license entitlements - no candidate account id from Connect or the token");
                // No account context means non-entitlement can't be determined reliably - treat as inconclusive.
                return EntitlementCheckResult.Unavailable;
            }

            EntitlementItemDto? entitledItem = null;
            // Accounts are queried in order and the first one carrying the feature wins;
            // entitledItem is set only through the callback, so it stays null unless the result is
            // Entitled.
            var result = await EvaluateEntitlementAsync(
                accountIds,
                connectLookupFailed,
                requiredFeatureId,
                MaxEntitlementPages,
                (accountId, pageKey) => GetEntitlementsAsync(accountId, accessToken, pageKey),
                item => entitledItem = item);
            // Only Entitled counts; NotEntitled and Unavailable both leave HasValidLicense false.
            _hasValidEntitlement = result == EntitlementCheckResult.Entitled;

            // Name the plan after the Connect license whose identifier matches the entitled item's id.
            if (_hasValidEntitlement)
            {
                // connectLicenses is empty when the Connect lookup failed, so the plan name is
                // then null even though the user is entitled.
                _planName = ResolvePlanName(connectLicenses, entitledItem);
                Log.Info(_planName == null
                    ? "The license plan name could not be matched to a Trimble Connect license; the Info window shows the neutral text."
                    : "The license plan name was taken from the matching Trimble Connect license.");
            }

            return result;
        }

        /// <summary>
        /// Resolves the display plan name for an entitled item from the user's Connect licenses by matching
        /// the entitlement item's id to a license identifier. Null when the item is unidentified or no
        /// license matches. Internal for unit testing.
        /// </summary>
        internal static string? ResolvePlanName(IReadOnlyList<ConnectLicenseSummary> licenses, EntitlementItemDto? entitledItem)
        {
            string? itemId = entitledItem?.Id;
            if (string.IsNullOrWhiteSpace(itemId))
                return null;

            // First case-insensitive match wins when several licenses share an identifier; a blank
            // name counts as no match.
            string? name = licenses.FirstOrDefault(license =>
                string.Equals(license.Identifier, itemId, StringComparison.OrdinalIgnoreCase))?.Name;
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }

        /// <summary>
        /// Pure entitlement resolution across Connect accounts and EMS pages:
        /// Entitled when any (account, page) carries the feature; Unavailable when a page request failed,
        /// the page cap was reached or a Connect lookup failed; otherwise NotEntitled. <paramref name="onFeatureFound"/>
        /// receives the item that carried the required feature. Internal for unit testing.
        /// </summary>
        internal static async Task<EntitlementCheckResult> EvaluateEntitlementAsync(
            IReadOnlyList<string> accountIds,
            bool connectLookupFailed,
            string requiredFeatureId,
            int maxPages,
            Func<string, string?, Task<EntitlementResponseDto?>> fetchPage,
            Action<EntitlementItemDto>? onFeatureFound = null)
        {
            // An empty account list is inconclusive, never a definitive NotEntitled.
            if (accountIds.Count == 0)
            {
                return EntitlementCheckResult.Unavailable;
            }

            bool serviceError = false;
            foreach (var accountId in accountIds)
            {
                // Paging restarts from the first page for every account.
                string? pageKey = null;
                int page = 0;
                while (page < maxPages)
                {
                    var response = await fetchPage(accountId, pageKey).ConfigureAwait(false);
                    if (response == null)
                    {
                        // A failed page stops only this account; the remaining accounts are still
                        // checked and can still return Entitled.
                        serviceError = true;
                        break;
                    }
                    var match = FindItemWithFeature(response, requiredFeatureId);
                    if (match != null)
                    {
                        onFeatureFound?.Invoke(match);
                        // A match ends the whole search at once, so earlier page errors or a
                        // failed Connect lookup cannot turn a found feature into Unavailable.
                        return EntitlementCheckResult.Entitled;
                    }

                    pageKey = response.NextPageKey;
                    if (string.IsNullOrEmpty(pageKey))
                    {
                        break;
                    }
                    // The last allowed page still had no match while more pages exist; treat the
                    // result as inconclusive so the user is never stripped on a truncated view.
                    if (page == maxPages - 1)
                    {
                        Log.Warning($"Feature not found after {maxPages} pages for account {accountId}; inconclusive.");
                        serviceError = true;
                    }
                    page++;
                }
            }

            // NotEntitled is returned only when every account was read to its final page, no
            // request failed and the Connect lookup succeeded.
            return (serviceError || connectLookupFailed) ? EntitlementCheckResult.Unavailable : EntitlementCheckResult.NotEntitled;
        }

        /// <summary>
        /// Fetches one EMS Transition Layer entitlements page for a given account in the user's access context.
        /// EMS <c>/entitlements/licenses</c> is keyed by <c>accountId</c> (optional <c>pageKey</c>/<c>pageSize</c>).
        /// </summary>
        private async Task<EntitlementResponseDto?> GetEntitlementsAsync(string accountId, string accessToken, string? pageKey)
        {
            try
            {
                // pageSize 25 combined with MaxEntitlementPages gives the 500-record ceiling; both
                // ids are escaped because they come from remote data.
                string apiUrl = $"https://cloud.api.trimble.com/business-systems/ems-transition-layer/4.1/entitlements/licenses?accountId={Uri.EscapeDataString(accountId)}&pageSize=25";
                if (!string.IsNullOrEmpty(pageKey)) apiUrl += $"&pageKey={Uri.EscapeDataString(pageKey)}";

                using (var request = new HttpRequestMessage(HttpMethod.Get, apiUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        // The body is read before the status check so a failure response can be
                        // logged with its content.
                        string content = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            Log.Info($"EMS entitlement response: HTTP {(int)response.StatusCode} {response.ReasonPhrase} ({content.Length}B)");
                            // A body of literal JSON null deserializes to null and is then handled
                            // like a failed request.
                            return JsonSerializer.Deserialize<EntitlementResponseDto>(content, _jsonOptions);
                        }

                        Log.Warning($"EMS entitlement request failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body: {content}");
                        return null;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is OperationCanceledException || ex is TimeoutException || ex is JsonException)
            {
                Log.Error("Error retrieving entitlements from EMS API", ex);
                return null;
            }
        }

        // Safety cap for paginated EMS Entitlement responses. 20 pages × 25/page = 500 entitlement records;
        // prevents runaway loops on a misbehaving payload.
        private const int MaxEntitlementPages = 20;

        /// <summary>
        /// Decodes the base64url payload of a JWT and pulls out the <c>account_id</c> claim.
        /// Returns null on malformed JWT or absent claim. Internal for unit testing.
        /// </summary>
        internal static string? TryGetAccountIdFromToken(string accessToken)
        {
            try
            {
                var parts = accessToken.Split('.');
                if (parts.Length < 2)
                    return null;

                // Converts base64url to standard base64 so Convert.FromBase64String accepts it;
                // the signature is not checked, so the claim only chooses which account to query.
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of 4, e.g. a 22-character payload gets 2 '=' characters and a
                // 24-character one gets none.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                using (var doc = JsonDocument.Parse(Convert.FromBase64String(payload)))
                {
                    // A claim present but not a string, such as a number, is treated as absent.
                    return doc.RootElement.TryGetProperty("account_id", out var claim)
                           && claim.ValueKind == JsonValueKind.String
                           ? claim.GetString()
                           : null;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException)
            {
                Log.Warning("Could not read the account id from the user access token: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Validates whether the required feature ID exists in the EMS Entitlements response.
        /// Checks all entitlement items and their nested children for the required featureId.
        /// Comparison is case-insensitive to handle variations in identifier casing.
        /// </summary>
        /// <param name="response">The EntitlementResponseDto to search through.</param>
        /// <param name="requiredFeatureId">The feature ID to check for (e.g., "FEA-SKP-RVT-PLTN").</param>
        /// <returns>True if the required featureId is found, false otherwise.</returns>
        internal static bool ValidateFeatureInResponse(EntitlementResponseDto? response, string requiredFeatureId)
        {
            return FindItemWithFeature(response, requiredFeatureId) != null;
        }

        /// <summary>
        /// Locates the entitlement item whose <c>featureId</c> list, either directly under the SKU or under a
        /// nested child product, contains <paramref name="requiredFeatureId"/>.
        /// Returns that item so its id can be resolved to the Connect licence name; null when the feature is
        /// absent. Case-insensitive. Internal for unit testing.
        /// </summary>
        internal static EntitlementItemDto? FindItemWithFeature(EntitlementResponseDto? response, string requiredFeatureId)
        {
            if (response?.Items == null)
            {
                return null;
            }

            foreach (var item in response.Items)
            {
                // Features directly on the SKU are checked before those on child products; either
                // way the parent item is returned so its id can be matched to a Connect licence.
                if (HasFeature(item.Sku?.Features, requiredFeatureId))
                {
                    return item;
                }
                if (item.Sku?.Children?.Any(product => HasFeature(product.Features, requiredFeatureId)) == true)
                {
                    return item;
                }
            }

            return null;
        }

        private static bool HasFeature(List<FeatureDto>? features, string requiredFeatureId)
        {
            // Blank feature ids never match, even when requiredFeatureId is blank.
            return features != null && features.Any(f =>
                !string.IsNullOrWhiteSpace(f.FeatureId) &&
                f.FeatureId.Equals(requiredFeatureId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Releases resources used by the authentication provider
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases managed and unmanaged resources
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls are no-ops, so both the provider owner and TrimbleLoginService may
            // dispose it.
            if (_disposed)
                return;

            if (disposing)
            {
                // The injected HttpClient is shared and managed externally, so it is not disposed here.

                try
                {
                    // Try to dispose authenticator if it implements IDisposable
                    if (_authenticator is IDisposable disposableAuth)
                    {
                        disposableAuth.Dispose();
                        Log.Info("TrimbleAuthenticationProvider: Authenticator disposed");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error disposing authenticator: ", ex);
                }
            }

            _disposed = true;
        }
    }
}
