using System.Windows;
using System.Windows.Markup;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;

/// <summary>
/// Gives a window or pane the display culture of <see cref="UiCulture.Format"/>, so its bindings
/// format numbers and dates the way the rest of the UI does.
/// </summary>
public static class WpfCulture
{
    public static void Apply(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The invariant culture has an empty tag, which is XmlLanguage.Empty.
        element.Language = XmlLanguage.GetLanguage(UiCulture.Format.IetfLanguageTag);
    }
}
