    /*
     * Publishes the active Revit document to a Trimble Connect folder in two stages.
     * TryQueuePublish stores one pending request under a lock and raises an ExternalEvent. Execute
     * then runs on Revit's API thread: it takes the request, marks the handler as running, and
     * writes an RVT path and a TRB into a new temp directory. It hands the upload to a thread-pool
     * task, so the upload continues after Execute returns. Each started publish ends in Finish,
     * which calls the caller's OnCompleted, deletes the temp directory and clears the running flag
     * so the next request can be accepted. Register resolves the converter once, and Shutdown
     * clears it together with the event and the handler.
     */
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Microsoft.Extensions.DependencyInjection;
    using Brimeto.Valnotec.SolreLioToRevit.Data.Connect;
    using Brimeto.Valnotec.SolreLioToRevit.Data.Converters.Interfaces;
    using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
    using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
    using Brimeto.Valnotec.SolreLioToRevit.Domain;
    using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

    namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler
    {
        /// <summary>
        /// Finish invokes OnCompleted, either on Revit's thread when Execute fails or on a
        /// thread-pool thread after the upload. The token is checked once after TRB generation and
        /// is also passed to the upload.
        /// </summary>
        public sealed record ConnectTrbPublishRequest(
            string ProjectId,
            string ProjectLocation,
            string FolderId,
            string PublishFileName,
            Action<ConnectTrbPublishResult> OnCompleted,
            CancellationToken CancellationToken = default)
        {
        }

        /// <summary>
        /// When Success is false, Cancelled separates a user cancellation from a failure.
        /// ErrorMessage holds text only for results built by Fail.
        /// </summary>
        public sealed record ConnectTrbPublishResult(
            bool Success,
            string FileName,
            string UploadedFileId,
            string UploadedVersionId,
            string ErrorMessage,
            bool Cancelled = false,
            long? UploadedSizeKb = null)
        {
            /// <summary>
            /// For a publish, uploadedSizeKb is the sum of the RVT and TRB sizes in whole
            /// kilobytes.
            /// </summary>
            public static ConnectTrbPublishResult Ok(string fileName, string fileId, string versionId, long? uploadedSizeKb = null) =>
                new(true, fileName, fileId, versionId, string.Empty, false, uploadedSizeKb);

            public static ConnectTrbPublishResult Fail(string fileName, string errorMessage) =>
                new(false, fileName, null, null, errorMessage);

            public static ConnectTrbPublishResult CancelledByUser(string fileName) =>
                new(false, fileName, null, null, string.Empty, Cancelled: true);
        }

        public sealed class ConnectTrbPublishExternalRequest : IExternalEventHandler
        {
            #region Fields

            private static ConnectTrbPublishExternalRequest _instance;
            private static ExternalEvent _externalEvent;
            private static IRvtTrbConverter _rvtTrbConverter;

            /// <summary>
            /// The lock guards both fields below. _pendingRequest is set in TryQueuePublish and
            /// cleared in Execute. _isRunning is set in Execute and cleared in Finish, so at most
            /// one publish waits or runs at a time.
            /// </summary>
            private readonly object _gate = new();
            private ConnectTrbPublishRequest _pendingRequest;
            private bool _isRunning;

            #endregion

            #region Public methods

            public static void Register()
            {
                _instance ??= new ConnectTrbPublishExternalRequest();
                _externalEvent ??= ExternalEvent.Create(_instance);
                _rvtTrbConverter ??= ServiceContainer.ConvertorServiceProvider().GetRequiredService<IRvtTrbConverter>();
            }

            public static void Shutdown()
            {
                _externalEvent?.Dispose();
                _externalEvent = null;
                _instance = null;
                _rvtTrbConverter = null;
            }

            public static bool TryQueuePublish(ConnectTrbPublishRequest request)
            {
                if (_externalEvent == null || _instance == null)
                {
                    Log.Error("Connect TRB publish ExternalEvent was not registered.");
                    return false;
                }

                // A blank project id is rejected before anything is reserved or raised.
                if (string.IsNullOrWhiteSpace(request.ProjectId))
                {
                    return false;
                }

                lock (_instance._gate)
                {
                    // A publish that is waiting or running blocks a new one, which gets false
                    // rather than being queued.
                    if (_instance._isRunning || _instance._pendingRequest != null)
                    {
                        return false;
                    }
                    _instance._pendingRequest = request;
                }

                // Raise is called outside the lock, after the request is already stored.
                _ = _externalEvent.Raise();
                return true;
            }

            #endregion

            #region IExternalEventHandler

            public void Execute(UIApplication application)
            {
                ConnectTrbPublishRequest request;
                lock (_gate)
                {
                    // Moving the request out and setting _isRunning inside one lock leaves no
                    // moment where both are clear while work is still in progress.
                    request = _pendingRequest;
                    _pendingRequest = null;
                    if (request == null)
                    {
                        return;
                    }

                    _isRunning = true;
                }

                var publishFileName = request.PublishFileName;
                string tempDir = null;

                try
                {
                    var uiDocument = application.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document is available for publish.");
                    var document = uiDocument.Document;
                    var viewToExport = document.FindPublishView(uiDocument.ActiveView);

                    // A "N"-format GUID is 32 hex digits with no hyphens, which gives each publish
                    // its own directory.
                    tempDir = Path.Combine(
                        Path.GetTempPath(),
                        "TrimbleValnoTecRevit",
                        "connect-publish",
                        Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDir);

                    var sourceRvtPath = document.FindRvtPathForPublish(tempDir, publishFileName);
                    // GetResult blocks the API thread until the TRB is written, because the
                    // document may only be read while Execute is running.
                    var tempTrbPath = _rvtTrbConverter?.GenerateTrbAsync(application, document, viewToExport, tempDir, publishFileName).GetAwaiter().GetResult();

                    // Cancellation is checked only here before the upload; a later cancellation
                    // reaches the upload through the token.
                    if (request.CancellationToken.IsCancellationRequested)
                    {
                        Finish(request, ConnectTrbPublishResult.CancelledByUser(publishFileName), tempDir);
                        return;
                    }

                    var auth = ServiceContainer.AuthenticationServiceProvider().GetRequiredService<TrimbleAuthenticationProvider>();

                    // This is fire-and-forget. _isRunning stays true until UploadAsync calls
                    // Finish, so no new publish is accepted while the upload runs. The token
                    // getter is passed as a delegate, so the upload fetches the token itself.
                    _ = Task.Run(() => UploadAsync(request, auth.GetUserAccessTokenAsync, sourceRvtPath, tempTrbPath, tempDir));
                }
                catch (Exception ex)
                {
                    // This catch covers failures before the upload starts. tempDir may still be
                    // null here, and Finish skips cleanup in that case.
                    Log.Error("Connect TRB publish failed.", ex);
                    ConnectTelemetry.ReportOperationFailed("publish", ex.GetType().Name, ex.Message, request.ProjectId);
                    Finish(request, ConnectTrbPublishResult.Fail(publishFileName, ex.Message), tempDir);
                }
            }

            #endregion

            #region Async implementation

            private async Task UploadAsync(
                ConnectTrbPublishRequest request,
                Func<Task<string>> getAccessTokenAsync,
                string sourceRvtPath,
                string tempTrbPath,
                string tempDir)
            {
                TrimbleConnectUploadResult uploaded;
                try
                {
                    uploaded = await TrimbleConnectService.UploadPackageToProjectAsync(
                        getAccessTokenAsync,
                        request.ProjectId,
                        request.ProjectLocation,
                        request.FolderId,
                        sourceRvtPath,
                        tempTrbPath,
                        request.CancellationToken).ConfigureAwait(false);

                    // Integer division truncates. For example, 2,621,440 bytes gives 2560 KB and a
                    // 1023-byte file gives 0, so the total is 2560.
                    var sizeKb = TryGetSizeKb(sourceRvtPath) + TryGetSizeKb(tempTrbPath);
                    Finish(request, ConnectTrbPublishResult.Ok(uploaded.Name, uploaded.FileId, uploaded.VersionId, sizeKb), tempDir);
                }
                catch (OperationCanceledException) when (request.CancellationToken.IsCancellationRequested)
                {
                    Log.Info($"Connect publish of '{request.PublishFileName}' cancelled by user.");
                    Finish(request, ConnectTrbPublishResult.CancelledByUser(request.PublishFileName), tempDir);
                }
                catch (Exception ex)
                {
                    Log.Error("Connect TRB publish failed.", ex);
                    ConnectTelemetry.ReportOperationFailed("publish", ex.GetType().Name, ex.Message, request.ProjectId);
                    Finish(request, ConnectTrbPublishResult.Fail(request.PublishFileName, ex.Message), tempDir);
                }
            }

            /// <summary>
            /// Exceptions from the callback are logged and not rethrown, so the cleanup and the
            /// flag reset in finally still run.
            /// </summary>
            private void Finish(ConnectTrbPublishRequest request, ConnectTrbPublishResult result, string tempDir)
            {
                try
                {
                    request.OnCompleted(result);
                }
                catch (Exception ex)
                {
                    Log.Error("Connect publish completion handler failed.", ex);
                }
                finally
                {
                    if (!string.IsNullOrWhiteSpace(tempDir))
                    {
                        TryDeleteDirectoryQuietly(tempDir);
                    }

                    // The flag is cleared after the temp directory is deleted, so a new publish is
                    // accepted only once cleanup has been attempted.
                    lock (_gate)
                    {
                        _isRunning = false;
                    }
                }
            }

            public string GetName() => "Trimble Connect TRB publish";

            /// <summary>
            /// This returns 0 for an empty or missing path or any IO error, so measuring the size
            /// never turns a successful upload into a failure.
            /// </summary>
            private static long TryGetSizeKb(string path)
            {
                try
                {
                    return !string.IsNullOrEmpty(path) && File.Exists(path)
                        ? new FileInfo(path).Length / 1024
                        : 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }

            /// <summary>
            /// The delete is recursive, and a failure only logs a warning, so cleanup never throws
            /// into Finish.
            /// </summary>
            private static void TryDeleteDirectoryQuietly(string path)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"Failed to clean up temporary publish output: {path}. {ex.Message}");
                }
            }

            #endregion
        }
    }
