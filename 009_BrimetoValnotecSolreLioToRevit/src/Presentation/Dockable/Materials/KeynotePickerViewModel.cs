/*
 * Keeps the entries behind a ListCollectionView whose filter reads FilterText, so each text change
 * refreshes the view. OK is enabled only while an entry is selected. It copies that entry's key to
 * SelectedKey, then calls CloseAction with true. LoadEntries must run before the list shows
 * anything, since EntriesView stays null until then.
 */
using System.Windows.Data;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>View-model for the keynote picker: a searchable list of the keynote table's
/// entries, returning the chosen entry's <see cref="KeynoteEntryModel.Key"/>.</summary>
public class KeynotePickerViewModel : ViewModelBase
{
    private IReadOnlyList<KeynoteEntryModel> _allEntries = Array.Empty<KeynoteEntryModel>();
    private string _filterText = string.Empty;
    private ListCollectionView? _entriesView;
    private KeynoteEntryModel? _selectedEntry;

    /// <summary>The chosen entry's key, set by Ok. Empty until then.</summary>
    public string SelectedKey { get; private set; } = string.Empty;

    /// <summary>Matches keys and descriptions, so a user can search by either.</summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            // Refresh runs MatchesFilter again on every entry. Before LoadEntries there is no view
            // to refresh.
            if (SetProperty(ref _filterText, value))
                EntriesView?.Refresh();
        }
    }

    public ListCollectionView? EntriesView
    {
        get => _entriesView;
        private set => SetProperty(ref _entriesView, value);
    }

    public KeynoteEntryModel? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            // Makes the bound OK button recheck whether it is enabled.
            if (SetProperty(ref _selectedEntry, value))
                OkCommand.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand OkCommand { get; }

    public Action<bool>? CloseAction { get; set; }

    public KeynotePickerViewModel()
    {
        OkCommand = new RelayCommand(_ => Ok(), _ => SelectedEntry != null);
    }

    public void LoadEntries(IReadOnlyList<KeynoteEntryModel> entries)
    {
        _allEntries = entries;
        // The view wraps a copied list, so later changes to the caller's collection do not reach
        // it.
        var view = new ListCollectionView(_allEntries.ToList());
        view.Filter = MatchesFilter;
        EntriesView = view;
    }

    private bool MatchesFilter(object item)
    {
        // Empty or whitespace-only text shows every entry. Otherwise, "ab" matches both key "AB12"
        // and text "slab", since the match ignores case.
        var text = FilterText.Trim();
        if (string.IsNullOrEmpty(text))
            return true;
        return item is KeynoteEntryModel entry
               && (entry.Key.Contains(text, StringComparison.OrdinalIgnoreCase)
                   || entry.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    private void Ok()
    {
        if (SelectedEntry == null)
            return;
        // The key is stored before CloseAction runs, so it is set by the time the dialog returns.
        SelectedKey = SelectedEntry.Key;
        CloseAction?.Invoke(true);
    }
}
