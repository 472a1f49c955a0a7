/*
 * Holds one row of the tray dialog: a panel's identifier, display name and visibility flag, each
 * raising change notification through SetProperty so that bound controls and ManageTraysViewModel
 * see edits.
 */
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    public class DockerItemViewModel : ViewModelBase
    {
        private string _name;
        private string _id;
        private bool _isVisible;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }
    }
}
