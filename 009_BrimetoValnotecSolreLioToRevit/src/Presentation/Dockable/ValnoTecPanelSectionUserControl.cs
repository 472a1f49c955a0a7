using System.Windows;
using System.Windows.Controls;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

/// <summary>
/// Common chrome every retractable tray on the unified <see cref="ValnoTecPanel"/> shares: an
/// expander, and the shared overflow menu handlers (Expand/Collapse All, Manage Trays, and the
/// popout item) wired to <see cref="IValnoTecPanelSectionHost"/>.
/// </summary>
public abstract class ValnoTecPanelSectionUserControl : UserControl
{
    private IValnoTecPanelSectionHost? _hostPanel;

    /// <summary>Every subclass exposes its own outer expander so the shared chrome can toggle it without knowing each section's markup.</summary>
    public abstract Expander Expander { get; }

    /// <summary>Assigned by the hosting pane; reading it before it was set throws.</summary>
    public IValnoTecPanelSectionHost HostPanel
    {
        // Fails loudly instead of returning null so an unwired tray surfaces at its first menu
        // click.
        get => _hostPanel ?? throw new InvalidOperationException(
            $"{GetType().Name}.{nameof(HostPanel)} was never wired — the hosting pane's constructor must set it right after InitializeComponent().");
        set => _hostPanel = value;
    }

    /// <summary>Minimum panel height this tray needs. Virtual so a tray with more chrome overrides it with a taller floor.</summary>
    public virtual double MinSectionHeight => 120;

    /// <summary>Share of the panel's height this tray takes, relative to every other tray.</summary>
    public double SizeRatio { get; set; } = 1.0;

    #region Overflow menu handlers (shared by every tray)

    protected void ExpandAllTrays_Click(object sender, RoutedEventArgs e)
        => HostPanel.SetAllSectionsExpanded(true);

    protected void CollapseAllTrays_Click(object sender, RoutedEventArgs e)
        => HostPanel.SetAllSectionsExpanded(false);

    protected void ManageTrays_Click(object sender, RoutedEventArgs e)
        => HostPanel.ShowManageTrays();

    protected void OverflowMenu_Click(object sender, RoutedEventArgs e)
    {
        // Menus are opened by code under the button because a left click does not open a
        // ContextMenu on its own.
        if (sender is Button btn && btn.ContextMenu is { } menu)
        {
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// The section id comes from the button's Tag; a button without a string Tag does nothing.
    /// </summary>
    protected void PopoutDocker_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string sectionId)
            HostPanel.PopoutSection(sectionId);
    }

    #endregion

    /// <summary>
    /// Toggles the tray's expander between expanded and collapsed.
    /// </summary>
    protected void ToggleExpander_Click(object sender, RoutedEventArgs e)
    {
        // Toggling the bound expander lets its Expanded/Collapsed handlers run as for a header
        // click.
        Expander.IsExpanded = !Expander.IsExpanded;
    }
}
