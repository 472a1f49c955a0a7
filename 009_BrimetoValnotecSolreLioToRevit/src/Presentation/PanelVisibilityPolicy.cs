namespace Brimeto.Valnotec.SolreLioToRevit.Presentation;

internal enum PanelLoginAction
{
    None,
    Show,
    Hide
}

/// <summary>
/// Pure decision rules for dockable panel visibility and persistence.
/// Keeps startup/login completion tied together: a user-open preference alone
/// must not reopen the panel until authentication has finished.
/// </summary>
internal static class PanelVisibilityPolicy
{
    /// <summary>
    /// Save open state only when startup restore has finished, the plugin is not
    /// shutting down, the user is signed in, and there is an open document.
    /// </summary>
    internal static bool ShouldSaveOpenState(
        bool startupRestoreDone,
        bool revitClosing,
        bool signedIn,
        bool hasOpenDocument)
    {
        // All four conditions must hold; for example, a close during shutdown or before startup
        // restore finishes must not overwrite the saved preference.
        return startupRestoreDone && !revitClosing && signedIn && hasOpenDocument;
    }

    internal static bool ShouldShowAtStartup(bool panelOpenPreference, bool signedIn)
    {
        // A stored open preference alone never opens the panel at startup; sign-in must also have
        // completed.
        return panelOpenPreference && signedIn;
    }

    internal static PanelLoginAction ResolveLoginChange(bool isLoggedIn, bool panelOpenPreference)
    {
        // Sign-out always hides the panel whatever the preference; sign-in shows it only when the
        // preference is set, and otherwise leaves it as it is.
        if (!isLoggedIn)
            return PanelLoginAction.Hide;
        if (!panelOpenPreference)
            return PanelLoginAction.None;
        return PanelLoginAction.Show;
    }
}
