using System.Windows.Input;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>What a key does while the Info dialog is open.</summary>
internal enum InfoKeyAction
{
    None,
    Close,
    NextSlide,
    PreviousSlide,
}

/// <summary>
/// Escape closes, and Left and Right step between slides — and ONLY with nothing else
/// held. Alt, Ctrl and Shift keep whatever they mean while the window has focus.
/// </summary>
internal static class InfoWindowKeyMap
{
    public static InfoKeyAction Resolve(Key key, ModifierKeys modifiers)
    {
        // Any modifier at all, Shift included, leaves the key to the rest of the window.
        if (modifiers != ModifierKeys.None)
            return InfoKeyAction.None;

        return key switch
        {
            Key.Escape => InfoKeyAction.Close,
            Key.Left => InfoKeyAction.PreviousSlide,
            Key.Right => InfoKeyAction.NextSlide,
            _ => InfoKeyAction.None,
        };
    }
}
