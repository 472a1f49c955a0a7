/*
 * Backs the fill pattern picker by wrapping the loaded patterns in a view grouped by Target and
 * filtered by FilterText. Each FilterText change refreshes that view. OK is enabled only while a
 * pattern is selected. Both OK and None close through CloseAction with true, and None also sets
 * ClearedPattern so the caller can tell a cleared choice from a picked one.
 */
using System.Windows.Data;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public class FillPatternPickerViewModel : ViewModelBase
{
    private IReadOnlyList<FillPatternModel> _allPatterns = Array.Empty<FillPatternModel>();
    private string _filterText = string.Empty;
    private ListCollectionView? _patternsView;
    private FillPatternModel? _selectedPattern;

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (SetProperty(ref _filterText, value))
                ApplyFilter();
        }
    }

    public ListCollectionView? PatternsView
    {
        get => _patternsView;
        private set => SetProperty(ref _patternsView, value);
    }

    public FillPatternModel? SelectedPattern
    {
        get => _selectedPattern;
        set
        {
            if (SetProperty(ref _selectedPattern, value))
                OkCommand.RaiseCanExecuteChanged();
        }
    }

    public bool ClearedPattern { get; private set; }

    public RelayCommand OkCommand { get; }
    public RelayCommand NoneCommand { get; }

    public Action<bool>? CloseAction { get; set; }

    public FillPatternPickerViewModel()
    {
        OkCommand = new RelayCommand(_ => Ok(), _ => SelectedPattern != null);
        NoneCommand = new RelayCommand(_ => None());
    }

    public void LoadPatterns(IReadOnlyList<FillPatternModel> patterns)
    {
        _allPatterns = patterns;
        // The list is copied, so later changes to the caller's list don't show; calling again
        // replaces the view and keeps the current filter.
        var view = new ListCollectionView(_allPatterns.ToList());
        view.Filter = MatchesFilter;
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FillPatternModel.Target)));
        PatternsView = view;
    }

    private bool MatchesFilter(object item)
    {
        var text = FilterText.Trim();
        // A blank or whitespace-only filter shows every pattern; otherwise the name must contain
        // the trimmed text, ignoring case, so " gr " matches "Grass".
        return string.IsNullOrEmpty(text) || item is FillPatternModel m && m.Name.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyFilter() => PatternsView?.Refresh();

    private void Ok() => CloseAction?.Invoke(true);

    private void None()
    {
        ClearedPattern = true;
        CloseAction?.Invoke(true);
    }
}
