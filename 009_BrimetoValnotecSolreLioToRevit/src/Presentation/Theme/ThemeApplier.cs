using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;
using UiTheme = Brimeto.Valnotec.SolreLioToRevit.Domain.Theme.UiTheme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// Keeps registered WPF roots on the current Revit UI theme and re-applies
/// them when it changes.
///
/// <para>
/// Only explicitly registered roots are integrated; there is no shared
/// fallback.
/// </para>
///
/// <para>
/// <b>Re-installing</b> is the deterministic part. The theme dictionaries are the
/// first <see cref="ResourceDictionary.MergedDictionaries"/> on every root, and
/// this class keeps them there: it adds whichever one is current and removes the
/// stale one — but only from roots it integrates.
/// </para>
///
/// <para>
/// <b>Context menus</b> are handled through a <see cref="RoutedEventHandler"/>.
/// <see cref="ContextMenu.Opened"/> is caught on the root, so every menu opened
/// under it is themed as it opens, using the root's attached Theme value.
/// </para>
///
/// <para>
/// <b>The title bar</b> of a standalone <see cref="Window"/> is dressed through
/// the title-bar delegate whenever the window itself is themed.
/// </para>
/// </summary>
internal sealed class ThemeApplier
{
    /// <summary>
    /// The Revit add-in's single theme applier.
    /// </summary>
    public static ThemeApplier Default { get; } = new(ThemeService.Instance, new ThemeDictionaries());

    /// <summary>
    /// Held weakly so that registering a window never keeps it alive after it closes; Prune removes
    /// the dead entries.
    /// </summary>
    private readonly List<WeakReference<FrameworkElement>> _roots = new();
    /// <summary>
    /// Keyed weakly by the root itself, so an entry disappears with its root and needs no pruning
    /// of its own.
    /// </summary>
    private readonly ConditionalWeakTable<FrameworkElement, ThemeExtension[]> _extensions = new();
    /// <summary>
    /// The keys are exception type and message joined with "|", so one cause is logged once however
    /// many elements or menus hit it.
    /// </summary>
    private readonly HashSet<string> _failuresLogged =
        new(StringComparer.Ordinal);

    private readonly IThemeService _service;
    private readonly ThemeDictionaries _dictionaries;
    private readonly RoutedEventHandler _onContextMenuOpened;
    private readonly Action<Window, UiTheme> _titleBar;

    /// <param name="titleBar">
    /// How to dress a standalone window's title bar. Defaults to the DWM
    /// toggle; a test substitutes a recorder.
    /// </param>
    public ThemeApplier(IThemeService service, ThemeDictionaries dictionaries,
        Action<Window, UiTheme>? titleBar = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _dictionaries = dictionaries ?? throw new ArgumentNullException(nameof(dictionaries));
        _titleBar = titleBar ?? TitleBarTheme.Apply;
        // Stored once so every AddHandler call passes the same delegate instance.
        _onContextMenuOpened = OnContextMenuOpened;

        // The applier subscribes for its whole lifetime and never unsubscribes, so the service
        // keeps it alive.
        _service.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Integrate a root and keep it up to date.
    ///
    /// <para>
    /// <paramref name="root"/> is any <see cref="FrameworkElement"/> —
    /// typically a <see cref="Window"/>. Extension dictionaries are optional;
    /// the main Light or Dark dictionary follows the current theme.
    /// </para>
    /// </summary>
    public void Apply(FrameworkElement root, params ThemeExtension[] extensions)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(extensions);

        // Registering the same root twice adds a second weak entry, and a theme change then
        // installs on it twice; that is harmless because Install leaves dictionaries already
        // present where they are.
        Prune();
        _roots.Add(new WeakReference<FrameworkElement>(root));
        // AddOrUpdate lets a later registration replace the root's extensions rather than throw on
        // the duplicate key.
        _extensions.AddOrUpdate(root, extensions);

        // handledEventsToo makes sure a menu is themed even when a control below has already
        // marked Opened as handled.
        root.AddHandler(ContextMenu.OpenedEvent, _onContextMenuOpened, handledEventsToo: true);

        // Failures are logged, not thrown, so a window that cannot be themed still opens.
        TryInstall(root, _service.Current, extensions);
    }

