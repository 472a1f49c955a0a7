namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// Optional UX-specific resources layered atop one of the application's two
/// generic WPF theme dictionaries.
///
/// <para>
/// The main merged dictionary remains the Light/Dark switch. An extension may
/// accompany it with panel- or control-specific brushes and styles, but never
/// both Light and Dark at once; the applier selects exactly one extension
/// resource to follow the current theme.
/// </para>
/// </summary>
/// <param name="LightResource">The pack resource loaded for Light.</param>
/// <param name="DarkResource">The pack resource loaded for Dark.</param>
internal sealed record ThemeExtension(
    string LightResource,
    string DarkResource)
{
    /// <summary>
    /// Selects one extension dictionary by the given theme.
    /// </summary>
    public string ResourceFor(Domain.Theme.UiTheme theme)
    {
        // Any value other than Dark selects the Light resource, matching ThemeDictionaries.Get.
        return theme == Domain.Theme.UiTheme.Dark ? DarkResource : LightResource;
    }
}

/// <summary>
/// Named optional resource sets.
/// </summary>
internal static class ThemeExtensions
{
    /// <summary>
    /// Light and Dark selectors for optional side-panel-specific styling.
    /// </summary>
    public static readonly ThemeExtension PanelControls = new(
        LightResource: "Presentation/Theme/PanelControls.Light.xaml",
        DarkResource: "Presentation/Theme/PanelControls.Dark.xaml");
}
