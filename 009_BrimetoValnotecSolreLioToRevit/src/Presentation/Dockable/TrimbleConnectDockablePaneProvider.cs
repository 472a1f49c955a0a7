/*
 * Supplies Revit's dockable pane: it wraps a browser pane in a ConnectPanel, registers that panel
 * with ConnectPanelController, and docks it at the top by default. If building the browser pane
 * throws, the error is logged and a wrapped error message takes its place, so the pane still
 * opens.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

[Transaction(TransactionMode.Manual)]
public class TrimbleConnectDockablePaneProvider : IDockablePaneProvider
{
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        var panel = new ConnectPanel(CreateBody());
        ConnectPanelController.AttachPanel(panel);
        data.FrameworkElement = panel;
        var state = new DockablePaneState
        {
            DockPosition = DockPosition.Top,
        };
        data.InitialState = state;
    }

    private static UIElement CreateBody()
    {
        try
        {
            return new TrimbleConnectBrowserPane();
        }
        catch (Exception ex)
        {
            Log.Error("[ConnectPanel] Creating the Trimble Connect browser", ex);
            var tb = new TextBlock
            {
                Text = UiStrings.ConnectInitFailed,
                Margin = new Thickness(12),
                TextWrapping = TextWrapping.Wrap,
            };
            // The colour comes from a resource reference, so it follows changes to that theme
            // resource rather than staying fixed at creation.
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Error.8B0000");
            return tb;
        }
    }
}
