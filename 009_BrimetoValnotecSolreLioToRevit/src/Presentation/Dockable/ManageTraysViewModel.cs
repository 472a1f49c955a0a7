/*
 * Backs the tray dialog. It builds an ordered, editable list of panel rows from the settings and
 * lets the user move the selected row up or down. On Save it writes the order and the three known
 * visibility flags back into the same settings object, then asks the window to close through
 * CloseAction.
 */
using System;
using System.Collections.ObjectModel;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    public class ManageTraysViewModel : ViewModelBase
    {
        private readonly ValnoTecPanelSettings _settings;
        private DockerItemViewModel _selectedDocker;

        public ObservableCollection<DockerItemViewModel> Dockers { get; } = new ObservableCollection<DockerItemViewModel>();

        public DockerItemViewModel SelectedDocker
        {
            get => _selectedDocker;
            set
            {
                // Both move commands depend on the selection, so they are re-queried only when the
                // selection actually changes.
                if (SetProperty(ref _selectedDocker, value))
                {
                    MoveUpCommand.RaiseCanExecuteChanged();
                    MoveDownCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public RelayCommand MoveUpCommand { get; }
        public RelayCommand MoveDownCommand { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand CancelCommand { get; }

        public Action<bool> CloseAction { get; set; }

        public ManageTraysViewModel(ValnoTecPanelSettings settings)
        {
            _settings = settings;

            MoveUpCommand = new RelayCommand(_ => MoveUp(), _ => CanMoveUp());
            MoveDownCommand = new RelayCommand(_ => MoveDown(), _ => CanMoveDown());
            SaveCommand = new RelayCommand(_ => Save());
            CancelCommand = new RelayCommand(_ => Cancel());

            LoadSettings();
        }

        private void LoadSettings()
        {
            var resolvedOrder = ValnoTecPanelLayout.ResolveDockerOrder(
                _settings.DockerOrder, ValnoTecPanelSectionIds.DefaultOrder);

            foreach (var id in resolvedOrder)
            {
                var name = ValnoTecPanelSectionIds.GetDisplayName(id);
                // Only these three ids have a stored flag. Any other id shows as visible, and Save
                // never reads its checkbox back.
                bool isVisible = id switch
                {
                    "EntityInfo" => _settings.ShowEntityInfo,
                    "Materials" => _settings.ShowMaterials,
                    "Outliner" => _settings.ShowOutliner,
                    _ => true
                };

                Dockers.Add(new DockerItemViewModel
                {
                    Id = id,
                    Name = name,
                    IsVisible = isVisible
                });
            }
        }

        /// <summary>
        /// False for the top row or when nothing is selected, so a null selection disables the
        /// button.
        /// </summary>
        private bool CanMoveUp() => SelectedDocker != null && Dockers.IndexOf(SelectedDocker) > 0;
        private void MoveUp()
        {
            if (SelectedDocker == null) return;
            int index = Dockers.IndexOf(SelectedDocker);
            if (index > 0)
            {
                Dockers.Move(index, index - 1);
            }
        }

        /// <summary>
        /// With three rows, the row at index 2 disables Move Down.
        /// </summary>
        private bool CanMoveDown() => SelectedDocker != null && Dockers.IndexOf(SelectedDocker) < Dockers.Count - 1;
        private void MoveDown()
        {
            if (SelectedDocker == null) return;
            int index = Dockers.IndexOf(SelectedDocker);
            // index >= 0 guards against a selection that is no longer in the list, where IndexOf
            // returns -1.
            if (index >= 0 && index < Dockers.Count - 1)
            {
                Dockers.Move(index, index + 1);
            }
        }

        private void Save()
        {
            if (_settings.DockerOrder == null)
            {
                _settings.DockerOrder = new System.Collections.Generic.List<string>();
            }
            else
            {
                // The existing list is cleared in place rather than replaced, so any other holder
                // of that same list sees the new order.
                _settings.DockerOrder.Clear();
            }

            foreach (var docker in Dockers)
            {
                // Rows without an id are left out of the order and match no case in the switch
                // below.
                if (docker.Id != null)
                {
                    _settings.DockerOrder.Add(docker.Id);
                }

                switch (docker.Id)
                {
                    case "EntityInfo":
                        _settings.ShowEntityInfo = docker.IsVisible;
                        break;
                    case "Materials":
                        _settings.ShowMaterials = docker.IsVisible;
                        break;
                    case "Outliner":
                        _settings.ShowOutliner = docker.IsVisible;
                        break;
                }
            }

            // Notify caller
            CloseAction?.Invoke(true);
        }

        private void Cancel()
        {
            // Settings are written only in Save, so closing with false leaves them as they were
            // loaded.
            CloseAction?.Invoke(false);
        }
    }
}
