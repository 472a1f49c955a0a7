using System.Windows.Controls;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    // Materials tab → Thermal panel. No dialogs or preview wiring.
    public partial class MaterialsThermalPanel : UserControl
    {
        /// <summary>
        /// Pure layout, with no code-behind beyond initialization.
        /// </summary>
        public MaterialsThermalPanel() => InitializeComponent();
    }
}
