using Brimeto.Valnotec.SolreLioToRevit.Domain.Info;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// View model of the Info window: navigation through the slides, the update state,
/// the data for the Products slide and the work behind the buttons. It only talks to
/// the Domain, the telemetry seam and the shell seam, so all of it is testable without
/// a Revit session, an installed package or a network connection.
/// </summary>
public sealed class InfoWindowViewModel : ViewModelBase
{
    /// <summary>The Revit versions the add-in supports.</summary>
    public const string SupportedRevitVersions = "2026 · 2027";

    /// <summary>
    /// Set once in the constructor and never replaced, so every property that reads it stays fixed
    /// for the window's lifetime.
    /// </summary>
    private readonly InfoWindowFacts _facts;
    private readonly IUpdateService _updates;
    private readonly InfoTelemetry _telemetry;
    private readonly IInfoShell _shell;
    private readonly int _year;
    /// <summary>
    /// Only the newest check's source is kept here; an older check holds its own local reference
    /// and tests that instead.
    /// </summary>
    private System.Threading.CancellationTokenSource? _checkCts;
    private UpdateCheckResult? _lastResult;
    private UpdateStatus _updateState;
    private int _index;
    private bool _opened;
    private bool _closed;
    /// <summary>
    /// Defaults to "tab" so a selection made by the view's tab control, which never calls Navigate,
    /// is recorded as a tab switch.
    /// </summary>
    private string _pendingNavigation = "tab";

    /// <summary>
    /// Creates the view model for a window showing <paramref name="facts"/>.
    /// </summary>
    /// <param name="facts">The version, build, license and log folder the window shows.</param>
    /// <param name="updates">The update check.</param>
    /// <param name="telemetry">Where window events go.</param>
    /// <param name="shell">Opens links and folders; faked in tests.</param>
    /// <param name="loadImage">Turns a bundled png into an image; assets live in the host, so the default is <see cref="InfoAssets.TryGet"/>.</param>
    /// <param name="year">The year of the copyright line; defaults to today.</param>
    public InfoWindowViewModel(InfoWindowFacts facts, IUpdateService updates, InfoTelemetry telemetry, IInfoShell shell, System.Func<string, System.Windows.Media.ImageSource?>? loadImage = null, int? year = null)
    {
        _facts = facts ?? throw new System.ArgumentNullException(nameof(facts));
        _updates = updates ?? throw new System.ArgumentNullException(nameof(updates));
        _telemetry = telemetry ?? throw new System.ArgumentNullException(nameof(telemetry));
        _shell = shell ?? throw new System.ArgumentNullException(nameof(shell));
        _year = year ?? System.DateTime.Now.Year;
        loadImage ??= InfoAssets.TryGet;

        // The first slide starts as current to match _index being zero; CurrentIndex relies on
        // exactly one slide having IsCurrent set.
        Slides = new System.Collections.ObjectModel.ObservableCollection<InfoSlide>
        {
            new("about", UiStrings.InfoTabAbout, 0) { IsCurrent = true },
            new("how_it_works", UiStrings.InfoTabHowItWorks, 1),
            new("tips", UiStrings.InfoTabTips, 2),
            new("products", UiStrings.InfoTabProducts, 3),
        };
        // May be null when the asset cannot be loaded; the binding then shows no picture.
        ComponentsIllustration = loadImage("illustrations/components-vs-groups.png");
        // BuildProducts is lazy, so the copy into the collection is what runs it, once, with
        // positions counted from 1.
        Products = new System.Collections.ObjectModel.ObservableCollection<TrimbleProduct>(BuildProducts(loadImage));

        // The can-execute checks read _index, so they only refresh when RaiseCommandsChanged runs
        // after each move.
        NextCommand = new RelayCommand(_ => Navigate(_index + 1, "next"), _ => _index < Slides.Count - 1);
        PreviousCommand = new RelayCommand(_ => Navigate(_index - 1, "previous"), _ => _index > 0);
        GoToSlideCommand = new RelayCommand(parameter =>
        {
            // Parameters that are not an int, such as a string from XAML, are ignored instead of
            // moving the selection.
            if (parameter is int target)
            {
                Navigate(target, "dot");
            }
        });
        // The returned task is discarded on purpose; CheckForUpdatesAsync catches its own
        // failures, so nothing goes unobserved.
        CheckForUpdatesCommand = new RelayCommand(_ => _ = CheckForUpdatesAsync("manual"), _ => _updates.IsEnabled && !IsChecking);
        // Enabled only while the last result carries a download link, which means before a check,
        // during one and after a failure it stays disabled.
        DownloadUpdateCommand = new RelayCommand(_ => DownloadUpdate(), _ => _lastResult?.DownloadUrl is not null);
        OpenLinkCommand = new RelayCommand(parameter => OpenNamedLink(parameter as string));
    }

