using System.Windows;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// WPF convenience entry for an independent root view (for example a startup
/// target-selection window opened from a host command) that should follow the
/// host's <see cref="Domain.Theme.UiTheme"/>.
///
/// <para>
/// It delegates to <see cref="ThemeApplier.Default"/>, so every root follows the
/// same shared <see cref="Domain.Theme.IThemeService"/>: theme changes re-apply
/// the matching Light/Dark dictionary to every registered root.
/// </para>
/// </summary>
internal static class WpfTheme
{
    /// <summary>
    /// Apply the current <see cref="Domain.Theme.UiTheme"/> to <paramref name="root"/>
    /// and keep it current.
    ///
    /// <para>
    /// With no <paramref name="extensions"/>, the shared panel-control selector
    /// follows the current host theme. A root with bespoke styling may pass
    /// different extensions.
    /// </para>
    /// </summary>
    public static void Apply(FrameworkElement root, params ThemeExtension[] extensions)
    {
        Apply(root, ThemeApplier.Default, extensions);
    }

    /// <summary>
    /// Test seam: apply through <paramref name="applier"/> instead of the shared
    /// <see cref="ThemeApplier.Default"/>, so a unit test gets an applier it can
    /// drive without touching the process-wide instance.
    /// </summary>
    internal static void Apply(
        FrameworkElement root,
        ThemeApplier applier,
        params ThemeExtension[] extensions)
    {
        applier.Apply(
            root,
            extensions is { Length: > 0 } ? extensions : [ThemeExtensions.PanelControls]);
    }
}
