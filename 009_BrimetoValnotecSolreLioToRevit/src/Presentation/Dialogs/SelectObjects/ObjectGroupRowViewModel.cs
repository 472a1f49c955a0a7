using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

/// <summary>
/// A panel row that is a group of import objects deduplicated by name. Editing a
/// category or shape type on the group applies that value to every member at once.
/// </summary>
public sealed class ObjectGroupRowViewModel : ViewModelBase
{
    private bool _isExpanded;

    private bool _isMarked;

    /// <summary>Set while member selection is being forced during a group toggle.</summary>
    private bool _suppressCascade;

    /// <summary>Set while a cascade is writing member rows, so their echoes are ignored.</summary>
    private bool _cascading;

    public ObjectGroupRowViewModel(
        string displayName,
        IEnumerable<ObjectItemRowViewModel> items)
    {
        DisplayName = displayName;
        // The collection is a copy, so later changes to the passed sequence are not seen; Detach
        // unhooks these handlers.
        Items = new ObservableCollection<ObjectItemRowViewModel>(items);

        foreach (var item in Items)
        {
            item.SelectionChanged += OnItemSelectionChanged;
            item.RowChanged += OnItemRowChanged;
        }
    }

    public string DisplayName { get; }

    public ObservableCollection<ObjectItemRowViewModel> Items { get; }

    public string Header => $"{DisplayName} ({ObjectCount})";

    public int ObjectCount => Items.Count;

    public int PlaneCount => Items.Sum(item => item.PlaneCount);

    /// <summary>
    /// Items[0] assumes at least one member; an empty group throws here and in Category and
    /// ShapeType.
    /// </summary>
    private bool IsCategoryMixed => Items.Any(item => !Equals(item.Category, Items[0].Category));

    private bool IsShapeTypeMixed => Items.Any(item => !Equals(item.ShapeType, Items[0].ShapeType));

    /// <summary>
    /// Varies is listed only while members differ, so the picker can show the mixed state without
    /// offering it as a choice.
    /// </summary>
    public IReadOnlyList<RevitCategoryOption> CategoryOptions =>
        IsCategoryMixed
            ? new[] { RevitCategoryCatalog.Varies }.Concat(RevitCategoryCatalog.Options).ToList()
            : RevitCategoryCatalog.Options;

    /// <summary>
    /// Offers a shape type when at least one member can take it. A member that cannot
    /// keeps its own, so its shape type then differs from the group selection.
    /// </summary>
    public IReadOnlyList<ShapeTypeOption> ShapeTypeOptions
    {
        get
        {
            // A shape type is offered if any member's category allows it, not all of them.
            List<ShapeTypeOption> allowed = ShapeTypeCatalog.Options.Where(option =>
                    Items.Any(item =>
                        ShapeTypeCatalog.IsAllowed(option.ShapeType, item.Category.Category)))
                .ToList();

            return IsShapeTypeMixed
                ? new[] { ShapeTypeCatalog.Varies }.Concat(allowed).ToList()
                : allowed;
        }
    }

    public RevitCategoryOption Category
    {
        get => IsCategoryMixed ? RevitCategoryCatalog.Varies : Items[0].Category;
        set
        {
            // Picking the Varies sentinel writes nothing, so it never reaches a member.
            if (!RevitCategoryCatalog.IsVaries(value))
            {
                CascadeEdit(
                    GroupEditField.Category,
                    value,
                    item => item.Category,
                    (item, v) => item.Category = v,
                    () => Category);
            }
        }
    }

    public ShapeTypeOption ShapeType
    {
        get => IsShapeTypeMixed ? ShapeTypeCatalog.Varies : Items[0].ShapeType;
        set
        {
            if (!ShapeTypeCatalog.IsVaries(value))
            {
                CascadeEdit(
                    GroupEditField.ShapeType,
                    value,
                    item => item.ShapeType,
                    (item, v) => item.ShapeType = v,
                    () => ShapeType);
            }
        }
    }

