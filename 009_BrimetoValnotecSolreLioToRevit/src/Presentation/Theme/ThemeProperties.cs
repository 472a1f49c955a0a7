using System.Windows;
using UiTheme = Brimeto.Valnotec.SolreLioToRevit.Domain.Theme.UiTheme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// The attached properties the theme system writes and the rest of the application
/// reads.
///
/// <para>
/// <see cref="ThemeProperty"/> is deliberately <see cref="UiTheme.Light"/>-
/// defaulted and inherited: an element that never says otherwise is Light, and an
/// element below a themed root inherits that root's theme.
/// </para>
/// </summary>
internal static class ThemeProperties
{
    /// <summary>
    /// Inherits carries a root's value down to children and into menus, so those read the theme
    /// without a lookup.
    /// </summary>
    public static readonly DependencyProperty ThemeProperty =
        DependencyProperty.RegisterAttached(
            "Theme",
            typeof(UiTheme),
            typeof(ThemeProperties),
            new FrameworkPropertyMetadata(
                UiTheme.Light,
                FrameworkPropertyMetadataOptions.Inherits));

    public static UiTheme GetTheme(DependencyObject element)
    {
        // On an element that never had the value set, this returns the Light default.
        return (UiTheme)element.GetValue(ThemeProperty);
    }

    public static void SetTheme(DependencyObject element, UiTheme value)
    {
        element.SetValue(ThemeProperty, value);
    }
}
