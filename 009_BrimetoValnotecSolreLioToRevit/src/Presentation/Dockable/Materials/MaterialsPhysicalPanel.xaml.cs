using System.Windows.Controls;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    // Materials tab → Physical panel. No dialogs or preview wiring.
    public partial class MaterialsPhysicalPanel : UserControl
    {
        /// <summary>
        /// Pure layout, with no code-behind beyond initialization.
        /// </summary>
        public MaterialsPhysicalPanel() => InitializeComponent();
    }
}
