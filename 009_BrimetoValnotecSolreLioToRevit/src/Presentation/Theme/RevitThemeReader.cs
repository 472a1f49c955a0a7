using Autodesk.Revit.UI;
using UiTheme = Brimeto.Valnotec.SolreLioToRevit.Domain.Theme.UiTheme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// Reads Revit's current UI theme.
///
/// <para>
/// Keeping the read here means the domain-side
/// <see cref="Domain.Theme.IThemeService"/> never takes a Revit dependency.
/// </para>
/// </summary>
internal static class RevitThemeReader
{
    public static UiTheme Read()
    {
        // Every Revit theme other than Dark maps to Light, so a theme Revit may add later falls
        // back to the light styles.
        return UIThemeManager.CurrentTheme == UITheme.Dark ? UiTheme.Dark : UiTheme.Light;
    }
}
