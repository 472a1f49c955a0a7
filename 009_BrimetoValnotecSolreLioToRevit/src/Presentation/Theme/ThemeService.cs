using System;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;
using UiTheme = Brimeto.Valnotec.SolreLioToRevit.Domain.Theme.UiTheme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// The Revit add-in's single <see cref="IThemeService"/>.
///
/// <para>
/// The host's theme read is supplied by the caller as a delegate, so this class
/// takes no Revit dependency. Until a host reader is supplied through
/// <see cref="UseHostReader"/>, the theme is <see cref="UiTheme.Light"/>.
/// </para>
///
/// <para>
/// Reads are cheap and have no side effects, so <see cref="Refresh"/> is cheap to
/// call speculatively.
/// </para>
/// </summary>
internal sealed class ThemeService : IThemeService
{
    /// <summary>
    /// Until UseHostReader is called, this reader always returns Light.
    /// </summary>
    public static ThemeService Instance { get; } = new(() => UiTheme.Light);

    private Func<UiTheme> _read;
    private readonly Action<string> _warn;

    /// <summary>
    /// Set once for the life of the service; a reader supplied later through UseHostReader gets no
    /// warning of its own.
    /// </summary>
    private bool _warned;

    public ThemeService(Func<UiTheme> read, Action<string>? warn = null)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _warn = warn ?? Domain.Log.Warning;

        // Read once up front.
        Current = Read(UiTheme.Light);
    }

    public UiTheme Current { get; private set; }

    public event EventHandler<UiTheme>? ThemeChanged;

    public void UseHostReader(Func<UiTheme> read)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));

        // A host that supplies a reader is one that can change its theme, so
        // re-check once now rather than waiting for a refresh that might not
        // arrive before the next window opens
        Refresh();
    }

    public void Refresh()
    {
        // Falls back to Current, so a reader that throws never produces a change.
        var theme = Read(Current);

        if (theme == Current)
        {
            return;
        }

        var previous = Current;
        // Current is updated before the event is raised, so subscribers that read it see the new
        // theme.
        Current = theme;

        Domain.Log.Info($"[THEME] UI theme changed {previous} -> {theme}.");
        RaiseThemeChanged(theme);
    }

    /// <summary>
    /// Read through the delegate, keeping the last known theme on failure.
    ///
    /// <para>
    /// A reader that throws must not take the caller down with it, so a failure
    /// falls back to the given theme and is logged once. After that the read stays
    /// quiet: a broken reader will fail on every check for the rest of the session,
    /// and repeating the warning would only bury the original.
    /// </para>
    /// </summary>
    private UiTheme Read(UiTheme fallback)
    {
        try
        {
            return _read();
        }
        catch (Exception exception)
        {
            if (!_warned)
            {
                _warned = true;
                _warn($"[THEME] Could not read the Revit UI theme ({exception.GetType().Name}: {exception.Message}); using {fallback}.");
            }

            return fallback;
        }
    }

    private void RaiseThemeChanged(UiTheme theme)
    {
        // A local copy, so a subscriber that leaves during the raise cannot make the field null
        // under the loop.
        var subscribers = ThemeChanged;

        if (subscribers is null)
        {
            return;
        }

        // Invoked one by one rather than through the multicast delegate, so a
        // subscriber that throws cannot stop the rest.
        foreach (var subscriber in subscribers.GetInvocationList().Cast<EventHandler<UiTheme>>())
        {
            try
            {
                subscriber(this, theme);
            }
            catch (Exception exception)
            {
                Domain.Log.Warning($"[THEME] A ThemeChanged subscriber failed ({exception.GetType().Name}: {exception.Message}).");
            }
        }
    }
}
