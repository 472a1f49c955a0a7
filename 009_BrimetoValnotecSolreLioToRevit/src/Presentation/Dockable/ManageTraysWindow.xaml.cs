/*
 * Wraps ManageTraysViewModel in a dialog window and turns its CloseAction result into
 * DialogResult, so the caller learns whether Save ran.
 */
using System.Windows;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    public partial class ManageTraysWindow : Window
    {
        public ManageTraysWindow(ValnoTecPanelSettings settings)
        {
            WpfCulture.Apply(this);
            InitializeComponent();
            WpfTheme.Apply(this);

            var vm = new ManageTraysViewModel(settings);
            vm.CloseAction = (result) =>
            {
                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // otherwise WPF throws.
                this.DialogResult = result;
                this.Close();
            };

            this.DataContext = vm;
        }
    }
}
