using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    // Materials tab → Graphics panel: color swatches and fill-pattern buttons.
    public partial class MaterialsGraphicsPanel : UserControl
    {
        private MaterialsViewModel? VM => DataContext as MaterialsViewModel;

        // Set by the owning section view so pattern picking can reach the dialog.
        internal MaterialsSectionView? Owner { get; set; }

        public MaterialsGraphicsPanel() => InitializeComponent();

        private void ColorSwatch_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is string tag)
                VM?.GraphicsColorCommand.Execute(tag);
        }

        private void PatternButton_Click(object sender, MouseButtonEventArgs e)
        {
            // The tag is stored before either branch so that whichever path ends up opening the
            // picker knows which Graphics entry to write.
            var vm = VM;
            if (vm == null) return;
            if ((sender as FrameworkElement)?.Tag is not string tag) return;

            vm.PendingPatternTag = tag;
            // With no patterns cached yet, this only requests them; the picker is not opened from
            // here in that case.
            if (vm.AllFillPatterns.Count > 0) Owner?.ShowPatternPicker();
            else vm.RequestFillPatterns();
        }
    }
}