    /// <summary>
    /// Writes <paramref name="value"/> to every member. A member that cannot take the
    /// value keeps its own, so the members may end up differing.
    /// </summary>
    private void CascadeEdit<T>(
        GroupEditField field,
        T value,
        Func<ObjectItemRowViewModel, T> get,
        Action<ObjectItemRowViewModel, T> set,
        Func<T> shown)
        where T : class
    {
        // _cascading blocks a re-entrant cascade started by a binding echo while members are being
        // written.
        if (value is null || _cascading)
        {
            return;
        }

        _cascading = true;
        try
        {
            bool differs = false;

            foreach (ObjectItemRowViewModel item in Items)
            {
                // Reading back after the write catches members that refused the value or snapped
                // it, so differs reflects the actual result.
                T previous = get(item);
                set(item, value);
                differs |= !Equals(previous, get(item));
            }

            // Even when no member changed, the group may still show Varies or an old value, so a
            // refresh is raised whenever what is shown differs from what was picked.
            if (differs || !Equals(shown(), value))
            {
                RaiseRowRefreshed();
                // Exactly one of the two casts is non-null, telling the handler which field was
                // written.
                FieldEdited?.Invoke(this, new GroupFieldEdit(
                    field,
                    value as RevitCategoryOption,
                    value as ShapeTypeOption));
            }
        }
        finally
        {
            // Cleared in finally so an exception in a setter cannot leave member echoes ignored
            // for good.
            _cascading = false;
        }
    }

    /// <summary>
    /// Re-evaluates the group's own options and values against the current member state.
    /// </summary>
    private void RaiseRowRefreshed()
    {
        OnPropertyChanged(nameof(CategoryOptions));
        OnPropertyChanged(nameof(ShapeTypeOptions));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(ShapeType));
        RowChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when the member selection changes.</summary>
    public event System.EventHandler? SelectionChanged;

    /// <summary>Raised when the group's values are refreshed after a member or group edit.</summary>
    public event System.EventHandler? RowChanged;

    /// <summary>
    /// Raised after the group writes one value to its members, carrying exactly what
    /// was written.
    /// </summary>
    public event EventHandler<GroupFieldEdit>? FieldEdited;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsMarked
    {
        get => _isMarked;
        set => SetProperty(ref _isMarked, value);
    }

    /// <summary>
    /// Tri-state checkbox: true when every member is checked, false when none are,
    /// and <see langword="null"/> when only some are.
    /// </summary>
    public bool? SelectionState
    {
        get
        {
            int selected = Items.Count(item => item.IsSelected);
            if (selected == 0)
            {
                return false;
            }

            return selected == Items.Count ? true : null;
        }
        // Clicking a partial (null) checkbox selects everything.
        set => SetAllSelected(value ?? true);
    }

    public void RefreshSelectionState() => OnPropertyChanged(nameof(SelectionState));

    /// <summary>
    /// Forces every member silently, then raises one selection-changed event instead
    /// of one per member.
    /// </summary>
    public void SetAllSelected(bool selected)
    {
        // Not reset in a finally, so an exception from a member would leave member selection
        // events suppressed.
        _suppressCascade = true;
        foreach (ObjectItemRowViewModel item in Items)
        {
            item.SetSelectedSilently(selected);
        }
        _suppressCascade = false;

        OnPropertyChanged(nameof(SelectionState));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnItemSelectionChanged(object? sender, EventArgs e)
    {
        if (_suppressCascade)
        {
            return;
        }

        OnPropertyChanged(nameof(SelectionState));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnItemRowChanged(object? sender, EventArgs e)
    {
        // Member echoes during a cascade are skipped; CascadeEdit refreshes once at its end.
        if (_cascading)
        {
            return;
        }

        RaiseRowRefreshed();
    }

    /// <summary>
    /// Unhooks from the members so they no longer raise events into this group.
    /// </summary>
    public void Detach()
    {
        foreach (ObjectItemRowViewModel item in Items)
        {
            item.SelectionChanged -= OnItemSelectionChanged;
            item.RowChanged -= OnItemRowChanged;
        }
    }
}
