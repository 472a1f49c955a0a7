/*
 * Backs the outliner filter dialog. It copies a filter state into observable rows for four
 * dimensions, reacts when the user checks or unchecks a row, and returns the state on request.
 * Each row keeps two flags: IsSelected, which is what the dialog shows, and UserIntent, which is
 * what the user chose. Recomputing availability may uncheck rows that no longer meet any item, but
 * UserIntent is what gets saved and returned. A suppress flag stops the row handler from reacting
 * while the code flips rows itself. Named presets are read from and written to the panel settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public class FilterItemViewModel : ViewModelBase
{
    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// True when some item has this row's value and also passes the other dimensions. It starts
    /// true, so the first recompute unchecks only rows that really lack a match.
    /// </summary>
    private bool _hasMatch = true;
    public bool HasMatch
    {
        get => _hasMatch;
        set => SetProperty(ref _hasMatch, value);
    }

    /// <summary>
    /// Holds the user's own choice for the row. It survives an uncheck caused by a missing match,
    /// and it is restored when the match returns.
    /// </summary>
    public bool UserIntent { get; set; } = true;
}

public class OutlinerFilterViewModel : ViewModelBase
{
    public ObservableCollection<FilterItemViewModel> Categories { get; } = new();
    public ObservableCollection<FilterItemViewModel> Sources { get; } = new();
    public ObservableCollection<FilterItemViewModel> Levels { get; } = new();
    public ObservableCollection<FilterItemViewModel> Phases { get; } = new();
    public ObservableCollection<string> Presets { get; } = new();

    private string? _selectedPreset;
    /// <summary>
    /// The items that availability is tested against. When none were given this is empty, which
    /// turns availability off and leaves only the empty-dimension warning.
    /// </summary>
    private readonly IReadOnlyList<OutlinerItemModel> _flatItems;
    /// <summary>
    /// Set while this class changes IsSelected itself. While it is set, OnFilterItemPropertyChanged
    /// ignores those changes instead of overwriting UserIntent and starting another recompute.
    /// </summary>
    private bool _suppressAvailabilityRecompute;

    // Surfaced in the window header. Empty when every dimension has at least one checked row; otherwise
    // names the dimensions with nothing checked.
    private string _emptyDimensionsWarning = string.Empty;
    public string EmptyDimensionsWarning
    {
        get => _emptyDimensionsWarning;
        private set
        {
            if (SetProperty(ref _emptyDimensionsWarning, value))
            {
                // HasEmptyDimensionsWarning is derived from this text, so its change is raised
                // only when the text actually changes.
                OnPropertyChanged(nameof(HasEmptyDimensionsWarning));
            }
        }
    }

    public bool HasEmptyDimensionsWarning => !string.IsNullOrEmpty(EmptyDimensionsWarning);

    public string? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // Setting null only clears the selection. Setting a different non-null name rebuilds
            // every row from that preset.
            if (SetProperty(ref _selectedPreset, value) && value is not null)
            {
                ApplyPreset(value);
            }
        }
    }

    public RelayCommand SavePresetCommand { get; }
    public RelayCommand ClearFiltersCommand { get; }
    public RelayCommand OkCommand { get; }

    // `flatItems` is the outliner's flat item list. When supplied, every change recomputes which rows
    // still have a matching item given the other dimensions' selections.
    public OutlinerFilterViewModel(OutlinerFilterState initialState, IReadOnlyList<OutlinerItemModel>? flatItems = null)
    {
        _flatItems = flatItems ?? Array.Empty<OutlinerItemModel>();

        SavePresetCommand = new RelayCommand(_ => SavePreset());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        OkCommand = new RelayCommand(_ => Ok());

        // Rows are built before presets are compared, because the initial state is matched against
        // each saved preset.
        LoadState(initialState);

        var settings = ValnoTecPanelSettings.Load();
        PopulatePresets(settings);
        SelectMatchingPreset(initialState, settings);
    }

    // Opens the window on whichever preset matches the state it was opened with.
    private void SelectMatchingPreset(OutlinerFilterState state, ValnoTecPanelSettings settings)
    {
        // The first preset in the settings' enumeration order that equals the state wins. If none
        // matches, the selection stays null.
        foreach (var (name, preset) in settings.OutlinerFilterPresets)
        {
            if (StatesEqual(state, preset))
            {
                // This writes the field and raises the change by hand. Going through the
                // SelectedPreset setter would call ApplyPreset, which reloads settings and
                // rebuilds every row.
                _selectedPreset = name;
                OnPropertyChanged(nameof(SelectedPreset));
                return;
            }
        }
    }

    // Dimension-list order never matters for an AND filter, so paired lists are matched by name rather than by position.
    private static bool StatesEqual(OutlinerFilterState a, OutlinerFilterState b)
        => DimensionEqual(a.Categories, b.Categories)
           && DimensionEqual(a.Sources, b.Sources)
           && DimensionEqual(a.Levels, b.Levels)
           && DimensionEqual(a.Phases, b.Phases);

    private static bool DimensionEqual(List<FilterItem> a, List<FilterItem> b)
    {
        // Lists of different lengths never match. For lists of equal length, each name in a must
        // be in b with the same checked flag. For example, [Walls checked, Doors unchecked] equals
        // [doors unchecked, walls checked].
        if (a.Count != b.Count)
        {
            return false;
        }

        var bByName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in b)
        {
            bByName[item.Name] = item.IsSelected;
        }

        foreach (var item in a)
        {
            if (!bByName.TryGetValue(item.Name, out var other) || other != item.IsSelected)
            {
                return false;
            }
        }

        return true;
    }

    private void LoadState(OutlinerFilterState state)
    {
        ReplaceDimension(Categories, state.Categories);
        ReplaceDimension(Sources, state.Sources);
        ReplaceDimension(Levels, state.Levels);
        ReplaceDimension(Phases, state.Phases);
        // This runs once after all four dimensions are rebuilt, because each dimension's
        // availability depends on the other three.
        RecomputeAvailability();
    }

    private void ReplaceDimension(ObservableCollection<FilterItemViewModel> target, List<FilterItem> source)
    {
        // Unsubscribe before Clear() so detaching the old rows can't fire their IsSelected handler mid-rebuild
        foreach (var old in target)
        {
            old.PropertyChanged -= OnFilterItemPropertyChanged;
        }

        target.Clear();
        foreach (var item in source)
        {
            // The state the row was loaded with is kept separately as UserIntent, since recomputing
            // availability may uncheck a row that has no match.
            var vm = new FilterItemViewModel { Name = item.Name, IsSelected = item.IsSelected, UserIntent = item.IsSelected };
            // The handler is attached after the initial values are set, so creating the row fires
            // no handler calls.
            vm.PropertyChanged += OnFilterItemPropertyChanged;
            target.Add(vm);
        }
    }

    private void OnFilterItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores the changes this class makes itself, during dependency pull-in, recompute or
        // clearing.
        if (_suppressAvailabilityRecompute)
        {
            return;
        }

        // Only IsSelected counts. HasMatch changes on rows also raise PropertyChanged and must not
        // start a recompute.
        if (e.PropertyName != nameof(FilterItemViewModel.IsSelected) || sender is not FilterItemViewModel item)
        {
            return;
        }

        // A user click becomes the new intent. This includes unchecking a row.
        item.UserIntent = item.IsSelected;

        // Checking a category also checks the source, level and phase rows its items depend on.
        // Only ever checks a row, never unchecks.
        if (item.IsSelected && Categories.Contains(item))
        {
            // Suppressed so that each dependency row checked below does not start its own
            // recompute. A single recompute follows after the pull-in.
            _suppressAvailabilityRecompute = true;
            try
            {
                PullInDependenciesOfCategory(item);
            }
            finally
            {
                _suppressAvailabilityRecompute = false;
            }
        }

        RecomputeAvailability();
    }

    private void PullInDependenciesOfCategory(FilterItemViewModel changedCategory)
    {
        // Example: checking "Doors" when a door item has Source "Model A", Level "L1" and phase
        // "New" checks those three rows if they exist and are unchecked. A category with no items
        // pulls in nothing.
        var itemsInCategory = _flatItems.Where(i => string.Equals(i.Category, changedCategory.Name, StringComparison.OrdinalIgnoreCase));
        foreach (var item in itemsInCategory)
        {
            CheckByName(Sources, item.Source);
            CheckByName(Levels, item.Level);
            CheckByName(Phases, item.PhaseCreated);
        }
    }

    private void CheckByName(ObservableCollection<FilterItemViewModel> dimension, string name)
    {
        // Rows are found ignoring case. A value with no row, or a row that is already checked, is
        // left alone.
        var row = dimension.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (row is null || row.IsSelected)
        {
            return;
        }

        row.IsSelected = true;
        // UserIntent is set by hand because the handler is suppressed during pull-in and will not
        // copy it.
        row.UserIntent = true;
    }

    // A row is available when some item has its value and passes every OTHER dimension's UserIntent filter.
    private void RecomputeAvailability()
    {
        // Without items, no row's checked state or HasMatch changes. The warning is still
        // refreshed from UserIntent.
        if (_flatItems.Count == 0)
        {
            UpdateEmptyDimensionsWarning();
            return;
        }

        _suppressAvailabilityRecompute = true;
        try
        {
            // Filters are built from UserIntent rather than IsSelected. A row unchecked only for
            // lacking a match therefore does not narrow the other dimensions.
            var userCategories = ToUserIntentList(Categories);
            var userSources = ToUserIntentList(Sources);
            var userLevels = ToUserIntentList(Levels);
            var userPhases = ToUserIntentList(Phases);

            // Each dimension is tested only against the other three. If it were also tested
            // against its own selection, every row the user unchecked would show as unavailable.
            RecomputeDimension(Categories, i => i.Category, item =>
                OutlinerFilterMatcher.DimensionMatches(userSources, item.Source)
                && OutlinerFilterMatcher.DimensionMatches(userLevels, item.Level)
                && OutlinerFilterMatcher.DimensionMatches(userPhases, item.PhaseCreated));

            RecomputeDimension(Sources, i => i.Source, item =>
                OutlinerFilterMatcher.DimensionMatches(userCategories, item.Category)
                && OutlinerFilterMatcher.DimensionMatches(userLevels, item.Level)
                && OutlinerFilterMatcher.DimensionMatches(userPhases, item.PhaseCreated));

            RecomputeDimension(Levels, i => i.Level, item =>
                OutlinerFilterMatcher.DimensionMatches(userCategories, item.Category)
                && OutlinerFilterMatcher.DimensionMatches(userSources, item.Source)
                && OutlinerFilterMatcher.DimensionMatches(userPhases, item.PhaseCreated));

            RecomputeDimension(Phases, i => i.PhaseCreated, item =>
                OutlinerFilterMatcher.DimensionMatches(userCategories, item.Category)
                && OutlinerFilterMatcher.DimensionMatches(userSources, item.Source)
                && OutlinerFilterMatcher.DimensionMatches(userLevels, item.Level));
        }
        finally
        {
            _suppressAvailabilityRecompute = false;
        }

        UpdateEmptyDimensionsWarning();
    }

    // Every dimension with rows and none of them checked by the user.
    private void UpdateEmptyDimensionsWarning()
    {
        var names = new List<string>();
        // Count > 0 is needed because All is true on an empty collection, and an empty dimension
        // restricts nothing.
        if (Categories.Count > 0 && Categories.All(c => !c.UserIntent))
        {
            names.Add(UiStrings.OutlinerFilterCategories);
        }

        if (Sources.Count > 0 && Sources.All(s => !s.UserIntent))
        {
            names.Add(UiStrings.OutlinerFilterSources);
        }

        if (Levels.Count > 0 && Levels.All(l => !l.UserIntent))
        {
            names.Add(UiStrings.OutlinerFilterLevels);
        }

        if (Phases.Count > 0 && Phases.All(p => !p.UserIntent))
        {
            names.Add(UiStrings.OutlinerFilterPhases);
        }

        EmptyDimensionsWarning = names.Count == 0
            ? string.Empty
            : UiStrings.OutlinerFilterNothingCheckedWarning(string.Join(", ", names));
    }

    // A row losing its match is unchecked; a row regaining one gets its UserIntent back.
    private void RecomputeDimension(ObservableCollection<FilterItemViewModel> dimension, Func<OutlinerItemModel, string> ownValue, Func<OutlinerItemModel, bool> otherDimensionsMatch)
    {
        foreach (var filter in dimension)
        {
            // Example: the Level row "L2" has a match if some item on level L2 passes the
            // category, source and phase filters built from UserIntent.
            var hasMatch = _flatItems.Any(item =>
                string.Equals(ownValue(item), filter.Name, StringComparison.OrdinalIgnoreCase)
                && otherDimensionsMatch(item));

            // Only a change in match status touches IsSelected. A row whose status is unchanged
            // keeps its current check.
            if (filter.HasMatch && !hasMatch)
            {
                filter.IsSelected = false;
            }
            else if (!filter.HasMatch && hasMatch)
            {
                filter.IsSelected = filter.UserIntent;
            }

            // Written last so that the next recompute compares against the result of this pass.
            filter.HasMatch = hasMatch;
        }
    }

    /// <summary>
    /// Each row's UserIntent becomes the saved flag, so a row unchecked only by availability is
    /// stored the way the user left it.
    /// </summary>
    private static List<FilterItem> ToUserIntentList(ObservableCollection<FilterItemViewModel> dimension)
        => dimension.Select(f => new FilterItem { Name = f.Name, IsSelected = f.UserIntent }).ToList();

    public OutlinerFilterState GetCurrentState() => new()
    {
        Categories = ToUserIntentList(Categories),
        Sources = ToUserIntentList(Sources),
        Levels = ToUserIntentList(Levels),
        Phases = ToUserIntentList(Phases),
    };

    private void PopulatePresets(ValnoTecPanelSettings settings)
    {
        // Cleared before refilling, so a name that was just saved appears only once.
        Presets.Clear();
        foreach (var name in settings.OutlinerFilterPresets.Keys)
        {
            Presets.Add(name);
        }
    }

    private void ApplyPreset(string name)
    {
        // Presets are reread from settings each time. A name that is not in settings leaves the
        // rows unchanged.
        var settings = ValnoTecPanelSettings.Load();
        if (settings.OutlinerFilterPresets.TryGetValue(name, out var preset))
        {
            LoadState(preset);
        }
    }

    private void SavePreset()
    {
        // Without an input prompt attached, the command does nothing.
        if (RequestInputFunc is null)
        {
            return;
        }

        var name = RequestInputFunc(UiStrings.OutlinerFilterSavePresetPrompt, UiStrings.OutlinerFilterSavePresetTitle, UiStrings.OutlinerFilterSavePresetDefaultName);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var settings = ValnoTecPanelSettings.Load();
        // Saving under an existing name overwrites that preset.
        settings.OutlinerFilterPresets[name] = GetCurrentState();
        settings.Save();

        PopulatePresets(settings);
        // Going through the property reloads the saved state through ApplyPreset, but only if the
        // name differs from the current selection.
        SelectedPreset = name;
    }

    private void ClearFilters()
    {
        // Suppressed so that each assignment below does not pull in dependencies or recompute. One
        // recompute follows once every row is checked.
        _suppressAvailabilityRecompute = true;
        try
        {
            foreach (var cat in Categories) { cat.IsSelected = true; cat.UserIntent = true; }
            foreach (var src in Sources) { src.IsSelected = true; src.UserIntent = true; }
            foreach (var lvl in Levels) { lvl.IsSelected = true; lvl.UserIntent = true; }
            foreach (var ph in Phases) { ph.IsSelected = true; ph.UserIntent = true; }
        }
        finally
        {
            _suppressAvailabilityRecompute = false;
        }

        // Once everything is checked, the state no longer follows any preset, so clear the selection too.
        RecomputeAvailability();
        SelectedPreset = null;
    }

    private void Ok()
    {
        // Reports true to whatever close handler the window installed. Without one, OK does
        // nothing.
        CloseAction?.Invoke(true);
    }

    public Action<bool>? CloseAction { get; set; }
    /// <summary>
    /// Called with a prompt, a title and a default name, in that order. It returns the text
    /// entered.
    /// </summary>
    public Func<string, string, string, string>? RequestInputFunc { get; set; }
}
