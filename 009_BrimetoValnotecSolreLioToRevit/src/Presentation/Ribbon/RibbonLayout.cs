using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Ribbon;

/// <summary>
/// The add-in's ribbon tab: the Import panel (Local, Trimble Connect, 3D Warehouse) and the Manage
/// panel (ValnoTec panel, Settings, Info, Login). The Login button reads Logout while the user is
/// signed in.
/// </summary>
internal static class RibbonLayout
{
    internal const string LoginButtonName = "ValnoTecLogin";

    /// <summary>
    /// The commands are named by class, as the host loads them; a command can then live in a part
    /// of the add-in that builds on its own.
    /// </summary>
    private const string Commands = "Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands.";
    private const string Dockable = "Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.";

    /// <summary>
    /// Makes the tab, its two panels and their buttons; the Login button's label follows
    /// <paramref name="signedIn"/>.
    /// </summary>
    public static IReadOnlyList<PushButton> AddButtons(UIControlledApplication application, bool signedIn)
    {
        var tab = UiStrings.AppName;
        application.CreateRibbonTab(tab);

        var import = application.CreateRibbonPanel(tab, UiStrings.RibbonImportPanelTitle);
        var manage = application.CreateRibbonPanel(tab, UiStrings.RibbonManagePanelTitle);
        return
        [
            Add(import, "ValnoTecLocal", UiStrings.RibbonLocalButton, UiStrings.RibbonLocalTooltip, Commands + "LoadFileCommand"),
            Add(import, "ValnoTecTrimbleConnect", UiStrings.RibbonTrimbleConnectButton, UiStrings.RibbonTrimbleConnectTooltip,
                Dockable + "ToggleTrimbleConnectPanelCommand"),
            // No string key names this button: the label is the window's own title.
            Add(import, "ValnoTecWarehouse", "3D Warehouse", null, Commands + "OpenWarehouseCommand"),
            Add(manage, "ValnoTecPanel", UiStrings.RibbonValnoTecPanelButton, UiStrings.RibbonValnoTecPanelTooltip,
                Dockable + "ToggleValnoTecPanelCommand"),
            Add(manage, "ValnoTecSettings", UiStrings.RibbonSettingsButton, UiStrings.RibbonSettingsTooltip, Commands + "ImportSettingsCommand"),
            Add(manage, "ValnoTecInfo", UiStrings.RibbonInfoButton, UiStrings.RibbonInfoTooltip, Commands + "BuildInfoCommand"),
            Add(manage, LoginButtonName, LoginLabel(signedIn), UiStrings.RibbonLoginTooltip, Commands + "LoginFileCommand"),
        ];
    }

    public static string LoginLabel(bool signedIn) => signedIn ? UiStrings.RibbonLogoutButton : UiStrings.RibbonLoginButton;

    private static PushButton Add(RibbonPanel panel, string name, string text, string? toolTip, string className)
    {
        var data = new PushButtonData(name, text, typeof(RibbonLayout).Assembly.Location, className)
        {
            ToolTip = toolTip,
        };
        return (PushButton)panel.AddItem(data);
    }
}
