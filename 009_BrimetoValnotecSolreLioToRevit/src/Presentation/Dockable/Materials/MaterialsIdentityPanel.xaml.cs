/*
 * Code-behind for the identity panel: it passes material-name edits to the view model when the box
 * loses focus or on Enter, copies the selected swatch's name to the clipboard, and opens the
 * keynote picker through the owning section view once keynote entries are loaded.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials
{
    // Materials tab → Identity panel (material name, description, class, keynote and
    // other identity fields).
    public partial class MaterialsIdentityPanel : System.Windows.Controls.UserControl
    {
        private MaterialsViewModel? VM => DataContext as MaterialsViewModel;

        // Set by the owning section view so pick-only actions can reach its owner window.
        internal MaterialsSectionView? Owner { get; set; }

        public MaterialsIdentityPanel() => InitializeComponent();

        private void MaterialNameTextBox_LostFocus(object sender, RoutedEventArgs e)
            => VM?.ApplyMaterialNameChange();

        private void MaterialNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter commits the name the same way losing focus does, then moves focus to the
                // next control.
                VM?.ApplyMaterialNameChange();
                (sender as System.Windows.Controls.TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void KeynoteBrowse_Click(object sender, RoutedEventArgs e)
        {
            var vm = VM;
            if (vm == null) return;
            // With no entries yet, the pending flag records that a picker was asked for while the
            // view model fetches them.
            if (vm.KeynoteEntries.Count == 0)
            {
                vm.IsKeynotePickerPending = true;
                vm.RequestKeynoteEntries();
            }
            else
            {
                Owner?.ShowKeynotePicker();
            }
        }

        private void CopyMaterialName_Click(object sender, RoutedEventArgs e)
        {
            string? name = VM?.SelectedSwatch?.Name;
            // With no selected swatch or an empty name, nothing is copied.
            if (string.IsNullOrEmpty(name)) return;
            // Clipboard access can throw when the clipboard is busy; the error is logged instead
            // of being raised.
            try
            {
                System.Windows.Clipboard.SetText(name);
            }
            catch (Exception ex)
            {
                Log.Error("[Materials] Copying material name", ex);
            }
        }
    }
}
