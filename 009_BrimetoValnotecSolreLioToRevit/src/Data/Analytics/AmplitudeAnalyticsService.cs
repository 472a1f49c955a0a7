/*
 * Turns each Track call into a named event with an optional property dictionary and posts it as
 * JSON to the analytics endpoint. Every Track method goes through SendEventFireAndForget, which
 * stamps the event time on the caller's thread and runs SendEventAsync on the thread pool, logging
 * any failure instead of throwing. SendEventAsync fetches a bearer token (dropping the event if
 * there is none), the persisted device id and the TID, then wraps the properties with the session
 * id and the user properties from AnalyticsEnrichment. Only TrackLogoutInitiated waits for its
 * send; every other Track call returns as soon as the task is queued. The state shared across
 * events is the per-instance session id and the cached TID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID.DTOs;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Analytics
{
    /// <summary>
    /// Amplitude analytics service. This is the data layer's IAnalyticsService 
    /// implementation: it posts events to the analytics backend. Callers depend on
    /// Domain.Analytics.IAnalyticsService, so the implementation — and the
    /// transport details it holds — stays out of the UI and Application layers.
    /// </summary>
    public class AmplitudeAnalyticsService : IAnalyticsService
    {
        // How long TrackLogoutInitiated may block the caller.
        private static readonly System.TimeSpan LogoutSendTimeout = System.TimeSpan.FromSeconds(3);

        /// <summary>
        /// Used for every post; this class sends through it but never disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly TrimbleAuthenticationProvider _authProvider;
        private readonly DeviceIdProvider _deviceIdProvider;
        private readonly AnalyticsEnrichment _enrichment;
        private readonly Anonymizer _anonymizer;
        /// <summary>
        /// Milliseconds since the Unix epoch when the instance is built, sent as session_id on
        /// every event, so all events from one instance group into one session.
        /// </summary>
        private readonly long _sessionId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Analytics event endpoint.
        /// </summary>
        private readonly string _analyticsUrl = "https://api.analytics.example/analytics/v2/event";

        /// <summary>
        /// The current user's TID, cached after the first successful lookup so the
        /// event stream has one stable user_id per host run.
        /// </summary>
        private string _cachedTid;

        /// <summary>
        /// All five dependencies are required; a null argument throws ArgumentNullException before
        /// any field is used.
        /// </summary>
        public AmplitudeAnalyticsService(HttpClient httpClient, TrimbleAuthenticationProvider authProvider, DeviceIdProvider deviceIdProvider, AnalyticsEnrichment enrichment, Anonymizer anonymizer)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _authProvider = authProvider ?? throw new ArgumentNullException(nameof(authProvider));
            _deviceIdProvider = deviceIdProvider ?? throw new ArgumentNullException(nameof(deviceIdProvider));
            _enrichment = enrichment ?? throw new ArgumentNullException(nameof(enrichment));
            _anonymizer = anonymizer ?? throw new ArgumentNullException(nameof(anonymizer));
        }

        /// <summary>
        /// Events without properties pass null, so SendEventAsync leaves event_properties out of
        /// the payload.
        /// </summary>
        public void TrackSessionStarted() => SendEventFireAndForget("Session Started", null);
        public void TrackLoginInitiated() => SendEventFireAndForget("Login Initiated", null);
        /// <summary>
        /// The duration is sent under the key exactly as measured by the caller; this method does
        /// no conversion.
        /// </summary>
        public void TrackLoginCompleted(long authDurationMs) => SendEventFireAndForget("Login Completed", new Dictionary<string, object> { { "Auth Duration Ms", authDurationMs } });
        public void TrackLoginFailed(string errorCode) => SendEventFireAndForget("Login Failed", new Dictionary<string, object> { { "Error Code", errorCode } });

        /// <summary>
        /// Starts from the shared import-source and project-id properties, then adds size, settings
        /// and selection details. Null settings or a null selection just leave their keys out.
        /// </summary>
        public void TrackImportStarted(ImportSource source, long fileSizeBytes, HashedProjectId? tcProjectId, ImportSelectionSummary selection, ImportSettingsSnapshot settings)
        {
            var props = BuildImportProps(source, tcProjectId);
            // Integer division truncates: 1,536,000 bytes gives 1500 and 1023 bytes gives 0.
            props["File Size Kb"] = fileSizeBytes / 1024;

            if (settings != null)
            {
                props["Level Assignment Mode"] = settings.LevelAssignmentMode;
                // The tolerance key is added only when the nullable value is set.
                if (settings.LevelElevationToleranceMm is int tol)
                    props["Level Elevation Tolerance Mm"] = tol;
                props["Separate Layers"] = settings.SeparateLayers;
                props["Max Faces For Floor Processing"] = settings.MaxFacesForFloorProcessing;
                props["Max Shapes Per Family"] = settings.MaxShapesPerFamily;
            }

            if (selection != null)
            {
                props["Import All"] = selection.ImportAll;
                // The per-category counts are sent only for a partial selection; when everything
                // is imported only Import All = true is sent.
                if (!selection.ImportAll)
                {
                    props["Candidates Count"] = selection.CandidatesCount;
                    props["Selected Count"] = selection.SelectedCount;
                    props["Native Count"] = selection.NativeCount;
                    props["Solid Family Count"] = selection.SolidFamilyCount;
                    props["Mesh Count"] = selection.MeshCount;
                    props["Mesh Family Count"] = selection.MeshFamilyCount;
                    props["Overridden Count"] = selection.OverriddenCount;
                }
            }

            SendEventFireAndForget("Import Started", props);
        }

        /// <summary>
        /// The import source is sent through ToAnalyticsValue, as in the other import events,
        /// rather than as the raw enum.
        /// </summary>
        public void TrackImportAbandoned(ImportSource source, string stage) => SendEventFireAndForget("Import Abandoned", new Dictionary<string, object> {
            { "Import Source", source.ToAnalyticsValue() },
            { "Stage", stage }
        });

        public void TrackMaterialsSwapped(int materialsSwappedCount, long durationMs) => SendEventFireAndForget("Materials Swapped", new Dictionary<string, object> {
            { "Materials Swapped Count", materialsSwappedCount },
            { "Duration Ms", durationMs }
        });

        public void TrackSettingsOpened() => SendEventFireAndForget("Settings Opened", null);
        public void TrackSettingChanged(string settingName, string newValue) => SendEventFireAndForget("Setting Changed", new Dictionary<string, object> { { "Setting Name", settingName }, { "New Value", newValue } });
        public void TrackVersionViewed() => SendEventFireAndForget("Version Viewed", null);

        /// <summary>
        /// Wait's true-or-false result is ignored: after the timeout the send keeps running on the
        /// thread pool. Send errors are caught inside the task, so they do not surface through this
        /// wait.
        /// </summary>
        public void TrackLogoutInitiated()
        {
            // Bound the synchronous wait to LogoutSendTimeout so the host can't hang
            // on an unsent event.
            SendEventFireAndForget("Logout Initiated", null)
                .Wait(LogoutSendTimeout);
        }

        public void TrackConnectPanelToggled() => SendEventFireAndForget("Connect Panel Toggled", null);
        public void TrackValnoTecPanelToggled() => SendEventFireAndForget("ValnoTec Panel Toggled", null);

        public void TrackWarehouseWindowOpened() => SendEventFireAndForget("Warehouse Window Opened", null);

        /// <summary>
        /// Outcome and extension are always sent (null values included); the interrupt reason and
        /// size are added only when present.
        /// </summary>
        public void TrackWarehouseDownloadFinished(string outcome, string interruptReason, string fileExtension, long? fileSizeKb)
        {
            var props = new Dictionary<string, object>
            {
                { "Outcome", outcome },
                { "File Extension", fileExtension }
            };
            // An empty reason is treated the same as null and the key is omitted.
            if (!string.IsNullOrEmpty(interruptReason)) props["Interrupt Reason"] = interruptReason;
            if (fileSizeKb.HasValue) props["File Size Kb"] = fileSizeKb.Value;

            SendEventFireAndForget("Warehouse Download Finished", props);
        }

        public void TrackInfoWindowOpened(string entryPoint, string initialSlide, string updateStatus) => SendEventFireAndForget("Info Window Opened", new Dictionary<string, object> {
            { "Entry Point", entryPoint },
            { "Initial Slide", initialSlide },
            { "Update Status", updateStatus }
        });

        public void TrackInfoSlideViewed(string slideName, int slideIndex, string navigationMethod) => SendEventFireAndForget("Info Slide Viewed", new Dictionary<string, object> {
            { "Slide Name", slideName },
            { "Slide Index", slideIndex },
            { "Navigation Method", navigationMethod }
        });

        public void TrackInfoWindowClosed(string closeMethod, string lastSlide, int slidesViewedCount, int timeOpenSeconds) => SendEventFireAndForget("Info Window Closed", new Dictionary<string, object> {
            { "Close Method", closeMethod },
            { "Last Slide", lastSlide },
            { "Slides Viewed Count", slidesViewedCount },
            { "Time Open Seconds", timeOpenSeconds }
        });

        /// <summary>
        /// Trigger, status and installed version are always sent; latest version and failure reason
        /// only when non-empty.
        /// </summary>
        public void TrackUpdateCheckCompleted(string checkTrigger, string updateStatus, string installedVersion, string latestVersion, string failureReason)
        {
            var props = new Dictionary<string, object>
            {
                { "Check Trigger", checkTrigger },
                { "Update Status", updateStatus },
                { "Installed Version", installedVersion }
            };
            if (!string.IsNullOrEmpty(latestVersion)) props["Latest Version"] = latestVersion;
            if (!string.IsNullOrEmpty(failureReason)) props["Failure Reason"] = failureReason;
            SendEventFireAndForget("Update Check Completed", props);
        }

        public void TrackUpdateDownloadClicked(string installedVersion, string latestVersion, string entryPoint)
        {
            var props = new Dictionary<string, object>
            {
                { "Installed Version", installedVersion },
                { "Entry Point", entryPoint }
            };
            if (!string.IsNullOrEmpty(latestVersion)) props["Latest Version"] = latestVersion;
            SendEventFireAndForget("Update Download Clicked", props);
        }

        public void TrackInfoLinkClicked(string linkName, string slideName) => SendEventFireAndForget("Info Link Clicked", new Dictionary<string, object> {
            { "Link Name", linkName },
            { "Slide Name", slideName }
        });
        public void TrackTrimbleProductClicked(string productName, int productPosition, string destinationUrl) => SendEventFireAndForget("Brimeto Product Clicked", new Dictionary<string, object> {
            { "Product Name", productName },
            { "Product Position", productPosition },
            { "Destination Url", destinationUrl }
        });

        /// <summary>
        /// The entity name is never sent as is; only its salted hash goes out.
        /// </summary>
        public void TrackImportEntityFailed(ImportEntityFailure f)
        {
            // When EntityName is null or empty, HashProjectId returns null, so "Entity Name Hash"
            // is still present but with a null value.
            var props = new Dictionary<string, object>
            {
                { "Import Id", f.ImportId },
                { "Import Source", f.Source.ToAnalyticsValue() },
                { "Entity Kind", f.EntityKind },
                { "IFC Class", f.IfcClass },
                { "Exception Type", f.ExceptionType },
                { "Error Message", f.ErrorMessage },
                { "Error Fingerprint", f.ErrorFingerprint },
                { "Throw Site", f.ThrowSite },
                { "Entity Name Hash", _anonymizer.HashProjectId(f.EntityName)?.Value },
                { "Pass", f.Pass },
                { "Is First Failure", f.IsFirstFailure },
                { "Recent Log", f.RecentLog }
            };
            // Unwraps the nullable and then sends the hash's inner Value, not the wrapper struct.
            if (f.TcProjectId != null) props["TC Project Id"] = f.TcProjectId.Value.Value;
            SendEventFireAndForget("Import Entity Failed", props);
        }

        /// <summary>
        /// Fixed counters are always sent; error details, health counters, per-kind maps and
        /// fingerprints are added only when they carry data, which keeps successful imports small.
        /// </summary>
        public void TrackImportFinished(ImportFinished f)
        {
            var props = new Dictionary<string, object>
            {
                { "Import Id", f.ImportId },
                { "Import Source", f.Source.ToAnalyticsValue() },
                { "Outcome", f.Outcome.ToAnalyticsValue() },
                { "Duration Ms", f.DurationMs },
                { "Elements Total", f.ElementsTotal },
                { "Elements Succeeded", f.ElementsSucceeded },
                { "Elements Failed", f.ElementsFailed },
            };
            if (!string.IsNullOrEmpty(f.ErrorType)) props["Error Type"] = f.ErrorType;
            if (!string.IsNullOrEmpty(f.FailureStage)) props["Failure Stage"] = f.FailureStage;
            if (!string.IsNullOrEmpty(f.ExceptionType)) props["Exception Type"] = f.ExceptionType;
            if (!string.IsNullOrEmpty(f.ThrowSite)) props["Throw Site"] = f.ThrowSite;
            // Health counters are sent only when a health summary is attached; otherwise none of
            // the eight keys appear.
            if (f.Health is ImportHealth h)
            {
                props["Suppressed Warnings"] = h.SuppressedWarnings;
                props["Unhandled Warnings"] = h.UnhandledWarnings;
                props["Auto Resolved Errors"] = h.AutoResolvedErrors;
                props["Critical Errors"] = h.CriticalErrors;
                props["Geometry Fallbacks"] = h.GeometryFallbacks;
                props["Geometry Errors"] = h.GeometryErrors;
                props["Hole Total"] = h.HoleTotal;
                props["Hole Unconsumed"] = h.HoleUnconsumed;
            }
            // The per-kind dictionaries are placed into the payload as they are and serialize as
            // nested JSON objects.
            if (f.FailedByKind.Count > 0) props["Failed By Kind"] = f.FailedByKind;
            if (f.SucceededByKind.Count > 0) props["Succeeded By Kind"] = f.SucceededByKind;
            // Each fingerprint becomes a small dictionary, so the list serializes as a JSON array
            // of {Fingerprint, Count} objects.
            if (f.TopFingerprints.Count > 0)
                props["Top Fingerprints"] = f.TopFingerprints.Select(fp => new Dictionary<string, object>
                {
                    { "Fingerprint", fp.Fingerprint },
                    { "Count", fp.Count }
                }).ToList();
            if (f.TcProjectId.HasValue) props["TC Project Id"] = f.TcProjectId.Value.Value;
            SendEventFireAndForget("Import Finished", props);
        }

        // Conversion phase.
        public void TrackConversionFailed(ImportSource source, string errorType)
        {
            // Only the source and error type are sent; no timing or size accompanies a failed
            // conversion.
            SendEventFireAndForget("Conversion Failed", new Dictionary<string, object>
            {
                { "Import Source", source.ToAnalyticsValue() },
                { "Error Type", errorType },
            });
        }

        public void TrackConversionCompleted(ImportSource source, long durationMs, long skpSizeKb, long trbSizeKb)
        {
            // Duration and both sizes are passed through as given; the caller supplies them
            // already in milliseconds and kilobytes.
            SendEventFireAndForget("Conversion Completed", new Dictionary<string, object>
            {
                { "Import Source", source.ToAnalyticsValue() },
                { "Duration Ms", durationMs },
                { "Skp Size Kb", skpSizeKb },
                { "Trb Size Kb", trbSizeKb },
            });
        }

        // Publish / upload phase.
        public void TrackPublishStarted(HashedProjectId? tcProjectId)
        {
            // With no project id this dictionary stays empty, and SendEventAsync then omits
            // event_properties entirely.
            var props = new Dictionary<string, object>();
            if (tcProjectId.HasValue) props["TC Project Id"] = tcProjectId.Value.Value;
            SendEventFireAndForget("Publish Started", props);
        }

        public void TrackPublishFinished(
            string outcome, long durationMs, long? fileSizeKb, HashedProjectId? tcProjectId)
        {
            var props = new Dictionary<string, object>
            {
                { "Outcome", outcome },
                { "Duration Ms", durationMs },
            };
            // The size is optional and left out when the caller has no value.
            if (fileSizeKb.HasValue) props["File Size Kb"] = fileSizeKb.Value;
            if (tcProjectId.HasValue) props["TC Project Id"] = tcProjectId.Value.Value;
            SendEventFireAndForget("Publish Finished", props);
        }

        /// <summary>
        /// The source is fixed to TrimbleConnect here, since these operations have no
        /// caller-supplied source.
        /// </summary>
        public void TrackConnectOperationFailed(string operation, string exceptionType, string errorMessage, HashedProjectId? tcProjectId)
        {
            var properties = new Dictionary<string, object>
            {
                { "Import Source", ImportSource.TrimbleConnect.ToAnalyticsValue() },
                { "Operation", operation },
                { "Exception Type", exceptionType },
                { "Error Message", errorMessage }
            };
            if (tcProjectId != null) properties["TC Project Id"] = tcProjectId.Value.Value;
            SendEventFireAndForget("Connect Operation Failed", properties);
        }

        /// <summary>
        /// Shared base for import events: the source is always present and the project id only when
        /// known.
        /// </summary>
        private static Dictionary<string, object> BuildImportProps(
            ImportSource source, HashedProjectId? tcProjectId)
        {
            var props = new Dictionary<string, object> { { "Import Source", source.ToAnalyticsValue() } };
            if (tcProjectId.HasValue) props["TC Project Id"] = tcProjectId.Value.Value;
            return props;
        }

        /// <summary>
        /// Returns the task so a caller can wait on it, as TrackLogoutInitiated does; every other
        /// caller ignores it.
        /// </summary>
        private Task SendEventFireAndForget(string eventType, IDictionary<string, object> properties)
        {
            // Captured before queuing, so event_time reflects when the Track call happened, not
            // when the send ran.
            long eventTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Task.Run moves the send off the Revit UI thread onto the thread pool.
            return Task.Run(async () =>
            {
                try
                {
                    await SendEventAsync(eventType, properties, eventTime);
                }
                catch (Exception ex)
                {
                    // Only the exception type and message are logged.
                    Log.Warning($"Analytics event '{eventType}' failed ({ex.GetType().Name}: {ex.Message})");
                }
            });
        }

        private async Task SendEventAsync(string eventType, IDictionary<string, object> properties, long eventTime)
        {
            // Without an access token the event is dropped silently, with no log and no retry.
            var accessToken = await _authProvider.GetUserAccessTokenAsync();
            if (string.IsNullOrEmpty(accessToken))
                return;

            // Same id across runs for this user, read from or created in isolated storage.
            var deviceId = _deviceIdProvider.GetOrCreate();
            // May be null when the user-info lookup fails; the event is then sent without user_id.
            var tid = await TryGetTidAsync();

            // The event time and session id are numbers in epoch milliseconds.
            var payload = new Dictionary<string, object>
            {
                { "api_version", "v2" },
                { "app_name", "revit-exporter" },
                { "session_id", _sessionId },
                { "event_type", eventType },
                { "event_time", eventTime },
                { "device_id", deviceId }
            };

            if (!string.IsNullOrEmpty(tid)) payload["user_id"] = tid;
            // Property dictionaries that are null or have no entries are both omitted, never sent
            // as an empty object.
            if (properties != null && properties.Count > 0) payload["event_properties"] = properties;

            // Plugin, Revit and OS versions are sent as user properties.
            payload["user_properties"] = new Dictionary<string, object>
            {
                { "Plugin Version", _enrichment.PluginVersion },
                { "Revit Version", _enrichment.RevitVersion },
                { "OS Platform", _enrichment.OsPlatform }
            };

            // Serialization follows each value's runtime type, so nested dictionaries and lists
            // become JSON objects and arrays.
            var jsonContent = JsonSerializer.Serialize(payload);

            using var request = new HttpRequestMessage(HttpMethod.Post, _analyticsUrl)
            {
                Content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0");
            request.Headers.Referrer = new Uri("https://www.google.com");

            // SendAsync does not throw on error status codes; network failures and timeouts do
            // throw and reach the catch in SendEventFireAndForget.
            using var response = await _httpClient.SendAsync(request);
            // The body is read on every response but used only in the warning.
            var respBody = await response.Content.ReadAsStringAsync();
            // A non-2xx status arrives here without throwing; log it so a rejected
            // event is not mistaken for a delivered one.
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning($"Analytics event '{eventType}' -> HTTP {(int)response.StatusCode} {response.ReasonPhrase}, Body: {respBody}");
            }
        }

        /// <summary>The user's TID from the authentication provider. Cached after the
        /// first successful lookup; a failure returns null and is retried on the
        /// next event.</summary>
        private async Task<string> TryGetTidAsync()
        {
            // Empty counts as missing, so a blank cached id is looked up again.
            if (!string.IsNullOrEmpty(_cachedTid)) return _cachedTid;

            try
            {
                TIDUserInfoResponseDTO info = await _authProvider.GetUserInfoAsync();
                // A null response or a null Id leaves the cache unset, so the next event tries the
                // lookup again.
                _cachedTid = info?.Id;
                return _cachedTid;
            }
            catch (Exception)
            {
                // The lookup failure is swallowed without logging; the event itself still goes out
                // without user_id.
                return null;
            }
        }
    }
}
