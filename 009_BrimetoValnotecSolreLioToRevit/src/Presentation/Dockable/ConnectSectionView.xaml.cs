namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// ContentControl for Trimble Connect - equivalent to TrayView.
/// The Expander is defined in XAML, the inner content is added programmatically.
/// </summary>
public partial class ConnectSectionView : ValnoTecPanelSectionUserControl
{
    /// <summary>
    /// Exposes the XAML expander so the base section control can drive expand, collapse and popout.
    /// </summary>
    public override Expander Expander => ConnectExpander;

    public ConnectSectionView()
    {
        InitializeComponent();
    }

    public void SetBody(UIElement body)
    {
        BodyHost.Child = body;
    }
}
