/*
 * Hosts the embedded Connect web app in a WebView2 pane and keeps it in step with the user's
 * sign-in state, the pane theme and a Revit-side publish workflow. Showing the pane starts
 * WebView2 and navigates to the embed URL. The first successful navigation connects the Workspace
 * API, pushes the access token and opens the project list. Embed events then move the pane from
 * project list to file explorer and track the selected project, folder and file; a double click on
 * a file imports it. Publishing queues a request whose completion callback comes back through the
 * dispatcher. A timer re-pushes the token before it expires, and logging out resets all of this
 * state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Trimble.ID;
using Trimble.ID.Desktop;
using Brimeto.Valnotec.SolreLioToRevit.Data.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Data.TID;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;
using Brimeto.Connect.WorkspaceApi.APIs;
using Brimeto.Connect.WorkspaceApi.Models;
using Brimeto.Connect.WorkspaceApi.WebView;
using Brimeto.Technology.SolreLio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    /// <summary>
    /// Side pane hosting the embedded Trimble Connect web application.
    /// </summary>
    public partial class TrimbleConnectBrowserPane : UserControl
    {
        /// <summary>
        /// Longest gap, in milliseconds, between two selection events on the same file for them to
        /// count as a double click.
        /// </summary>
        private const int EmbedFileDoubleClickMilliseconds = 500;
        /// <summary>
        /// File id and time of the last file selection event; both are read and written only under
        /// _embedFileClickGate.
        /// </summary>
        private string _lastEmbedFileIdForClick;
        /// <summary>
        /// Stays true once the navigation handlers are on the CoreWebView2, because PrepareCore
        /// runs again on every initialization.
        /// </summary>
        private bool _handlersAttached;

        /// <summary>Page zoom applied to the Trimble Connect web content (1.0 = 100%).</summary>
        internal const double WebContentZoomFactor = 0.75;

        /// <summary>
        /// Lock object guarding the double-click tracking pair _lastEmbedFileIdForClick and
        /// _lastEmbedFileClickUtc.
        /// </summary>
        private readonly object _embedFileClickGate = new();

        /// <summary>
        /// Selection state from embed events. The project id decides whether Publish is enabled,
        /// and the folder id is the upload target. The file fields are reset to empty strings, not
        /// null, by ClearFileSelection.
        /// </summary>
        private string _selectedProjectId;
        private string _selectedProjectLocation;
        private string _selectedFileId;
        private string _selectedFolderId;
        private string _selectedFileVersionId;
        private DateTime _lastEmbedFileClickUtc = DateTime.MinValue;

        /// <summary>
        /// Set only after a successful navigation starts the Workspace API connection, and cleared
        /// on logout or when connecting fails. Core_NavigationCompleted uses it to handle just the
        /// first load.
        /// </summary>
        private bool _webAppInitialized;
        private WorkspaceAPIClientWebView2 _workspaceApiClient;
        private WorkspaceAPI _embedWsApi;
        /// <summary>
        /// Created once and reused for later EnsureCoreWebView2Async calls, so the user data folder
        /// and language chosen at first start stay in effect.
        /// </summary>
        private CoreWebView2Environment _webViewEnvironment;
        /// <summary>
        /// Null until InitProjectListView succeeds. RefreshSessionAfterLoginAsync uses null to mean
        /// the project list must be opened again.
        /// </summary>
        private CurrentEmbedView? _currentView = null;
        private DispatcherTimer _tokenRefreshTimer;
        /// <summary>
        /// Expiry of the token last sent to the embed. A fetched token counts as new only when its
        /// expiry is more than TokenAdvanceToleranceSeconds past this value.
        /// </summary>
        private DateTimeOffset _lastPushedTokenExpiry = DateTimeOffset.MinValue;
        private readonly ILoginService _loginService;
        private bool _isLoginStateSubscribed;
        private bool _isInitializing;
        /// <summary>
        /// The publish state machine. _isPublishing runs from queueing until the completion
        /// callback, and _isCancellingPublish is set once Cancel is pressed so it cannot be pressed
        /// twice. Both drive the Publish button's text and whether it is enabled.
        /// </summary>
        private bool _isPublishing;
        private bool _isCancellingPublish;
        private CancellationTokenSource _publishCts;
        /// <summary>
        /// Copy of the project id taken when publishing starts. Analytics hashes this copy, so a
        /// selection change during the upload does not change what is reported.
        /// </summary>
        private string _publishProjectId;
        private readonly Stopwatch _publishStopwatch = new Stopwatch();

        // The embedded iframe is cross-origin, so the Embed toolbar cannot be styled; follow the pane
        // theme by setting the WebView2 background and asking the hosted site for its dark mode.
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // The base call must run first so the new theme value is in place before ApplyWebTheme
            // reads it.
            base.OnPropertyChanged(e);
            if (ReferenceEquals(e.Property, ThemeProperties.ThemeProperty))
            {
                ApplyWebTheme();
            }
        }

        /// <summary>
        /// The dark theme takes its color from the Theme.Surface brush and also asks the page for a
        /// dark color scheme. The light theme uses white and leaves the scheme on Auto. It does
        /// nothing if the control or brush is missing, and failures are only logged.
        /// </summary>
        private void ApplyWebTheme()
        {
            try
            {
                if (Browser == null)
                {
                    return;
                }

                var surface = TryFindResource("Theme.Surface") as SolidColorBrush;
                if (surface == null)
                {
                    return;
                }

                var dark = ThemeProperties.GetTheme(this) == UiTheme.Dark;
                // WPF's brush color is copied channel by channel into a System.Drawing color,
                // which is the type the WebView2 background property takes.
                Browser.DefaultBackgroundColor = dark
                    ? System.Drawing.Color.FromArgb(surface.Color.A, surface.Color.R, surface.Color.G, surface.Color.B)
                    : System.Drawing.Color.White;

                // CoreWebView2 is null until WebView2 has started. In that case only the
                // background is set, and PrepareCore calls this method again once the core exists.
                var core = Browser.CoreWebView2;
                if (core != null)
                {
                    core.Profile.PreferredColorScheme = dark
                        ? CoreWebView2PreferredColorScheme.Dark
                        : CoreWebView2PreferredColorScheme.Auto;
                }
            }
            catch (Exception exception)
            {
                Domain.Log.Warning("[THEME] Could not set the theme of the Trimble Connect page: " + exception.Message);
            }
        }

        public TrimbleConnectBrowserPane()
        {
            // Culture is applied before InitializeComponent so the controls built from XAML pick
            // it up.
            WpfCulture.Apply(this);
            _loginService = ServiceContainer.AuthenticationServiceProvider().GetRequiredService<ILoginService>();
            // Subscribed here and again in OnLoaded. The flag inside SubscribeToLoginChanges keeps
            // it to one subscription, and OnUnloaded removes it.
            SubscribeToLoginChanges();
            InitializeComponent();
            Loaded += OnLoaded;
            IsVisibleChanged += OnIsVisibleChanged;
            Unloaded += OnUnloaded;
            // Runs after InitializeComponent so the buttons exist. Publish starts disabled because
            // no project is selected yet.
            UpdatePublishButtonState();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Re-subscribes after an Unloaded/Loaded cycle, for example when the pane is docked
            // somewhere else.
            SubscribeToLoginChanges();
            // A logout while the pane was unloaded was never seen, so a pane that is still marked
            // initialized without a login is torn down here.
            if (_webAppInitialized && !_loginService.IsLoggedIn)
            {
                ResetPaneStateAfterLogout();
                ShowSignInRequired();
            }
            if (IsVisible)
            {
                await EnsureStartedAsync();
            }
        }

        private async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible matters; hiding the pane leaves the session and timer
            // running.
            if (e.NewValue is true)
            {
                await EnsureStartedAsync();
            }
        }

        private async Task EnsureStartedAsync()
        {
            await EnsurePaneInitializedAsync();
            // Runs after initialization because that path does not start the timer when navigation
            // is still pending. This call then returns early, and Core_NavigationCompleted pushes
            // the token itself.
            await RestartTokenRefreshAfterReloadAsync();
        }

        private async Task RestartTokenRefreshAfterReloadAsync()
        {
            // Returns early when a refresh timer is already running or the embed is not connected.
            // It only acts after OnUnloaded has dropped the timer of a pane that is still
            // connected.
            if (_tokenRefreshTimer != null || !_webAppInitialized || _embedWsApi == null)
            {
                return;
            }
            try
            {
                await SetAccessTokenAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Restarting the Connect embed token refresh failed.", ex);
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping and dropping the timer lets RestartTokenRefreshAfterReloadAsync start a new
            // one the next time the pane is shown.
            UnsubscribeFromLoginChanges();
            _tokenRefreshTimer?.Stop();
            _tokenRefreshTimer = null;
        }

        private void SubscribeToLoginChanges()
        {
            if (_isLoginStateSubscribed)
            {
                return;
            }

            _loginService.OnLoginChanged += OnLoginStateChanged;
            _isLoginStateSubscribed = true;
        }

        private void UnsubscribeFromLoginChanges()
        {
            if (!_isLoginStateSubscribed)
            {
                return;
            }

            _loginService.OnLoginChanged -= OnLoginStateChanged;
            _isLoginStateSubscribed = false;
        }

        private void OnLoginStateChanged(object sender, bool isLoggedIn)
        {
            // The login event may be raised off the UI thread, so all work is sent to the
            // dispatcher. Exceptions are caught inside because nothing awaits the async lambda.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (!isLoggedIn)
                    {
                        ResetPaneStateAfterLogout();
                        ShowSignInRequired();
                        return;
                    }

                    // A hidden pane is not reconnected; the next time it becomes visible,
                    // EnsureStartedAsync does that instead.
                    if (IsVisible)
                    {
                        await RefreshSessionAfterLoginAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Refreshing the Connect pane after a login change failed.", ex);
                }
            });
        }

        private async Task RefreshSessionAfterLoginAsync()
        {
            // If nothing is connected yet, a full initialization is started. The token and project
            // list then follow from Core_NavigationCompleted.
            if (!_webAppInitialized || _embedWsApi == null)
            {
                await EnsurePaneInitializedAsync();
                return;
            }

            ShowBrowser();
            await SetAccessTokenAsync();
            // The project list is opened only if there is no current view, so an existing view is
            // kept after the token is refreshed.
            if (_currentView == null)
            {
                await InitProjectListView();
            }
            UpdatePublishButtonState();
        }

        /// <summary>
        /// Called on logout. Clears every piece of session state, cancels any running publish
        /// through its token, and detaches the API client so the next sign-in starts from scratch.
        /// </summary>
        private void ResetPaneStateAfterLogout()
        {
            _tokenRefreshTimer?.Stop();
            _tokenRefreshTimer = null;
            _webAppInitialized = false;
            DetachWorkspaceApiClient();
            _currentView = null;
            _selectedProjectId = null;
            _selectedProjectLocation = null;
            _selectedFolderId = null;
            // Only cancellation is signalled here. The token source is disposed later by
            // HandlePublishCompletedAsync when the callback arrives.
            _publishCts?.Cancel();
            _isPublishing = false;
            _isCancellingPublish = false;
            ClearFileSelection();
            ResetEmbedFileDoubleClickTracking();
            UpdatePublishButtonState();
        }

        private async Task EnsurePaneInitializedAsync()
        {
            // _isInitializing stops re-entry when Loaded and IsVisibleChanged both start this
            // method before the first await finishes.
            if (_webAppInitialized || _isInitializing)
            {
                return;
            }

            _isInitializing = true;

            try
            {
                // ConfigureAwait(true) keeps the rest of the method on the UI thread, where the
                // controls and the WebView are touched.
                string token = await GetAccessTokenAsync().ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(token))
                {
                    ShowSignInRequired();
                    return;
                }

                // The WebView2 runtime is checked before starting it, so a missing runtime gives a
                // clear message instead of a COM failure.
                if (!TryGetWebView2RuntimeAvailable(out string runtimeError))
                {
                    ShowError(runtimeError);
                    return;
                }

                ShowBrowser();
                CoreWebView2 core = await EnsureWebViewReadyAsync();

                // Stops with an error if the location of the running assembly has no directory
                // part.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)))
                {
                    ShowError(UiStrings.ConnectAddinDirectoryMissing);
                    return;
                }

                // Any earlier client is detached first. The new client must be stored before
                // Navigate, because Core_NavigationCompleted reads _workspaceApiClient and does
                // nothing if it is null.
                DetachWorkspaceApiClient();
                _workspaceApiClient = new WorkspaceAPIClientWebView2
                {
                    ExceptionHandler = new ExceptionHandler()
                };

                // Only starts navigation. The Workspace API connection is made later, in
                // Core_NavigationCompleted.
                core.Navigate("https://web.connect.trimble.com?isEmbedded=true");
            }
            catch (Exception ex)
            {
                ShowError(BuildFailureMessage(ex));
            }
            finally
            {
                _isInitializing = false;
            }
        }

        private void DetachWorkspaceApiClient()
        {
            try
            {
                // Exceptions are swallowed so the two API fields below are still cleared even if
                // unhooking from the WebView fails.
                _workspaceApiClient?.RemoveWindow(Browser);
            }
            catch (Exception)
            {
                // WebView may already be removed from UI tree.
            }

            _workspaceApiClient = null;
            _embedWsApi = null;
        }

        private void ShowBrowser()
        {
            Browser.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        private void ApplyWebContentZoom()
        {
            if (Browser.CoreWebView2 == null)
            {
                return;
            }

            // Called when the core is prepared and after every navigation, because a navigation
            // can reset the page zoom.
            Browser.ZoomFactor = WebContentZoomFactor;
        }

        private async Task<CoreWebView2> EnsureWebViewReadyAsync()
        {
            // The WebView2 core is created only once. Later calls just prepare the core that
            // already exists again.
            if (Browser.CoreWebView2 == null)
            {
                ApplyWebTheme();
                CoreWebView2 core;
                string browserLanguageCode = UiCulture.BrowserLanguage;
                // Each browser language gets its own user data folder, under a "default" folder
                // name when no language code is given. A WebView2 environment is tied to one data
                // folder and language, so different languages get separate profiles.
                string connectDataFolder = Path.Combine(
                    ProductFolders.UserDataFolder,
                    "TrimbleConnect",
                    "WebView2UserData",
                    browserLanguageCode ?? "default");
                Directory.CreateDirectory(connectDataFolder);

                if (_webViewEnvironment == null)
                {
                    // The language option is passed only when a code exists; otherwise null
                    // options give WebView2's default.
                    var options = browserLanguageCode != null
                        ? new CoreWebView2EnvironmentOptions { Language = browserLanguageCode }
                        : null;
                    _webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, connectDataFolder, options);
                }

                await Browser.EnsureCoreWebView2Async(_webViewEnvironment);
                core = Browser.CoreWebView2;
                return PrepareCore(core);
            }

            return PrepareCore(Browser.CoreWebView2);
        }

        /// <summary>
        /// Enables web messages, which the Workspace API client uses to talk to the page. It also
        /// reapplies the theme, now that the core exists and its profile can be set.
        /// </summary>
        private CoreWebView2 PrepareCore(CoreWebView2 core)
        {
            core.Settings.IsWebMessageEnabled = true;
            ApplyWebTheme();

            if (!_handlersAttached)
            {
                core.NavigationCompleted += Core_NavigationCompleted;
                // A second handler, so the zoom is reapplied after every navigation, including
                // those ignored by Core_NavigationCompleted.
                core.NavigationCompleted += (_, _) => ApplyWebContentZoom();
                _handlersAttached = true;
            }

            ApplyWebContentZoom();

            return core;
        }

        private async void Core_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only the first completed navigation after a start is handled. Later in-page
            // navigations return here once _webAppInitialized is set.
            if (_webAppInitialized || Browser.CoreWebView2 == null)
            {
                return;
            }

            if (!e.IsSuccess)
            {
                Dispatcher.Invoke(() => ShowError(UiStrings.ConnectNavigationFailed(e.WebErrorStatus.ToString())));
                return;
            }

            WorkspaceAPIClientWebView2 apiClient = _workspaceApiClient;
            // Stops if the client was detached or the user logged out while the page loaded. In
            // that case nothing is connected and _webAppInitialized stays false.
            if (apiClient == null || !_loginService.IsLoggedIn)
            {
                return;
            }

            // Set before the awaits below so NavigationCompleted events that fire during the
            // connection are ignored. The catch block sets it back to false on failure.
            _webAppInitialized = true;

            try
            {
                // OnWorkspaceApiEvent receives every event from the embed from now on.
                _embedWsApi = await apiClient.Connect(Browser, OnWorkspaceApiEvent);
                await SetAccessTokenAsync();
                await InitProjectListView();
            }
            catch (Exception ex)
            {
                Log.Error("Trimble Connect embed initialization failed.", ex);
                _webAppInitialized = false;
                DetachWorkspaceApiClient();
                Dispatcher.Invoke(() => ShowError(UiStrings.ConnectInitFailed));
            }
        }

        // Pushes the current user token to the embed session and schedules the next refresh before it expires.
        private async Task SetAccessTokenAsync()
        {
            var provider = ServiceContainer.AuthenticationServiceProvider()
                .GetRequiredService<TrimbleAuthenticationProvider>();

            // Its expiry comes with the token, as a number of seconds from now, and turns into the
            // absolute expiry below.
            var (accessToken, expiresInSeconds) = await provider.GetUserAccessTokenWithExpiryAsync().ConfigureAwait(true);
            // With no token, nothing is pushed and no timer is scheduled, so refreshing stops
            // until something else calls this method.
            if (accessToken == null)
            {
                return;
            }

            // For example, if the last pushed token expires at time T, a newly fetched token
            // expiring at T+3 s is not sent, but one expiring at T+10 s is.
            var expiry = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
            // Only push a new token when its expiry really advanced.
            var gotNewToken = expiry > _lastPushedTokenExpiry.AddSeconds(TokenAdvanceToleranceSeconds);
            if (gotNewToken)
            {
                await _embedWsApi.Embed.SetTokens(new EmbedSession
                {
                    AccessToken = accessToken,
                    ExpiresIn = (int)expiresInSeconds
                });
                _lastPushedTokenExpiry = expiry;
            }

            // The next attempt is scheduled even when no token was sent, so the method keeps
            // polling until the provider returns a later token.
            ScheduleTokenRefresh(expiresInSeconds, gotNewToken);
        }

        private void ScheduleTokenRefresh(double expiresInSeconds, bool gotNewToken)
        {
            // Any earlier timer is stopped and replaced, so only one refresh is ever pending.
            _tokenRefreshTimer?.Stop();
            _tokenRefreshTimer = new DispatcherTimer
            {
                Interval = ComputeRefreshInterval(expiresInSeconds, gotNewToken)
            };
            _tokenRefreshTimer.Tick += async (_, _) =>
            {
                // The one-shot tick stops itself first. SetAccessTokenAsync then makes a new
                // timer, so a failed refresh leaves no timer running.
                _tokenRefreshTimer?.Stop();
                try
                {
                    if (_embedWsApi != null)
                    {
                        await SetAccessTokenAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to refresh Connect embed access token.", ex);
                }
            };
            _tokenRefreshTimer.Start();
        }

        // Refresh a bit ahead of expiry when a new token was pushed; otherwise wait for the current
        // token's lifetime before trying again.
        private const double RefreshLeadSeconds = 60;
        private const double MinIntervalSeconds = 1;
        private const double TokenAdvanceToleranceSeconds = 5;

        /// <summary>
        /// Worked values: 3600 s with a new token gives a 3540 s interval; 3600 s without one gives
        /// 3600 s. 30 s with a new token gives -30, which is clamped up to 1 s.
        /// </summary>
        internal static TimeSpan ComputeRefreshInterval(double expiresInSeconds, bool gotNewToken)
        {
            var seconds = gotNewToken ? expiresInSeconds - RefreshLeadSeconds : expiresInSeconds;
            return TimeSpan.FromSeconds(Math.Max(MinIntervalSeconds, seconds));
        }

        /// <summary>
        /// Switching to the project list drops the project location, folder and file selection. The
        /// project id is left as it is, so Publish stays enabled if a project was chosen earlier.
        /// </summary>
        public async Task InitProjectListView()
        {
            var config = new ProjectEmbedProperties
            {
                ProjectEmbedFeatures = new ProjectEmbedFeatures
                {
                    EnableViewMode = true
                }
            };

            // The view state is changed only after the embed call succeeds. If it throws,
            // _currentView still names the previous view.
            await _embedWsApi.Embed.InitProjectList(config);
            _currentView = CurrentEmbedView.ProjectBrowser;
            _selectedProjectLocation = null;
            _selectedFolderId = null;
            ClearFileSelection();
            UpdatePublishButtonState();
        }

        /// <summary>
        /// Opens the file explorer for _selectedProjectId at its default folder. The folder is
        /// cleared so a folder from an earlier project is never used as the publish target.
        /// </summary>
        private async Task InitFileExplorerView()
        {
            var config = CreateFileExplorerConfig(_selectedProjectId);
            await _embedWsApi.Embed.InitFileExplorer(config);
            _currentView = CurrentEmbedView.FileExplorer;
            _selectedFolderId = null;
            ClearFileSelection();
            UpdatePublishButtonState();
        }

        /// <summary>
        /// Every explorer config sets the same feature flags. A folder is set only when the id is
        /// not blank, so null or whitespace opens the explorer at its default location.
        /// </summary>
        private static ExplorerEmbedProperties CreateFileExplorerConfig(string projectId, string folderId = null)
        {
            var config = new ExplorerEmbedProperties
            {
                ProjectId = projectId,
                EnableExplorerKebabMenu = true,
                EnableAdd = true,
                EnableExplorerAllProjects = true
            };

            if (!string.IsNullOrWhiteSpace(folderId))
            {
                config.FolderId = folderId;
            }

            return config;
        }

        /// <summary>
        /// Only runs when the explorer for a selected project is showing. It reconfigures the
        /// explorer on the current folder so a freshly uploaded version appears.
        /// </summary>
        private async Task RefreshFileExplorerAfterPublishAsync()
        {
            if (_embedWsApi == null || _currentView != CurrentEmbedView.FileExplorer || string.IsNullOrWhiteSpace(_selectedProjectId))
            {
                return;
            }

            // The folder is saved before the embed call and written back afterwards, keeping it as
            // the publish target even if events arrive during the reconfigure.
            var folderToShow = _selectedFolderId;
            var config = CreateFileExplorerConfig(_selectedProjectId, folderToShow);
            await _embedWsApi.Embed.ConfigFileExplorer(config);
            _selectedFolderId = folderToShow;
            ClearFileSelection();
            ResetEmbedFileDoubleClickTracking();
        }

        private void ClearFileSelection()
        {
            _selectedFileId = string.Empty;
            _selectedFileVersionId = string.Empty;
        }

        /// <summary>
        /// Returns early until the XAML fields are set. While publishing, Publish becomes Cancel
        /// and stays enabled until cancelling starts. Otherwise it is enabled for a logged-in user
        /// with a selected project. Home is disabled during a publish.
        /// </summary>
        private void UpdatePublishButtonState()
        {
            if (PublishButton == null || PublishProgressBar == null || HomeButton == null)
            {
                return;
            }

            bool hasSelectedProject = !string.IsNullOrWhiteSpace(_selectedProjectId);
            bool isLoggedIn = _loginService.IsLoggedIn;
            bool isReady = _webAppInitialized && _embedWsApi != null;
            HomeButton.IsEnabled = isReady && isLoggedIn && !_isPublishing;
            PublishButton.IsEnabled = _isPublishing ? !_isCancellingPublish : (isLoggedIn && hasSelectedProject);
            PublishButton.Content = _isPublishing
                ? (_isCancellingPublish ? UiStrings.ConnectCancelling : UiStrings.CommonCancel)
                : UiStrings.ConnectPublishButton;
            PublishProgressBar.Visibility = _isPublishing ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string BuildDefaultPublishFileName()
        {
            return BuildDefaultPublishFileName(DateTime.UtcNow);
        }

        internal static string BuildDefaultPublishFileName(DateTime utcNow)
        {
            // The timestamp uses the invariant culture and a fixed year, month, day, underscore,
            // hour, minute, second pattern, so the default name does not depend on the user's
            // locale.
            string timestamp = utcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            return $"revit-model-{timestamp}.trb";
        }

        private static bool TryValidatePublishFileName(string trimmedInput, out string effectiveFileName, out string errorMessage)
        {
            effectiveFileName = string.Empty;
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(trimmedInput))
            {
                errorMessage = UiStrings.ConnectPublishFileNameRequired;
                return false;
            }

            // Only the last path segment is kept. For example, "folder\model.trb" becomes
            // "model.trb", while "folder\" leaves an empty leaf and is rejected.
            var leaf = Path.GetFileName(trimmedInput.Trim());
            if (string.IsNullOrWhiteSpace(leaf))
            {
                errorMessage = UiStrings.ConnectPublishFileNameInvalid;
                return false;
            }

            // Invalid-character rules are the file name rules of the current platform.
            if (leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                errorMessage = UiStrings.ConnectPublishFileNameIllegalChars;
                return false;
            }

            effectiveFileName = leaf;
            return true;
        }

        /// <summary>
        /// An async void entry point for the API callback. All exceptions are caught here, since an
        /// unhandled one would otherwise reach the dispatcher.
        /// </summary>
        private async void OnWorkspaceApiEvent(WorkspaceApiEventMessage evt)
        {
            try
            {
                await HandleWorkspaceApiEventAsync(evt);
            }
            catch (Exception ex)
            {
                Log.Error("Workspace API event handling failed.", ex);
            }
        }

        private async Task HandleWorkspaceApiEventAsync(WorkspaceApiEventMessage evt)
        {
            // Only OnAction events matter; every other embed event is ignored.
            if (evt.Event != CallbackEvent.Embed.OnAction)
            {
                return;
            }

            var payload = evt.Data?.Data;
            if (payload == null)
            {
                return;
            }

            // In the project list, an action means a project was picked. Its id and location are
            // stored and the explorer opens for it.
            if (_currentView == CurrentEmbedView.ProjectBrowser)
            {
                // User selected a project -> switch to file explorer
                _selectedProjectId = payload["id"]?.ToString();
                _selectedProjectLocation = TryResolveProjectLocation(payload);
                _selectedFolderId = null;
                await InitFileExplorerView();
            }
            else if (_currentView == CurrentEmbedView.FileExplorer)
            {
                // Embed file explorer: "file" and "folder" events share the same OnAction envelope
                Type payloadType = payload.GetType();

                // The payload's concrete JSON type tells the event kinds apart. A JObject with
                // "items" is breadcrumb navigation, and a JArray is a list of selected rows.
                if (payloadType == typeof(JObject) && payload["items"] is not null)
                {
                    // "folder" / breadcrumbs / navigation payload
                    _selectedFolderId = TryResolveFolderIdFromBreadcrumbPayload((JObject)payload);
                    ClearFileSelection();
                    ResetEmbedFileDoubleClickTracking();
                }
                else if (payloadType == typeof(JArray))
                {
                    // "file" / "folder" list: one or more selected rows; first row drives selection state
                    JToken firstSelection = payload.First;
                    string selectionType = firstSelection?["type"]?.ToString();

                    if (string.Equals(selectionType, "FILE", StringComparison.OrdinalIgnoreCase))
                    {
                        var fileId = firstSelection?["id"]?.ToString();
                        _selectedFileId = fileId;
                        _selectedFileVersionId = firstSelection?["versionId"]?.ToString();
                        // The file's parent folder becomes the publish target. If the row has no
                        // parentId, the earlier folder is kept.
                        _selectedFolderId = firstSelection?["parentId"]?.ToString() ?? _selectedFolderId;

                        // Every FILE selection goes through the double-click check, which also
                        // updates the tracking state even when no import follows.
                        if (!string.IsNullOrEmpty(fileId) && IsDoubleClickToImportFile(fileId, evt))
                        {
                            var fileName = firstSelection?["name"]?.ToString() ?? string.Empty;
                            // After this await the method may resume off the UI thread. That is
                            // why the final button update goes through Dispatcher.Invoke.
                            await HandleConnectFileImportAsync(fileId, _selectedFileVersionId, fileName)
                                .ConfigureAwait(false);
                            // Reset after the import so a third quick click does not start a
                            // second import.
                            ResetEmbedFileDoubleClickTracking();
                        }
                    }
                    else if (string.Equals(selectionType, "FOLDER", StringComparison.OrdinalIgnoreCase))
                    {
                        // Publishing targets the folder that was clicked.
                        _selectedFolderId = firstSelection?["id"]?.ToString();
                        ClearFileSelection();
                        ResetEmbedFileDoubleClickTracking();
                    }
                    else
                    {
                        ClearFileSelection();
                        ResetEmbedFileDoubleClickTracking();
                    }
                }
            }

            // Dispatcher.Invoke runs the button update on the UI thread whichever thread the
            // earlier awaits left this method on.
            Dispatcher.Invoke(UpdatePublishButtonState);
        }

        private static string TryResolveFolderIdFromBreadcrumbPayload(JObject payload)
        {
            if (!(payload["items"] is JArray items) || items.Count == 0)
            {
                return null;
            }

            // For example, items [{id:"a"},{id:"b"}] gives "b"; a missing or empty "items" array
            // gives null.
            return items.Last?["id"]?.ToString();
        }

        private static string TryResolveProjectLocation(object payload)
        {
            try
            {
                // Non-JSON payloads are first converted with JToken.FromObject. The keys are then
                // tried in order, and the first non-blank value wins. Failures, or payloads such
                // as arrays where a string key cannot be read, end in null.
                var token = payload as JToken ?? JToken.FromObject(payload);

                // Common keys that might carry region/location info.
                string[] keys =
                {
                    "location", "Location",
                    "projectLocation", "ProjectLocation",
                    "region", "Region"
                };

                foreach (var key in keys)
                {
                    var value = token[key]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // Best effort only.
            }

            return null;
        }

        private void ResetEmbedFileDoubleClickTracking()
        {
            lock (_embedFileClickGate)
            {
                _lastEmbedFileIdForClick = null;
                _lastEmbedFileClickUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// An open-like embed action counts at once. Otherwise a click is a double click when it
        /// hits the same file id within 500 ms of the previous one. Example: clicks at t and t+300
        /// ms on one file give true, while t+600 ms gives false and becomes the new baseline.
        /// </summary>
        private bool IsDoubleClickToImportFile(string fileId, WorkspaceApiEventMessage evt)
        {
            if (EmbedOpenAction.IsOpenLikeEmbedAction(evt))
            {
                return true;
            }

            var now = DateTime.UtcNow;
            lock (_embedFileClickGate)
            {
                var isSameFile = string.Equals(fileId, _lastEmbedFileIdForClick, StringComparison.Ordinal);
                var withinSpan = (now - _lastEmbedFileClickUtc).TotalMilliseconds <= EmbedFileDoubleClickMilliseconds;
                var dc = isSameFile && withinSpan;
                _lastEmbedFileIdForClick = fileId;
                _lastEmbedFileClickUtc = now;
                return dc;
            }
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded on purpose; GoToProjectListHomeAsync catches and logs its own
            // errors.
            _ = GoToProjectListHomeAsync();
        }

        private async Task GoToProjectListHomeAsync()
        {
            if (!_webAppInitialized || _embedWsApi == null || !_loginService.IsLoggedIn)
            {
                return;
            }

            try
            {
                // The project is cleared before the list opens, which disables Publish until a new
                // project is picked.
                _selectedProjectId = null;
                ResetEmbedFileDoubleClickTracking();
                await InitProjectListView();
            }
            catch (Exception ex)
            {
                Log.Error("Trimble Connect home navigation failed.", ex);
            }
        }

        private async void PublishButton_Click(object sender, RoutedEventArgs e)
        {
            // While a publish runs, the same button acts as Cancel.
            if (_isPublishing)
            {
                CancelPublish();
                return;
            }

            try
            {
                await StartPublishAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Publish could not be started.", ex);
                ReportPublishFailure(UiStrings.ConnectPublishFailed);
            }
        }

        private void ReportPublishFailure(string message)
        {
            _isPublishing = false;
            UpdatePublishButtonState();
            MessageBox.Show(
                message,
                UiStrings.ConnectPublishTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Cancelling only signals the token. The state is cleared later by
        /// HandlePublishCompletedAsync, when the callback reports the cancelled result.
        /// </summary>
        private void CancelPublish()
        {
            if (_isCancellingPublish)
            {
                return;
            }

            _isCancellingPublish = true;
            UpdatePublishButtonState();
            _publishCts?.Cancel();
        }

        private async Task StartPublishAsync()
        {
            if (_isPublishing)
            {
                return;
            }

            // Each early return below leaves _isPublishing false and creates no token source, so
            // no cleanup is needed.
            if (string.IsNullOrWhiteSpace(_selectedProjectId))
            {
                UpdatePublishButtonState();
                MessageBox.Show(
                    UiStrings.ConnectPublishNoProjectSelected,
                    UiStrings.ConnectPublishTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var accessToken = await GetAccessTokenAsync().ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                UpdatePublishButtonState();
                MessageBox.Show(
                    UiStrings.ConnectPublishSignInRequired,
                    UiStrings.ConnectPublishTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new PublishFileNameDialog(BuildDefaultPublishFileName())
            {
                Owner = Window.GetWindow(this)
            };

            // Dismissing the dialog cancels quietly, with no message.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            if (!TryValidatePublishFileName(dialog.TrimmedFileName, out var effectiveFileName, out var fileNameError))
            {
                MessageBox.Show(
                    fileNameError,
                    UiStrings.ConnectPublishTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Any token source left over from an earlier publish is disposed before a new one is
            // made for this request.
            _publishCts?.Dispose();
            _publishCts = new CancellationTokenSource();

            var request = new ConnectTrbPublishRequest(
                _selectedProjectId,
                _selectedProjectLocation,
                _selectedFolderId,
                effectiveFileName,
                OnPublishCompleted,
                _publishCts.Token);

            // The state flips to publishing before queueing, so the button shows Cancel at once.
            // It is rolled back below if the queue refuses the request.
            _isPublishing = true;
            _isCancellingPublish = false;
            UpdatePublishButtonState();
            _publishProjectId = _selectedProjectId;
            _publishStopwatch.Restart();

            // The queue accepts one publish at a time. If the request is refused, the token source
            // is dropped and the user is told a publish is already running.
            if (!ConnectTrbPublishExternalRequest.TryQueuePublish(request))
            {
                _isPublishing = false;
                _publishCts.Dispose();
                _publishCts = null;
                UpdatePublishButtonState();
                MessageBox.Show(
                    UiStrings.ConnectPublishAlreadyInProgress,
                    UiStrings.ConnectPublishTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ReportPublishStarted();

            // Completion is delivered through OnPublishCompleted once the Revit external event finishes.
        }

        private void OnPublishCompleted(ConnectTrbPublishResult result)
        {
            // The callback may come from outside the UI thread, so handling is sent to the
            // dispatcher. Any error still clears the publishing flag so the button does not stay
            // on Cancel.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await HandlePublishCompletedAsync(result);
                }
                catch (Exception ex)
                {
                    Log.Error("Publish completion handling failed.", ex);
                    _isPublishing = false;
                    UpdatePublishButtonState();
                }
            });
        }

        private async Task HandlePublishCompletedAsync(ConnectTrbPublishResult result)
        {
            // The publish state is cleared first, so every result below leaves the button usable
            // again.
            _isPublishing = false;
            _isCancellingPublish = false;
            _publishCts?.Dispose();
            _publishCts = null;

            _publishStopwatch.Stop();
            ReportPublishFinished(result, _publishStopwatch.ElapsedMilliseconds);

            // After a logout during the upload, the result is not shown, because the session it
            // belongs to is gone.
            if (!_loginService.IsLoggedIn)
            {
                UpdatePublishButtonState();
                return;
            }

            if (result.Cancelled)
            {
                UpdatePublishButtonState();
                return;
            }

            if (result.Success)
            {
                // Missing ids are shown as a placeholder text instead of blanks in the success
                // message.
                var uploadedFileId = string.IsNullOrWhiteSpace(result.UploadedFileId) ? UiStrings.ConnectPublishUnknownId : result.UploadedFileId;
                var uploadedVersionId = string.IsNullOrWhiteSpace(result.UploadedVersionId) ? UiStrings.ConnectPublishUnknownId : result.UploadedVersionId;

                // A failed explorer refresh does not turn a successful upload into a failure. It
                // is only added as a note in the success message.
                Exception refreshException = null;
                UpdatePublishButtonState();
                try
                {
                    // Publishing adds a new file version in Connect; update the embedded explorer so the
                    // new version and file creation info show up without reopening the file explorer.
                    await RefreshFileExplorerAfterPublishAsync();
                }
                catch (Exception ex)
                {
                    refreshException = ex;
                    Log.Warning($"Published {result.FileName}, but Trimble Connect file list refresh failed: {ex.Message}");
                }

                UpdatePublishButtonState();
                var successMessage = BuildPublishSuccessMessage(result.FileName, uploadedFileId, uploadedVersionId, refreshException);
                MessageBox.Show(
                    successMessage,
                    UiStrings.ConnectPublishTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            UpdatePublishButtonState();
            MessageBox.Show(
                UiStrings.CommonMessageWithDetails(UiStrings.ConnectPublishFailedWithReason, result.ErrorMessage),
                UiStrings.ConnectPublishTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private void ReportPublishStarted()
        {
            // Non-fatal. Sends the hashed project id; no file or project name.
            try
            {
                var provider = ServiceContainer.AuthenticationServiceProvider();
                // The service is optional: if it is not registered, nothing is tracked, and any
                // exception is swallowed so analytics never affects publishing.
                provider.GetService<Domain.Analytics.IAnalyticsService>()?.TrackPublishStarted(HashPublishProjectId(provider));
            }
            catch (Exception)
            {
            }
        }

        private void ReportPublishFinished(ConnectTrbPublishResult result, long durationMs)
        {
            try
            {
                var provider = ServiceContainer.AuthenticationServiceProvider();
                // The cancelled and success flags are turned into one outcome. The duration comes
                // from the stopwatch restarted when the request was queued.
                var outcome = Domain.Analytics.PublishOutcome.Resolve(result.Cancelled, result.Success);
                provider.GetService<Domain.Analytics.IAnalyticsService>()?.TrackPublishFinished(
                    outcome, durationMs, result.UploadedSizeKb, HashPublishProjectId(provider));
            }
            catch (Exception)
            {
            }
        }

        private HashedProjectId? HashPublishProjectId(IServiceProvider provider)
        {
            // Returns null when no project id was stored or no Anonymizer is registered, so the
            // event is sent without a project hash.
            return string.IsNullOrEmpty(_publishProjectId)
                ? null
                : provider.GetService<Anonymizer>()?.HashProjectId(_publishProjectId);
        }

        private static string BuildPublishSuccessMessage(
            string fileName,
            string uploadedFileId,
            string uploadedVersionId,
            Exception refreshException)
        {
            var message = UiStrings.ConnectPublishSuccessMessage(fileName, uploadedFileId, uploadedVersionId);

            if (refreshException != null)
            {
                // The refresh failure is added after a blank line, below the normal success text.
                message += "\n\n" + UiStrings.CommonMessageWithDetails(
                    UiStrings.ConnectPublishRefreshFailedNote,
                    refreshException.Message);
            }

            return message;
        }

        private async Task<string> GetAccessTokenAsync()
        {
            var provider = ServiceContainer.AuthenticationServiceProvider()
                .GetRequiredService<TrimbleAuthenticationProvider>();
            return await provider.GetUserAccessTokenAsync().ConfigureAwait(true);
        }

        private static string BuildFailureMessage(Exception ex)
        {
            // If any exception in the chain has the class-not-registered HResult, the error is
            // shown as a missing WebView2 runtime; every other failure gets the generic start-up
            // message with details.
            if (IsClassNotRegistered(ex))
            {
                return BuildRuntimeMissingMessage(ex);
            }

            return UiStrings.CommonMessageWithDetails(UiStrings.ConnectWebViewStartFailed, ex.Message);
        }

        private static bool TryGetWebView2RuntimeAvailable(out string message)
        {
            message = string.Empty;

            try
            {
                // A null/empty result means no WebView2 runtime is installed.
                if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                {
                    message = BuildRuntimeMissingMessage();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                message = BuildRuntimeMissingMessage(ex);
                return false;
            }
        }

        private static string BuildRuntimeMissingMessage(Exception cause = null)
        {
            // The runtime download link is passed into the localized message; when there is a
            // cause, its text is added as details.
            var baseMessage = UiStrings.ConnectWebViewRuntimeMissing(
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703");

            if (cause == null)
            {
                return baseMessage;
            }

            return UiStrings.CommonMessageWithDetails(baseMessage, cause.Message);
        }

        private static bool IsClassNotRegistered(Exception ex)
        {
            // Walks the whole InnerException chain, since the COM failure can be wrapped by other
            // exceptions.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current.HResult == unchecked((int)0x80040154))
                {
                    return true;
                }
            }

            return false;
        }

        private void ShowError(string text)
        {
            // The browser is hidden and the error panel shown. The sign-in button is hidden by
            // default; ShowSignInRequired turns it back on.
            Browser.Visibility = Visibility.Collapsed;
            ErrorText.Text = text;
            SignInButton.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        private void ShowSignInRequired()
        {
            ShowError(UiStrings.ConnectSignInRequired);
            SignInButton.IsEnabled = true;
            // Shown only while logged out, so a sign-in-required error after a login is not
            // offered another sign-in.
            SignInButton.Visibility = _loginService.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            if (_loginService.IsLoggedIn)
            {
                return;
            }

            // Disabled while the login flow runs to block a second flow. The pane itself updates
            // through the OnLoginChanged subscription, not here.
            SignInButton.IsEnabled = false;

            try
            {
                await LoginFlow.RunAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Signing in from the Trimble Connect tray failed.", ex);
            }
            finally
            {
                SignInButton.IsEnabled = true;
            }
        }
    }
}