    private void Install(FrameworkElement element, UiTheme theme, ThemeExtension[] extensions)
    {
        // Main dictionary first, then one per extension in the given order; with a single
        // extension this holds two entries.
        var wanted = new List<ResourceDictionary>(1 + extensions.Length)
        {
            _dictionaries.Get(theme),
        };

        foreach (var extension in extensions)
        {
            wanted.Add(_dictionaries.Get(extension, theme));
        }

        var merged = element.Resources.MergedDictionaries;

        // Drop the dictionaries that are not wanted any more — and only those;
        // a root's own resources stay where the element author put them.
        for (var index = merged.Count - 1; index >= 0; index--)
        {
            var dictionary = merged[index];

            // Only dictionaries this cache has loaded can be removed, so any dictionary the
            // element author merged is never touched.
            if (_dictionaries.IsThemeDictionary(dictionary) && !wanted.Contains(dictionary))
            {
                merged.RemoveAt(index);
            }
        }

        // Then make sure the wanted ones are present, in order at the front. The
        // main dictionary lands before extensions, so element-specific rules can
        // refine a brush by key without replacing generic styles.
        for (var index = 0; index < wanted.Count; index++)
        {
            // Inserting at the index keeps the wanted set at the front; one already present at
            // another position is left where it is.
            if (!merged.Contains(wanted[index]))
            {
                merged.Insert(index, wanted[index]);
            }
        }

        // Written only after the dictionaries are in place, because children and later-opened
        // menus read this inherited value as the root's theme.
        ThemeProperties.SetTheme(element, theme);

        // A standalone window's own title bar is not the client area, so it
        // does not see the theme above. Dress it too.
        if (element is Window window)
        {
            _titleBar(window, theme);
        }
    }

    private void TryInstall(FrameworkElement element, UiTheme theme, ThemeExtension[] extensions)
    {
        try
        {
            Install(element, theme, extensions);
        }
        catch (Exception exception)
        {
            // A failure is logged once per cause — not once per menu open — so an
            // element that cannot be themed still leaves a trace without flooding
            // the log.
            if (!_failuresLogged.Add(exception.GetType().Name + "|" + exception.Message))
            {
                // This cause has already been logged once.
                return;
            }

            Domain.Log.Warning(
                $"[THEME] Could not apply {theme} to a {element.GetType().Name} "
                + $"({exception.GetType().Name}: {exception.Message}).");
        }
    }

    private void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement root)
        {
            return;
        }

        // A menu's visual children are not in the logical tree, so
        // FindResource from deep inside one can miss the window's merged
        // dictionaries. Theming the menu itself removes the failure at its
        // source, rather than swallowing it
        if (e.OriginalSource is ContextMenu menu)
        {
            // The theme and extensions are read from the root rather than from the service, so the
            // menu matches its window even while a change is still going through the roots.
            TryInstall(menu, ThemeProperties.GetTheme(root), ExtensionsOf(root));
        }
    }

    private void OnThemeChanged(object? sender, UiTheme theme)
    {
        // Drop collected roots, then re-theme every live one.
        Prune();

        // ToList gives a snapshot, so an Apply made from inside an install cannot change the list
        // while it is being walked.
        foreach (var reference in _roots.ToList())
        {
            if (reference.TryGetTarget(out var root))
            {
                TryInstall(root, theme, ExtensionsOf(root));
            }
        }
    }

    private ThemeExtension[] ExtensionsOf(FrameworkElement root)
    {
        return _extensions.TryGetValue(root, out var value)
            ? value
            : Array.Empty<ThemeExtension>();
    }

    /// <summary>
    /// Drop the roots the GC has already collected.
    ///
    /// <para>
    /// A registry that never forgot its closed windows would both leak them and
    /// re-theme ghosts on every toggle, so this runs on every registration and at
    /// every theme change.
    /// </para>
    /// </summary>
    private void Prune()
    {
        // A reference whose target is gone can never return true again, so removing it here loses
        // nothing.
        _roots.RemoveAll(weak => !weak.TryGetTarget(out _));
    }
}
