    /*
     * Queues one Connect-sourced TRB import and runs it on Revit's API thread through an
     * ExternalEvent. Register creates the single handler and its event, and TryQueueImport
     * reserves the handler's ImportRequestSlot before raising that event. Execute reads the
     * reserved request, runs TrbImporter.Import, and on an exception logs it, cleans up the source
     * file and shows a warning box. The slot is released in finally, so the next import can be
     * queued. Shutdown disposes the event and clears both statics, so Register must run again
     * before anything can be queued.
     */
    using System;
    using Autodesk.Revit.UI;
    using Brimeto.Valnotec.SolreLioToRevit.Domain;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

    namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler
    {
        /// <summary>
        /// Marshals a Connect-sourced TRB import onto Revit's API thread.
        /// </summary>
        public sealed class ConnectTrbImportExternalRequest : IExternalEventHandler
        {
            #region Fields

            private static ConnectTrbImportExternalRequest _instance;
            private static ExternalEvent _externalEvent;

            private readonly ImportRequestSlot _slot = new();

            #endregion

            #region Public methods

            public static void Register()
            {
                // The ??= assignments make repeat Register calls reuse the existing handler and
                // event instead of creating a second pair.
                _instance ??= new ConnectTrbImportExternalRequest();
                _externalEvent ??= ExternalEvent.Create(_instance);
            }

            public static void Shutdown()
            {
                _externalEvent?.Dispose();
                _externalEvent = null;
                _instance = null;
            }

            public static bool TryQueueImport(
                string localPath,
                bool deleteSourceFileAfterCompletion,
                bool isSkp = false,
                string tcProjectId = null,
                ImportSource source = ImportSource.TrimbleConnect)
            {
                // Without Register, or after Shutdown, nothing is reserved or raised.
                if (_externalEvent == null || _instance == null)
                {
                    Log.Error("Connect TRB import ExternalEvent was not registered.");
                    return false;
                }

                // This fails while an earlier request is still reserved or executing, so a second
                // import is rejected instead of replacing the first.
                if (!_instance._slot.TryReserve(new ImportRequestSlot.Request(localPath, deleteSourceFileAfterCompletion, isSkp, tcProjectId, source)))
                {
                    return false;
                }

                var result = _externalEvent.Raise();
                if (result is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut)
                {
                    // Revit never invokes Execute for this request, so free the slot we just reserved.
                    _instance._slot.Release();
                    Log.Warning($"Revit did not accept the Connect import request ({result}).");
                    return false;
                }

                return true;
            }

            #endregion

            #region IExternalEventHandler

            public void Execute(UIApplication application)
            {
                // If the event is raised while the slot is empty, the handler does nothing.
                var request = _slot.Current;
                if (request == null)
                {
                    return;
                }

                try
                {
                    // Source is passed before TcProjectId here, which is the reverse of the order
                    // in the request record.
                    TrbImporter.Import(application, request.Value.LocalPath, request.Value.DeleteSourceFileAfterCompletion, request.Value.IsSkp, request.Value.Source, request.Value.TcProjectId);
                }
                catch (Exception ex)
                {
                    Log.Error("Connect TRB import failed.", ex);
                    // The import threw, so the source file may still be on disk; it is cleaned up
                    // using the request's own delete flag.
                    TrbImporter.TryDeleteTempFile(request.Value.LocalPath, request.Value.DeleteSourceFileAfterCompletion);
                    System.Windows.MessageBox.Show(
                        UiStrings.ConnectImportFailed,
                        UiStrings.ConnectImportTitle,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
                finally
                {
                    // Releasing in finally frees the slot after both success and failure;
                    // otherwise every later TryQueueImport would return false.
                    _slot.Release();
                }
            }

            public string GetName() => "Trimble Connect TRB import";

            #endregion
        }
    }