    /// <summary>Raised when the selected slide changes, so the dots can refresh.</summary>
    public event System.EventHandler? SlideChanged;

    /// <summary>The slides, in order.</summary>
    public System.Collections.ObjectModel.ObservableCollection<InfoSlide> Slides { get; }

    /// <summary>The other Trimble products, in a fixed order.</summary>
    public System.Collections.ObjectModel.ObservableCollection<TrimbleProduct> Products { get; }

    /// <summary>The Components versus Groups illustration on the first slide.</summary>
    public System.Windows.Media.ImageSource? ComponentsIllustration { get; }

    /// <summary>The installed version, for example <c>1.27.0.0</c>.</summary>
    public string VersionText => _facts.InstalledVersion.ToString();

    /// <summary>The human readable build line, or <c>-</c> when there is none.</summary>
    public string Build => string.IsNullOrWhiteSpace(_facts.Build) ? "-" : _facts.Build;

    /// <summary>The Revit versions the add-in supports.</summary>
    public string RevitVersions => SupportedRevitVersions;

    /// <summary>The license name.</summary>
    public string LicenseName => _facts.LicenseName;

    /// <summary>Toolkit status, when the user has a license; null otherwise.</summary>
    public string? LicenseDetail => _facts.LicenseDetail;

    /// <summary>The copyright line, with this year's range.</summary>
    public string CopyrightText => UiStrings.InfoCopyright(_year);

    /// <summary>The selected slide, which is also where the window navigates.</summary>
    public int CurrentIndex
    {
        get => _index;
        set
        {
            // Out-of-range values and reselecting the current slide are both no-ops, so no
            // duplicate slide-viewed event is sent.
            if (value < 0 || value >= Slides.Count || value == _index)
            {
                return;
            }

            // The old slide is cleared before _index moves; reversing these lines would leave two
            // slides marked current.
            Slides[_index].IsCurrent = false;
            _index = value;
            Slides[_index].IsCurrent = true;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CurrentSlideKey));
            OnPropertyChanged(nameof(CurrentSlideTitle));
            OnPropertyChanged(nameof(CounterText));
            // Before OnOpened nothing is sent, so selections made while the window is still being
            // set up are not counted as views.
            if (_opened)
            {
                _telemetry.SlideViewed(
                    Slides[_index].Key,
                    _index + 1,
                    _pendingNavigation);
            }

            // Navigation method is one-shot: a plain tab selection after Next/Previous/dot
            // must still be recorded as "tab", not stick on the old button method.
            _pendingNavigation = "tab";
            // Fires after _pendingNavigation is reset, so a handler that navigates again starts
            // from the "tab" default.
            RaiseCommandsChanged();
            SlideChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>The selected slide's name, as telemetry and tests refer to it.</summary>
    public string CurrentSlideKey => Slides[_index].Key;

    /// <summary>The selected slide's title.</summary>
    public string CurrentSlideTitle => Slides[_index].Title;

    /// <summary>The page counter, in the current culture's number format.</summary>
    public string CounterText => UiStrings.InfoCounter(_index + 1, Slides.Count);

    /// <summary>
    /// True when the update check is enabled; without it the About tab's update area is
    /// hidden and the rest of the window keeps working.
    /// </summary>
    public bool HasUpdateArea => _updates.IsEnabled;

    /// <summary>The state of the update check.</summary>
    public UpdateStatus UpdateState => _updateState;

    /// <summary>True while a check is in flight.</summary>
    public bool IsChecking => _updateState is UpdateStatus.Checking;

    /// <summary>True once the check found the installed version is current.</summary>
    public bool IsUpToDate => _updateState is UpdateStatus.UpToDate;

    /// <summary>True once the check found a newer release.</summary>
    public bool IsUpdateAvailable => _updateState is UpdateStatus.UpdateAvailable;

    /// <summary>True when the check failed; the window reads this as "not verified".</summary>
    public bool IsCheckFailed => _updateState is UpdateStatus.CheckFailed;

    /// <summary>The Update button reads Re-check in both outcomes, and re-runs the check.</summary>
    public bool CanRecheck => IsUpToDate || IsCheckFailed;

    /// <summary>The heading for the current update result.</summary>
    public string UpdateTitle => _updateState switch
    {
        UpdateStatus.UpdateAvailable => UiStrings.InfoUpdateAvailableTitle(_lastResult?.LatestVersion?.ToString() ?? string.Empty),
        UpdateStatus.CheckFailed => UiStrings.InfoUpdateFailedTitle,
        UpdateStatus.UpToDate => UiStrings.InfoUpdateCurrentTitle,
        _ => UiStrings.InfoUpdateChecking,
    };

