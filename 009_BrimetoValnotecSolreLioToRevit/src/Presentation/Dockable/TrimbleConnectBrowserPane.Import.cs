using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Brimeto.Valnotec.SolreLioToRevit.Data.Connect;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    public partial class TrimbleConnectBrowserPane
    {
        /// <summary>
        /// Imports the file opened in the embedded explorer: downloads it from the selected project
        /// (a .skp as it is, to be converted by the import; any other file as its TRB rendition) while
        /// the download dialog shows progress, then queues it for import on Revit's API thread.
        /// </summary>
        private async Task HandleConnectFileImportAsync(string fileId, string fileVersionId, string fileName)
        {
            string projectId = _selectedProjectId;
            string projectLocation = _selectedProjectLocation;
            bool isSkp = string.Equals(Path.GetExtension(fileName), ".skp", StringComparison.OrdinalIgnoreCase);

            var dialog = Dispatcher.Invoke(() =>
            {
                var progress = new ConnectDownloadDialog(fileName) { Owner = Window.GetWindow(this) };
                progress.Show();
                return progress;
            });

            string localPath;
            try
            {
                localPath = isSkp
                    ? await TrimbleConnectService.DownloadNativeToTempFileAsync(GetAccessTokenAsync, projectId, projectLocation, fileId, fileVersionId, fileName, dialog.CancellationToken)
                    : await TrimbleConnectService.DownloadTrbToTempFileAsync(GetAccessTokenAsync, projectId, projectLocation, fileId, fileVersionId, fileName, dialog.CancellationToken);
            }
            catch (OperationCanceledException) when (dialog.CancellationToken.IsCancellationRequested)
            {
                Log.Info($"Connect download of '{fileName}' cancelled by user.");
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Connect download failed.", ex);
                ConnectTelemetry.ReportOperationFailed("download", ex.GetType().Name, ex.Message, projectId);
                Dispatcher.Invoke(() => MessageBox.Show(
                    UiStrings.CommonMessageWithDetails(UiStrings.ConnectDownloadFailed, ex.Message),
                    UiStrings.ConnectImportTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning));
                return;
            }
            finally
            {
                dialog.CloseSafe();
            }

            // The downloaded copy is the import's to delete; a refused request deletes it here.
            if (!ConnectTrbImportExternalRequest.TryQueueImport(localPath, true, isSkp, projectId, ImportSource.TrimbleConnect))
            {
                TrimbleConnectService.DeleteDownload(localPath);
                Dispatcher.Invoke(() => MessageBox.Show(
                    UiStrings.ConnectImportAlreadyInProgress,
                    UiStrings.ConnectImportTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information));
            }
        }
    }
}
