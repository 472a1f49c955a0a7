/*
 * Hands Revit the injected ValnoTec panel as the dockable pane's content and asks for it to dock
 * on the right as its initial state; the same panel instance is given on every setup call.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

[Transaction(TransactionMode.Manual)]
public class ValnoTecPanelProvider(ValnoTecPanel pane) : IDockablePaneProvider
{
    private readonly ValnoTecPanel _pane = pane;

    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = _pane;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right
        };
    }
}