    /// <summary>The explanation for the current update result.</summary>
    public string UpdateBody => _updateState switch
    {
        UpdateStatus.UpdateAvailable => UiStrings.InfoUpdateAvailableBody,
        UpdateStatus.CheckFailed => UiStrings.InfoUpdateFailedBody,
        UpdateStatus.UpToDate => UiStrings.InfoUpdateCurrentBody(UiFormat.ShortTime((_lastResult?.CheckedAt ?? System.DateTimeOffset.Now).LocalDateTime)),
        _ => string.Empty,
    };

    /// <summary>Moves to the next slide.</summary>
    public System.Windows.Input.ICommand NextCommand { get; }

    /// <summary>Moves to the previous slide.</summary>
    public System.Windows.Input.ICommand PreviousCommand { get; }

    /// <summary>Moves to the dot the user clicked; the parameter is the slide index.</summary>
    public System.Windows.Input.ICommand GoToSlideCommand { get; }

    /// <summary>Re-checks for an update; disabled while a check is in flight.</summary>
    public System.Windows.Input.ICommand CheckForUpdatesCommand { get; }

    /// <summary>Opens the download page the update check returned.</summary>
    public System.Windows.Input.ICommand DownloadUpdateCommand { get; }

    /// <summary>Opens one of the fixed links on the last two slides; the parameter is the link name.</summary>
    public System.Windows.Input.ICommand OpenLinkCommand { get; }

    /// <summary>Selects <paramref name="index"/>, remembering how the user got there for the tab-switched metric.</summary>
    public void Navigate(int index, string navigationMethod)
    {
        _pendingNavigation = navigationMethod;
        // Clamping means Next on the last slide or a stray dot index lands on an end slide instead
        // of being dropped; the setter's own range check never sees those values.
        CurrentIndex = System.Math.Clamp(index, 0, Slides.Count - 1);
        // Reset again because the setter returns early without resetting when the clamped index
        // equals the current one.
        _pendingNavigation = "tab";
    }

    /// <summary>Records the open event once and starts the background update check.</summary>
    public void OnOpened()
    {
        // The view may call this more than once; the guard keeps the open event, the initial view
        // and the automatic check to one each.
        if (_opened)
        {
            return;
        }

        _opened = true;
        // The update state sent here is the one from before the check starts, normally the default
        // value.
        _telemetry.WindowOpened("ribbon_button", CurrentSlideKey, _updateState);
        _telemetry.SlideViewed(CurrentSlideKey, _index + 1, "initial");
        _ = CheckForUpdatesAsync("window_open");
    }

    /// <summary>Records the close event once and stops the update check.</summary>
    public void OnClosed(string closeMethod)
    {
        // Closing can be reported by more than one path; only the first one is recorded.
        if (_closed)
        {
            return;
        }

        _closed = true;
        // Cancel comes before Dispose so a check in flight sees the token as cancelled; the check
        // itself also tests _closed after resuming.
        _checkCts?.Cancel();
        _checkCts?.Dispose();
        _telemetry.WindowClosed(closeMethod, CurrentSlideKey);
    }

    /// <summary>
    /// Runs the update check and turns every failure into <see cref="UpdateStatus.CheckFailed"/>: the window itself never goes down because a check did.
    /// </summary>
    /// <param name="trigger">What asked for the check: the window opening or the user's button.</param>
    public async System.Threading.Tasks.Task CheckForUpdatesAsync(string trigger)
    {
        // After closing, a late button press or reopen event must not start a new check.
        if (!_updates.IsEnabled || _closed)
        {
            return;
        }

        // A manual re-check cancels the one already running, so only the newest result reaches the
        // view.
        _checkCts?.Cancel();
        // Captured in a local: when a newer check replaces _checkCts, this call still tests its
        // own source for cancellation.
        var cts = _checkCts = new System.Threading.CancellationTokenSource();
        System.Threading.CancellationToken token = cts.Token;
        SetUpdateState(UpdateStatus.Checking, null);
        try
        {
            // Task.Run keeps a synchronous start of CheckAsync off the UI thread;
            // ConfigureAwait(true) brings the result back to it, since SetUpdateState raises
            // property and command changes.
            UpdateCheckResult result = await System.Threading.Tasks.Task.Run(
                    () => _updates.CheckAsync(_facts.InstalledVersion, token),
                    token)
                .ConfigureAwait(true);
            // A superseded or closed check returns silently, without telemetry, so its result
            // never overwrites a newer state.
            if (_closed || cts.IsCancellationRequested)
            {
                return;
            }

            SetUpdateState(result.Status, result);
            _telemetry.UpdateChecked(trigger, result);
        }
        catch (System.OperationCanceledException)
        {
            // Closed or superseded by another check; not an error.
        }
        catch (System.Exception error)
        {
            Domain.Log.Warning($"[INFO] The update check failed unexpectedly: {error.Message}");
            // No state is set after closing; the window is gone and no one reads it.
            if (!_closed)
            {
                SetUpdateState(UpdateStatus.CheckFailed, null);
            }
        }
    }

