using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

/// <summary>
/// A selectable object row with editable category and shape type.
/// </summary>
public sealed class ObjectItemRowViewModel : ViewModelBase
{
    private RevitCategoryOption _category;

    private ShapeTypeOption _shapeType;

    /// <summary>
    /// New rows start checked, so every object is included until unchecked.
    /// </summary>
    private bool _isSelected = true;

    public ObjectItemRowViewModel(ImportObjectInfo info, RevitCategoryOption defaultCategory)
    {
        Info = info;
        _category = defaultCategory;

        // The imported shape type is kept only if the default category allows it; otherwise the
        // category's default is used.
        ShapeTypeOption resolved = ShapeTypeCatalog.Resolve(info.ShapeType);
        _shapeType = ShapeTypeCatalog.IsAllowed(resolved.ShapeType, _category.Category)
            ? resolved
            : ShapeTypeCatalog.DefaultFor(_category.Category);
    }

    public ImportObjectInfo Info { get; }

    public int ElementId => Info.ElementId;

    public string Name => Info.Name;

    public string IfcClassName => Info.IfcClassName;

    public string Tag => Info.Tag;

    public int PlaneCount => Info.PlaneCount;

    /// <summary>Raised on a user toggle only. Programmatic sets go through <see cref="SetSelectedSilently"/>.</summary>
    public event System.EventHandler? SelectionChanged;

    /// <summary>Raised when category or shape type change.</summary>
    public event System.EventHandler? RowChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public IReadOnlyList<RevitCategoryOption> CategoryOptions => RevitCategoryCatalog.Options;

    public IReadOnlyList<ShapeTypeOption> ShapeTypeOptions => ShapeTypeCatalog.OptionsFor(_category.Category);

    public RevitCategoryOption Category
    {
        get => _category;
        set
        {
            // A null or unchanged category returns before any shape type check or event.
            if (value is null || !SetProperty(ref _category, value))
            {
                return;
            }

            // A category change can forbid the current shape type, which then
            // snaps back to that category's default.
            if (!ShapeTypeCatalog.IsAllowed(_shapeType.ShapeType, _category.Category))
            {
                // Assigned to the field, not the property, so the allowed check and an extra
                // RowChanged are skipped; the single RowChanged below covers both changes.
                _shapeType = ShapeTypeCatalog.DefaultFor(_category.Category);
                OnPropertyChanged(nameof(ShapeType));
            }

            // The allowed shape types depend on the category, so the list is re-read on every
            // category change.
            OnPropertyChanged(nameof(ShapeTypeOptions));
            RowChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ShapeTypeOption ShapeType
    {
        get => _shapeType;
        set
        {
            if (value is null)
            {
                return;
            }

            // A shape type the category does not allow is ignored.
            if (!ShapeTypeCatalog.IsAllowed(value.ShapeType, _category.Category))
            {
                return;
            }

            if (SetProperty(ref _shapeType, value))
            {
                RowChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public BuiltInCategory SelectedCategory => Category.Category;

    public ImportShapeType SelectedShapeType => ShapeType.ShapeType;

    /// <summary>
    /// Forces the checkbox silently, without raising <see cref="SelectionChanged"/>.
    /// A group setting all its members at once goes through here.
    /// </summary>
    public void SetSelectedSilently(bool selected)
    {
        if (_isSelected != selected)
        {
            // Writes the field directly so IsSelected's SelectionChanged is not raised, while
            // bindings still update.
            _isSelected = selected;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
