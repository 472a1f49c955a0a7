/*
 * Code-behind with only the constructor that loads the panel's XAML.
 */
using System.Windows.Controls;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public partial class MaterialsCustomPanel : UserControl
{
    public MaterialsCustomPanel()
    {
        InitializeComponent();
    }
}