    /// <summary>Installed info stays visible and buttons keep working; only About badge reflects known update.</summary>
    private void SetUpdateState(UpdateStatus state, UpdateCheckResult? result)
    {
        _updateState = state;
        _lastResult = result;
        // Only slide 0, About, carries the badge, and only while an update is known to be
        // available.
        Slides[0].ShowBadge = state == UpdateStatus.UpdateAvailable;
        // Every property derived from _updateState or _lastResult is raised, since none of them
        // raise change notices themselves.
        foreach (string property in new[]
                 {
                     nameof(UpdateState), nameof(IsChecking), nameof(IsUpToDate), nameof(IsUpdateAvailable),
                     nameof(IsCheckFailed), nameof(CanRecheck), nameof(UpdateTitle), nameof(UpdateBody),
                 })
        {
            OnPropertyChanged(property);
        }

        // The check and download buttons depend on the state just set and must be re-evaluated.
        RaiseCommandsChanged();
    }

    /// <summary>
    /// The link the window opens is the download page the result carries; the add-in does not download or install anything itself.
    /// </summary>
    private void DownloadUpdate()
    {
        // Read once into a local so the null check and the open use the same value.
        System.Uri? url = _lastResult?.DownloadUrl;
        if (url is null)
        {
            return;
        }

        _telemetry.DownloadClicked(_facts.InstalledVersion, _lastResult?.LatestVersion);
        _shell.OpenUrl(url.AbsoluteUri);
    }

    /// <summary>
    /// Opens a link by name: the log folder or a fixed link, with campaign tagging where
    /// the link carries it.
    /// </summary>
    /// <param name="name">One of the link names the views use.</param>
    private void OpenNamedLink(string? name)
    {
        // Unknown or null names fall through without opening anything or sending telemetry.
        switch (name)
        {
            case "help_center":
                _telemetry.LinkClicked(name, CurrentSlideKey);
                _shell.OpenUrl("https://help.product.example");
                break;
            case "contact_support":
                _telemetry.LinkClicked(name, CurrentSlideKey);
                _shell.OpenUrl("https://support.vendor.example/s/contactsupport");
                break;
            case "learn_about_valnotec":
                _telemetry.LinkClicked(name, CurrentSlideKey);
                _shell.OpenUrl(InfoLinks.WithCampaign("https://www.product.example"));
                break;
            case "open_log_folder":
                _telemetry.LinkClicked(name, CurrentSlideKey);
                _shell.OpenFolder(_facts.LogFolder);
                break;
        }
    }

    /// <summary>Opens one of the Products slide's links and counts the click.</summary>
    private void OpenProduct(TrimbleProduct product)
    {
        _telemetry.ProductClicked(product.Key, product.Position, product.Url);
        _shell.OpenUrl(product.Url);
    }

    /// <summary>The four products, with their logos and the fixed campaigned links.</summary>
    private System.Collections.Generic.IEnumerable<TrimbleProduct> BuildProducts(System.Func<string, System.Windows.Media.ImageSource?> loadImage)
    {
        // Positions start at 1, matching the order of InfoProducts.All and the one-based slide
        // numbers sent to telemetry.
        var position = 0;
        foreach (InfoProductDefinition definition in InfoProducts.All)
        {
            var product = new TrimbleProduct
            {
                Key = definition.Key,
                Name = definition.Name,
                Description = definition.Description(),
                Url = InfoLinks.WithCampaign(definition.Url),
                Position = ++position,
                UsesValnoTecMark = definition.LogoFile is null,
                Logo = definition.LogoFile is null ? null : loadImage(definition.LogoFile),
            };
            // Set after the object initializer because the command's lambda captures the product
            // it belongs to.
            product.OpenCommand = new RelayCommand(_ => OpenProduct(product));
            yield return product;
        }
    }

    /// <summary>Re-checks every command so the buttons' enabled state stays current.</summary>
    private void RaiseCommandsChanged()
    {
        // GoToSlideCommand and OpenLinkCommand have no can-execute check, so they are left out.
        foreach (System.Windows.Input.ICommand command in new[] { NextCommand, PreviousCommand, CheckForUpdatesCommand, DownloadUpdateCommand })
        {
            (command as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
