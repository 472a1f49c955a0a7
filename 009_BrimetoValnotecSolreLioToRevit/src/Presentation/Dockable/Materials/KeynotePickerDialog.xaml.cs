/*
 * Modal keynote picker: the caller passes entries to LoadEntries, shows the window, and reads
 * SelectedKey once it closes with true.
 */
using System.Windows;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public partial class KeynotePickerDialog : Window
{
    public KeynotePickerViewModel ViewModel { get; }

    public string SelectedKey => ViewModel.SelectedKey;

    public KeynotePickerDialog()
    {
        WpfCulture.Apply(this);
        InitializeComponent();
        WpfTheme.Apply(this);

        // Setting DialogResult closes a window shown with ShowDialog, so OK closes the dialog.
        ViewModel = new KeynotePickerViewModel { CloseAction = result => DialogResult = result };
        DataContext = ViewModel;
    }

    public void LoadEntries(IReadOnlyList<KeynoteEntryModel> entries) => ViewModel.LoadEntries(entries);

    private void KeynoteList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click goes through the OK command, so it does nothing while no entry is selected.
        if (ViewModel.OkCommand.CanExecute(null))
            ViewModel.OkCommand.Execute(null);
    }
}
