/*
 * Hosts the Warehouse site in a WebView2 control inside one WPF window and turns .skp and .skm
 * downloads started there into imports. ShowSingleton creates the single instance or brings it
 * forward. OnLoaded then checks for the WebView2 runtime, creates an environment with its own
 * user-data folder, hooks DownloadStarting, injects the menu-picking script and navigates. A
 * qualifying download is redirected to a unique temp path, tracked in two dictionaries keyed by
 * its operation and shown in a progress dialog. Once it leaves InProgress, its entries are
 * removed, analytics is reported and the file is either queued for import or deleted. Signing out
 * closes the window, and closing releases the static instance, the subscriptions and the browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Warehouse
{
    /// <summary>
    /// The 3D Warehouse window: the official site rendered inside a WebView2
    /// control. Downloads are redirected to the temp folder and queued for
    /// import instead of being offered through the system download dialog.
    /// </summary>
    public partial class WarehouseWindow : Window
    {
        /// <summary>
        /// IsOnWarehouseHost compares this host against the browser's current Source. The injected
        /// script checks the same hostname with its own literal, so both must change together.
        /// </summary>
        private const string WarehouseHost = "3dwarehouse.valnotec.com";
        private const string WarehouseUrl = "https://" + WarehouseHost + "/";

        /// <summary>COM error REGDB_E_CLASSNOTREG, raised when the WebView2 runtime is missing.</summary>
        private const int WebView2RuntimeMissingHResult = unchecked((int)0x80040154);

        /// <summary>Keeps the window single-instance.</summary>
        private static WarehouseWindow _open;

        /// <summary>
        /// Null when TryGetLoginService fails, and every use checks for null first.
        /// </summary>
        private readonly ILoginService _loginService;
        /// <summary>
        /// Holds one progress dialog per download. ShowDownloadProgress adds the entry and
        /// OnDownloadStateChanged removes it once the download leaves InProgress, so only
        /// unfinished downloads remain here.
        /// </summary>
        private readonly Dictionary<CoreWebView2DownloadOperation, ConnectDownloadDialog> _downloadDialogs = new();
        /// <summary>
        /// Keeps the site's suggested file name from before the redirection, which may be empty. It
        /// is passed to QueueImport, and only the .skm branch there uses it.
        /// </summary>
        private readonly Dictionary<CoreWebView2DownloadOperation, string> _downloadNames = new();

        /// <summary>
        /// Page-context script: when a download menu of the Warehouse is
        /// clicked, it picks the entry that downloads the .skp — the newest
        /// "ValnoTec 20xx" when several versions are offered, "ValnoTec File"
        /// when the menu also carries other formats (clicking it may open a
        /// version submenu, which is then picked too) — and clicks it with a
        /// real-looking pointer event sequence. The picker is armed only after
        /// the click and the menu is never hidden (it may flash briefly).
        /// Injected into every document the WebView2 opens, but acts only on
        /// the Warehouse itself.
        /// </summary>
        private const string AutoPickSkpFormatScript = """
            (function () {
                // The script is injected into every document the WebView opens (sign-in pages, external links);
                // only the Warehouse itself gets the observer and the click listener.
                if (location.hostname.toLowerCase() !== '3dwarehouse.valnotec.com') return;
                const otherFormats = /\b(USDZ|GLB|Collada|STL|glTF)\b/i;
                const yearPattern = /ValnoTec\s+(20\d{2})/i;
                function staysOnSite(el) {
                    const links = [el.closest('a[href]'), ...el.querySelectorAll('a[href]')].filter(Boolean);
                    try { return links.every(link => new URL(link.href, location.href).hostname.toLowerCase() === location.hostname.toLowerCase()); }
                    catch { return false; }
                }
                function items(root) {
                    return [...root.querySelectorAll('a, button, li, [role="menuitem"], [role="option"]')]
                        .map(el => ({ el, text: (el.textContent || '').trim() }))
                        .filter(i => i.text && i.text.length < 40 && staysOnSite(i.el));
                }
                // The entry to click in a download menu: the newest "ValnoTec 20xx", or plain "ValnoTec File" when
                // it sits beside other formats (clicking it may open a version submenu, hence terminal: false).
                // A lone year entry outside a recognizable menu (other formats or several versions) is never picked.
                function pickTarget(root) {
                    const list = items(root);
                    const valnotecs = list.filter(i => /^ValnoTec\b/i.test(i.text));
                    if (!valnotecs.length) return null;
                    const isMenu = list.some(i => otherFormats.test(i.text))
                        || valnotecs.filter(i => yearPattern.test(i.text)).length >= 2;
                    if (!isMenu) return null;
                    let best = null, bestYear = 0;
                    for (const i of valnotecs) {
                        const m = yearPattern.exec(i.text);
                        if (m && parseInt(m[1], 10) > bestYear) { bestYear = parseInt(m[1], 10); best = i.el; }
                    }
                    if (best) return { el: best, terminal: true };
                    return { el: valnotecs[0].el, terminal: false };
                }
                // Model cards carry hidden download menus in their markup, so nothing is clicked unless the user
                // pressed a Download button moments ago; the menu is never hidden, it may flash briefly.
                let armedUntil = 0;
                // The site's handler may sit on an inner element and may need the full pointer sequence,
                // so descend to the deepest element carrying the text and fire real-looking events.
                function realClick(el) {
                    const text = (el.textContent || '').trim();
                    let deepest = el;
                    while (true) {
                        const inner = [...deepest.children].find(c => (c.textContent || '').trim() === text);
                        if (!inner) break;
                        deepest = inner;
                    }
                    for (const type of ['pointerdown', 'mousedown', 'pointerup', 'mouseup', 'click']) {
                        const Ctor = type.startsWith('pointer') && window.PointerEvent ? PointerEvent : MouseEvent;
                        deepest.dispatchEvent(new Ctor(type, { bubbles: true, cancelable: true, view: window }));
                    }
                }
                function tryPick(root) {
                    if (Date.now() > armedUntil) return;
                    const target = pickTarget(root);
                    if (!target || target.el.offsetParent === null) return;
                    armedUntil = target.terminal ? 0 : Date.now() + 1500;
                    realClick(target.el);
                }
                const observer = new MutationObserver(mutations => {
                    for (const mutation of mutations)
                        for (const node of mutation.addedNodes)
                            if (node.nodeType === 1) tryPick(node);
                });
                // document, not documentElement: this script runs before HTML parsing, when documentElement is null.
                observer.observe(document, { childList: true, subtree: true });
                document.addEventListener('click', e => {
                    // Synthetic clicks from realClick must not re-arm the picker.
                    if (!e.isTrusted) return;
                    const button = e.target.closest('button, [role="button"], a');
                    // The model cards' download button is icon-only, so the label also lives in aria/title.
                    const label = button && (button.textContent + ' ' + (button.getAttribute('aria-label') || '')
                        + ' ' + (button.getAttribute('title') || ''));
                    if (!button || !/\bdownload\b/i.test(label || '')) return;
                    armedUntil = Date.now() + 1500;
                    // Fallback for a menu that pre-exists in the DOM and only toggles visible on the click.
                    setTimeout(() => tryPick(document), 80);
                }, true);
            })();
            """;

        /// <summary>
        /// Use this rather than the constructor: a second request focuses the open window instead
        /// of creating another one.
        /// </summary>
        public static void ShowSingleton(IntPtr ownerHandle)
        {
            // _open is set before Show and cleared only in OnClosed, so any window that has not
            // closed yet is reused.
            if (_open is { } open)
            {
                // Activate alone does not restore a minimized window, so the state is reset first.
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }

            var window = new WarehouseWindow();
            // A zero handle means no owner. Otherwise the helper sets the native owner handle on
            // the WPF window; the helper instance itself does not need to be kept.
            if (ownerHandle != IntPtr.Zero)
                new WindowInteropHelper(window) { Owner = ownerHandle };
            // Assigned before Show, so the _open == this check in OnLoaded already holds for this
            // window.
            _open = window;
            window.Show();

            // Reported only for a newly created window; reactivation returns before this point.
            ReportWindowOpened();
        }

        /// <summary>Sends the usage ping; guarded so analytics can never disturb the window.</summary>
        private static void ReportWindowOpened()
        {
            // Resolving the provider can throw as well as the tracking call, so both are inside
            // the try.
            try
            {
                ServiceContainer.AuthenticationServiceProvider()
                    .GetService<IAnalyticsService>()
                    ?.TrackWarehouseWindowOpened();
            }
            catch (Exception)
            {
                // Analytics must never disturb the connector.
            }
        }

        /// <summary>Reports a finished download attempt; guarded so analytics can never disturb the import.</summary>
        private static void ReportDownloadFinished(string outcome, string? interruptReason, string? filePath)
        {
            try
            {
                // A null path becomes an empty string and gives an empty fileType. For example,
                // "chair_ab12.SKP" gives "skp".
                var fileType = Path.GetExtension(filePath ?? string.Empty).TrimStart('.').ToLowerInvariant();
                // Stays null when there is no path or the file no longer exists. Integer division
                // truncates, so 1,500 bytes gives 1 and anything under 1,024 bytes gives 0.
                long? sizeKb = null;
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    sizeKb = new FileInfo(filePath).Length / 1024;

                // GetService returns null for an unregistered service, and the ?. then skips
                // tracking.
                ServiceContainer.AuthenticationServiceProvider()
                    .GetService<IAnalyticsService>()
                    ?.TrackWarehouseDownloadFinished(outcome, interruptReason, fileType, sizeKb);
            }
            catch (Exception)
            {
                // Analytics must never disturb the import.
            }
        }

        public WarehouseWindow()
        {
            WpfCulture.Apply(this);
            InitializeComponent();
            WpfTheme.Apply(this);
            // WebView2 setup runs from the Loaded handler because a constructor cannot await.
            Loaded += OnLoaded;
            _loginService = TryGetLoginService();
            // OnClosed removes this subscription again. Without that, the service would keep a
            // reference to the closed window and call it on later login changes.
            if (_loginService != null)
                _loginService.OnLoginChanged += OnLoginChanged;
        }

        /// <summary>Resolves the login service; null (with a log entry) instead of a crashed window.</summary>
        private static ILoginService? TryGetLoginService()
        {
            try
            {
                // A missing registration yields null; only an exception from the container itself
                // reaches the catch.
                return ServiceContainer.AuthenticationServiceProvider().GetService<ILoginService>();
            }
            catch (Exception ex)
            {
                Log.Error("3D Warehouse window could not resolve the login service.", ex);
                return null;
            }
        }

        /// <summary>
        /// Close is posted through BeginInvoke, so it runs on the window's dispatcher after this
        /// handler returns, whichever thread raised the event.
        /// </summary>
        private void OnLoginChanged(object? sender, bool isLoggedIn)
        {
            // Only sign-out acts; a sign-in leaves the window as it is.
            if (!isLoggedIn)
                Dispatcher.BeginInvoke(Close);
        }

        /// <summary>
        /// Exceptions thrown by InitializeWebViewAsync are caught in this async void handler
        /// and turned into the in-window error.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await InitializeWebViewAsync();
            }
            catch (Exception ex)
            {
                Log.Error("3D Warehouse window could not initialize WebView2.", ex);
                // If the window closed during the await, _open no longer points to it and no error
                // is written into its controls.
                if (_open == this)
                    ShowError(BuildFailureMessage(ex));
            }
        }

        private async Task InitializeWebViewAsync()
        {
            // Checked first, so a missing runtime gives the localized message instead of a COM
            // error from CreateAsync.
            if (!TryGetWebView2RuntimeAvailable(out var runtimeMessage))
            {
                ShowError(runtimeMessage);
                return;
            }

            // A dedicated user-data folder keeps this window's cookies and sign-in state across
            // sessions, apart from other WebView2 hosts.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Temp", "Brimeto ValnoTec for Revit", "WebView2Warehouse");
            Directory.CreateDirectory(userDataFolder);

            // A null browser folder selects the installed runtime, the same one the check above
            // looked for.
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await Browser.EnsureCoreWebView2Async(environment);

            var core = Browser.CoreWebView2;
            // Hooked before Navigate, so a download started from the first page is not missed.
            core.DownloadStarting += OnDownloadStarting;
            // Registered before navigating because the script only applies to documents created
            // afterwards, including the first page.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(AutoPickSkpFormatScript);
            core.Navigate(WarehouseUrl);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cleared first, so any later ShowSingleton call creates a fresh window.
            _open = null;
            if (_loginService != null)
                _loginService.OnLoginChanged -= OnLoginChanged;
            try
            {
                // CoreWebView2 is still null when initialization never finished, for example when
                // the runtime was missing.
                if (Browser.CoreWebView2 is { } core)
                    core.DownloadStarting -= OnDownloadStarting;
                // Any error while releasing the browser is ignored because the window is closing
                // anyway.
                Browser.Dispose();
            }
            catch (Exception)
            {
                // Best-effort release of the WebView2.
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Only .skp and .skm downloads triggered on the Warehouse are routed
        /// into the import pipeline; every other file keeps the standard
        /// browser behavior. The file is redirected to the temp folder so the
        /// user's Downloads directory is never touched.
        /// </summary>
        private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Returning without setting Handled keeps the default WebView2 download behavior, for
            // example for a PDF or a download started from another site.
            if (!IsOnWarehouseHost() || SupportedDownloadExtension(e) == null)
                return;

            // The name comes from WebView2's suggested path, for example "chair.skp". It may be
            // empty when the response supplied no name.
            var suggestedName = Path.GetFileName(e.ResultFilePath);
            var extension = SupportedDownloadExtension(e)!;
            // For example, "chair.skp" becomes "chair_" plus 32 hex digits plus ".skp" in the temp
            // downloads folder.
            var targetPath = BuildTempDownloadPath(suggestedName, extension);
            e.ResultFilePath = targetPath;
            // Handled suppresses WebView2's own download UI, so only the progress dialog below is
            // shown.
            e.Handled = true;

            var download = e.DownloadOperation;
            // Keyed by the operation object, so OnDownloadStateChanged can find the name from its
            // sender.
            _downloadNames[download] = suggestedName;
            // Attached per download and detached in the handler once the download reaches a final
            // state.
            download.StateChanged += OnDownloadStateChanged;
            ShowDownloadProgress(download, string.IsNullOrWhiteSpace(suggestedName)
                ? Path.GetFileName(targetPath)
                : suggestedName);
            Log.Info($"3D Warehouse download started: '{targetPath}'");
        }

        /// <summary>
        /// Shows the download progress dialog and cancels the CoreWebView2
        /// operation when the dialog is cancelled while it is still running.
        /// </summary>
        private void ShowDownloadProgress(CoreWebView2DownloadOperation download, string displayName)
        {
            // Each download gets its own dialog, and several can be open at once.
            var dialog = ConnectDownloadDialog.ForWarehouse(displayName);
            dialog.Owner = this;
            _downloadDialogs[download] = dialog;

            // TotalBytesToReceive is null when the server sends no length; 0 is passed in that
            // case.
            download.BytesReceivedChanged += (_, _) =>
                dialog.ReportProgress(download.BytesReceived, (long)(download.TotalBytesToReceive ?? 0));

            // The token callback can run on any thread, so the check and Cancel are posted to the
            // UI thread, where WebView2 objects must be used. The InProgress check skips a
            // download that finished in the meantime.
            dialog.CancellationToken.Register(() =>
                Dispatcher.BeginInvoke(() =>
                {
                    if (download.State == CoreWebView2DownloadState.InProgress)
                        download.Cancel();
                }));

            dialog.Show();
        }

        private void OnDownloadStateChanged(object? sender, object e)
        {
            // Fires on every state change, including resumption. Only the final states, Completed
            // and Interrupted, continue past this point.
            if (sender is not CoreWebView2DownloadOperation download
                || download.State == CoreWebView2DownloadState.InProgress)
                return;

            // Detached first, so each download is finalized exactly once.
            download.StateChanged -= OnDownloadStateChanged;
            _downloadNames.Remove(download, out var downloadName);
            var cancelledByUser = false;
            // The token is read before the dialog closes. It records a Cancel click even when
            // WebView2 finished the download first.
            if (_downloadDialogs.Remove(download, out var progressDialog))
            {
                cancelledByUser = progressDialog.CancellationToken.IsCancellationRequested;
                progressDialog.CloseSafe();
            }

            if (download.State == CoreWebView2DownloadState.Completed)
            {
                // A cancel click that arrives as the download completes still
                // discards the file instead of queueing the import.
                if (cancelledByUser)
                {
                    Log.Info("3D Warehouse download cancelled as it completed; the file was discarded.");
                    ReportDownloadFinished(WarehouseDownloadOutcome.Resolve(
                        true, true, false), null, download.ResultFilePath);
                    TryDeleteFileQuietly(download.ResultFilePath);
                    return;
                }

                // Normal completion: the outcome is reported before queueing, while the file still
                // exists for the size measurement.
                ReportDownloadFinished(WarehouseDownloadOutcome.Resolve(
                    true, false, false), null, download.ResultFilePath);
                // The login service is passed so QueueImport can drop the file if the user signed
                // out while downloading.
                QueueImport(download.ResultFilePath, downloadName, _loginService);
            }
            else
            {
                Log.Warning($"3D Warehouse download interrupted: {download.InterruptReason}");
                // A user-cancelled interruption skips the failure alert below.
                var userCanceled = download.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled;
                var outcome = WarehouseDownloadOutcome.Resolve(
                    false, cancelledByUser, userCanceled);
                // The interrupt reason is sent only when the resolved outcome is "failed"; other
                // outcomes report no reason.
                ReportDownloadFinished(outcome,
                    outcome == "failed" ? download.InterruptReason.ToString() : null,
                    download.ResultFilePath);
                // The partial file is removed whatever the interrupt reason.
                TryDeleteFileQuietly(download.ResultFilePath);
                if (download.InterruptReason != CoreWebView2DownloadInterruptReason.UserCanceled)
                    MessageBox.Show(UiStrings.WarehouseDownloadFailed, UiStrings.ConnectImportTitle,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private bool IsOnWarehouseHost()
        {
            // Source is the top-level page address. A null or relative value fails TryCreate and
            // counts as off-site.
            return Uri.TryCreate(Browser.CoreWebView2?.Source, UriKind.Absolute, out var uri)
                && string.Equals(uri.Host, WarehouseHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hands the file to the import queue (materials to the material
        /// import). On refusal the temp file is deleted, because nothing could
        /// ever consume it afterwards; the alert explains the busy state.
        /// </summary>
        private static void QueueImport(string path, string? downloadName, ILoginService? loginService)
        {
            // A null login service counts as signed in; only an explicit sign-out blocks the
            // import.
            if (loginService != null && !loginService.IsLoggedIn)
            {
                Log.Warning("3D Warehouse download finished after sign-out; the import was not queued.");
                TryDeleteFileQuietly(path);
                return;
            }

            // .skm goes to the material import together with the suggested name. Any other file,
            // which here means .skp, goes to the model import.
            var queued = KnownExtension(path) == ".skm"
                ? WarehouseMaterialImportExternalRequest.TryQueueImport(path, downloadName)
                : ConnectTrbImportExternalRequest.TryQueueImport(
                    path, true, true, null, ImportSource.Warehouse3D);
            if (queued)
                return;

            // Refusal means another import is running. The temp file is removed before the user is
            // told.
            TryDeleteFileQuietly(path);
            MessageBox.Show(UiStrings.ConnectImportAlreadyInProgress, UiStrings.ConnectImportTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static string? SupportedDownloadExtension(CoreWebView2DownloadStartingEventArgs e)
        {
            // For example, a suggested path ending in "model.SKP" yields ".skp" here, so the URI
            // is not consulted.
            var extension = KnownExtension(e.ResultFilePath);
            if (extension != null)
                return extension;

            // Without a usable suggested file name, the extension is taken
            // from the path of the download URI.
            return Uri.TryCreate(e.DownloadOperation.Uri, UriKind.Absolute, out var uri)
                ? KnownExtension(uri.AbsolutePath)
                : null;
        }

        private static string? KnownExtension(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // Matching ignores case but returns the lowercase literal, for example ".SKM" gives
            // ".skm", so callers can compare with plain equality.
            var extension = Path.GetExtension(path);
            if (string.Equals(extension, ".skp", StringComparison.OrdinalIgnoreCase))
                return ".skp";
            if (string.Equals(extension, ".skm", StringComparison.OrdinalIgnoreCase))
                return ".skm";

            return null;
        }

        private static string BuildTempDownloadPath(string? suggestedFileName, string extension)
        {
            // "chair.skp" gives "chair". A null or empty name gives the fallback for the given
            // extension.
            var baseName = Path.GetFileNameWithoutExtension(suggestedFileName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = extension == ".skm"
                    ? "warehouse-material"
                    : "warehouse-model";

            var folder = Path.Combine(Path.GetTempPath(), "Brimeto ValnoTec for Revit", "WarehouseDownloads");
            Directory.CreateDirectory(folder);

            // The GUID in "N" format adds 32 hex digits without dashes, so two downloads of the
            // same model never share a path.
            return Path.Combine(folder, baseName + "_" + Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Failures are logged rather than thrown because the callers are event handlers and
        /// cleanup paths.
        /// </summary>
        private static void TryDeleteFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Error("Could not delete temporary 3D Warehouse file: " + path, ex);
            }
        }

        /// <summary>
        /// Checks the Microsoft Edge WebView2 Runtime that CreateAsync depends
        /// on with no bundled fallback. On failure the message explains the
        /// missing runtime instead of exposing the WebView2 COM class error.
        /// </summary>
        private static bool TryGetWebView2RuntimeAvailable(out string message)
        {
            // Assigned up front so the out parameter is set on the success path too.
            message = string.Empty;
            try
            {
                // An empty result and an exception are both treated as a missing runtime.
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (!string.IsNullOrEmpty(version))
                    return true;

                message = BuildRuntimeMissingMessage();
                return false;
            }
            catch (Exception ex)
            {
                message = BuildRuntimeMissingMessage(ex);
                return false;
            }
        }

        private static string BuildFailureMessage(Exception ex)
        {
            // A class-not-registered code anywhere in the exception chain means the runtime is
            // missing, even after the pre-check passed.
            if (IsClassNotRegistered(ex))
                return BuildRuntimeMissingMessage(ex);

            return UiStrings.CommonMessageWithDetails(UiStrings.ConnectWebViewStartFailed, ex.Message);
        }

        private static string BuildRuntimeMissingMessage(Exception? cause = null)
        {
            // The runtime download address is inserted into the localized header. Details are
            // appended only when a cause exists.
            var header = UiStrings.ConnectWebViewRuntimeMissing("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            if (cause == null)
                return header;
            return UiStrings.CommonMessageWithDetails(header, cause.Message);
        }

        private static bool IsClassNotRegistered(Exception ex)
        {
            // Walks the InnerException chain, so a COM error wrapped in another exception is still
            // recognized.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current.HResult == WebView2RuntimeMissingHResult)
                    return true;
            }

            return false;
        }

        private void ShowError(string text)
        {
            // The browser is collapsed and the error panel shown in its place; nothing in this
            // class makes the browser visible again.
            Browser.Visibility = Visibility.Collapsed;
            ErrorText.Text = text;
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }
}
