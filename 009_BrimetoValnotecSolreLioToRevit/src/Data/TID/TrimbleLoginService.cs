using System;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.TID
{
    /// <summary>
    /// Trimble implementation of the login service interface.
    /// </summary>
    public class TrimbleLoginService : ILoginService, IDisposable
    {
        private readonly TrimbleAuthenticationProvider _authProvider;
        private readonly IAnalyticsService? _analytics;

        /// <summary>
        /// Status is broadcast through a Revit external event so subscribers run in Revit's API
        /// context, not on the async thread that finished the login.
        /// </summary>
        private ExternalEvent _broadcastEventHandler;

        /// <summary>
        /// Gets whether the user is currently logged in with a valid license.
        /// </summary>
        public bool IsLoggedIn => _authProvider.IsAuthenticated && _authProvider.HasValidLicense;

        /// <summary>
        /// Occurs when the login status changes.
        /// </summary>
        public event EventHandler<bool>? OnLoginChanged;

        /// <summary>
        /// Initializes a new instance of the TrimbleLoginService class.
        /// </summary>
        /// <param name="authProvider">The Trimble authentication provider that handles OAuth communication and token management.</param>
        /// <param name="analytics">Optional analytics service for tracking login events. May be null.</param>
        public TrimbleLoginService(TrimbleAuthenticationProvider authProvider,
                                  IAnalyticsService? analytics = null)
        {
            _authProvider = authProvider;
            _analytics = analytics;

            // Created in the constructor, which must therefore run in a valid Revit API context.
            _broadcastEventHandler = ExternalEvent.Create(new BroadcastLoginStatusHandler(this));

            // Startup check for a session restored from storage; fire-and-forget, so IsLoggedIn
            // stays false until the check completes and broadcasts.
            if (_authProvider.IsAuthenticated)
            {
                // Validate user is entitled access to use this product.
                _ = ValidateLicenseEntitlementsAsync().ContinueWith(t =>
                        Log.Error("Startup entitlement validation failed.", t.Exception),
                     TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Broadcasts the current login status to all subscribers.
        /// </summary>
        private void BroadcastLoginStatus()
        {
            _broadcastEventHandler.Raise();
        }

        /// <summary>
        /// Performs Trimble ID login with license entitlement validation and returns a result enum.
        /// Distinguishes a missing license (NoLicense, the user is signed out) from an unreachable
        /// service (NetworkError, the session is kept so the user can retry).
        /// </summary>
        /// <returns>Login result enum describing the outcome.</returns>
        public async Task<LoginResult> LoginAsync()
        {
            var result = LoginResult.Failed;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (!await _authProvider.AuthenticateAsync())
                {
                    Log.Info("User authentication failed");
                    stopwatch.Stop();
                    _analytics?.TrackLoginFailed("unknown");
                }
                else
                {
                    Log.Info("User authentication successful");

                    // IsLoggedIn needs a valid entitlement as well as authentication, so a
                    // successful sign-in still reports logged out until this check returns
                    // Entitled.
                    var entitlement = await ValidateLicenseEntitlementsAsync();
                    stopwatch.Stop();

                    switch (entitlement)
                    {
                        case EntitlementCheckResult.Entitled:
                            _analytics?.TrackLoginCompleted(stopwatch.ElapsedMilliseconds);
                            result = LoginResult.Success;
                            break;

                        case EntitlementCheckResult.NotEntitled:
                            {
                                // Definitive deny: sign out so the next login starts a fresh flow.
                                Log.Info("User does not have required feature 'FEA-SKP-RVT-PLTN' - signing out user");
                                // Signing out clears the cached entitlement too, so IsLoggedIn
                                // reads false in the broadcast that follows.
                                await _authProvider.SignOutAsync(singleSignOut: true);
                                _analytics?.TrackLoginFailed("entitlement_missing");
                                result = LoginResult.NoLicense;
                                break;
                            }

                        case EntitlementCheckResult.Unavailable:
                            // Transient failure: keep the session alive so the user can retry.
                            Log.Warning("Could not verify license entitlement (network or service error) - keeping the session so the user can retry");
                            _analytics?.TrackLoginFailed("network_error");
                            result = LoginResult.NetworkError;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Log.Error("Login exception:", ex);
                string errorCode = MapExceptionToLoginErrorCode(ex);
                _analytics?.TrackLoginFailed(errorCode);
                // TaskCanceledException derives from OperationCanceledException, so a timed-out
                // request is also reported as user_cancelled.
                result = errorCode switch
                {
                    "user_cancelled" => LoginResult.Cancelled,
                    "network_error" => LoginResult.NetworkError,
                    _ => LoginResult.Failed
                };
            }

            // Always broadcast, whatever the outcome, so the UI reflects sign-outs and failures as
            // well as successes.
            BroadcastLoginStatus();
            return result;
        }

        /// <summary>
        /// Maps exception types to standardized login error codes.
        /// </summary>
        /// <param name="ex">Exception to categorize.</param>
        /// <returns>Standardized error code matching LoginErrorCode cases.</returns>
        private static string MapExceptionToLoginErrorCode(Exception ex)
        {
            return ex switch
            {
                OperationCanceledException => "user_cancelled",
                HttpRequestException => "network_error",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Performs Trimble ID logout operation.
        /// </summary>
        /// <returns>True if logout successful, false otherwise.</returns>
        public async Task<bool> LogoutAsync()
        {
            try
            {
                // Single sign-out, so the user is not silently signed back in from a cached session.
                var signedOut = await _authProvider.SignOutAsync(true);
                Log.Info($"Logout process {(signedOut ? "completed successfully" : "failed")}");
            }
            catch (Exception ex)
            {
                Log.Error("Logout exception: ", ex);
            }

            BroadcastLoginStatus();

            // Reports success from the resulting state rather than from the SignOutAsync result.
            return !IsLoggedIn;
        }

        /// <summary>
        /// Validates user license entitlements by calling the EMS Entitlements API.
        /// Checks if the user has the required feature ID for the Revit translator.
        /// </summary>
        /// <returns>
        /// Definitive entitlement outcome:
        /// <see cref="EntitlementCheckResult.Entitled"/> when the user has
        /// FEA-SKP-RVT-PLTN, <see cref="EntitlementCheckResult.NotEntitled"/> when
        /// the feature is definitively absent, or
        /// <see cref="EntitlementCheckResult.Unavailable"/> when the check could
        /// not complete (network, timeout, EMS body-level error).
        /// </returns>
        private async Task<EntitlementCheckResult> ValidateLicenseEntitlementsAsync()
        {
            try
            {
                var accessToken = await _authProvider.GetUserAccessTokenAsync();
                if (string.IsNullOrEmpty(accessToken))
                {
                    Log.Error("Cannot validate license entitlements - no user access token available");
                    return EntitlementCheckResult.Unavailable;
                }

                var result = await _authProvider.ValidateUserEntitlementAsync(accessToken, "FEA-SKP-RVT-PLTN");
                // Broadcasts as soon as the check ends, so the startup path updates subscribers
                // without going through LoginAsync.
                BroadcastLoginStatus();

                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException ||
                                       ex is TaskCanceledException ||
                                       ex is OperationCanceledException ||
                                       ex is TimeoutException)
            {
                Log.Error("Error validating license entitlements: ", ex);
                return EntitlementCheckResult.Unavailable;
            }
        }

        /// <summary>
        /// Releases resources used by the authentication process.
        /// </summary>
        public void Dispose()
        {
            // Disposes the provider it was given, so the provider must not be used after this
            // service is disposed.
            _authProvider?.Dispose();
        }

        /// <summary>
        /// Handler to notify subscribers of the login event status
        /// </summary>
        public class BroadcastLoginStatusHandler : IExternalEventHandler
        {
            private TrimbleLoginService _loginService;
            public BroadcastLoginStatusHandler(TrimbleLoginService service)
            {
                _loginService = service;
            }
            /// <summary>
            /// Gets invoked by Revit external event handler
            /// </summary>
            /// <param name="app"></param>
            public void Execute(UIApplication app)
            {
                // Raise login status change events to notify subscribers. This is run on the UI thread as required by Revit.
                _loginService.OnLoginChanged?.Invoke(this, _loginService.IsLoggedIn);
            }

            public string GetName()
            {
                return "Broadcast Login Status Handler";
            }
        }
    }
}
