using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects
{
    /// <summary>
    /// Backs the main dialog's <b>Import-objects</b> destination: the flat object list grouped under
    /// the current grouping, the per-object settings and the Import action.
    /// </summary>
    /// <remarks>
    /// The groups are <b>flat and single level</b>: one group per distinct grouping value, never
    /// nested. The selection state is two-level (rows inside a group, groups above all rows).
    /// </remarks>
    public sealed class SelectObjectsToImportViewModel : ViewModelBase
    {
        private readonly List<ObjectItemRowViewModel> _items;
        private SelectionGroupBy _groupBy;
        private ColourBy _colourBy;
        private bool _suppressCascade;
        private int _selectedObjectCount;
        private int _selectedPlaneCount;
        private ObjectGroupRowViewModel? _markAnchor;
        private bool _suppressBatch;
        private string _estimatedTimeText = string.Empty;

        public SelectObjectsToImportViewModel(
            IReadOnlyList<ImportObjectInfo> objects,
            Func<string, BuiltInCategory> defaultCategoryResolver)
        {
            // The rows are built before the groups so that Regroup can map every grouped object
            // back to its row by element id.
            _items = BuildItems(objects, defaultCategoryResolver);

            Groups = new ObservableCollection<ObjectGroupRowViewModel>();
            ImportCommand = new RelayCommand(_ => ImportRequested?.Invoke(this, EventArgs.Empty), _ => CanImport);
            CancelCommand = new RelayCommand(_ => CancelRequested?.Invoke(this, EventArgs.Empty));

            // Regroup also computes the footer and the select-all state, so the dialog opens with
            // correct counts.
            Regroup();
        }

        /// <summary>Wraps each object into a row and decides its starting category.</summary>
        private List<ObjectItemRowViewModel> BuildItems(
            IReadOnlyList<ImportObjectInfo> objects, Func<string, BuiltInCategory> defaultCategoryResolver)
        {
            // "ToList" runs the mapping now; lazy LINQ would re-run it on every read.
            return objects
                .Select(info =>
                {
                    // A category from native shape support wins; the resolver keyed on the class
                    // name is consulted only when that returns null.
                    BuiltInCategory category = NativeShapeSupport.DefaultCategoryFor(info) ?? defaultCategoryResolver(info.IfcClassName);
                    var row = new ObjectItemRowViewModel(info, RevitCategoryCatalog.Resolve(category));
                    // Every row reports its own toggles here, so a single click recounts the
                    // footer and repaints the highlight without going through a group.
                    row.SelectionChanged += (_, _) => OnItemSelectionChanged();
                    return row;
                })
                .ToList();
        }

        /// <summary>The rows under the current grouping.</summary>
        public ObservableCollection<ObjectGroupRowViewModel> Groups { get; }

        /// <summary>The single Import action for the chosen set of objects.</summary>
        public ICommand ImportCommand { get; }

        public ICommand CancelCommand { get; }

        public event System.EventHandler? ImportRequested;
        public event System.EventHandler? CancelRequested;
        /// <summary>Fired whenever the selection changes at any level, so the 3D highlight updates.</summary>
        public event System.EventHandler? SelectionChanged;
        /// <summary>Fired whenever the Colour by choice changes, so the highlight is repainted.</summary>
        public event System.EventHandler? ColourByChanged;

        /// <summary>Which property the groups are keyed on. Changing it regroups in place.</summary>
        public SelectionGroupBy GroupBy
        {
            get => _groupBy;
            set
            {
                if (SetProperty(ref _groupBy, value))
                {
                    Regroup();
                }
            }
        }

        public bool IsGroupByIfcClass
        {
            get => _groupBy == SelectionGroupBy.IfcClass;
            set
            {
                // Only a true value acts; the radio button being cleared sends false, which would
                // otherwise undo the other button's choice.
                if (value)
                {
                    GroupBy = SelectionGroupBy.IfcClass;
                    // Both flags are raised explicitly because GroupBy's own notification names
                    // only GroupBy, not these derived properties.
                    OnPropertyChanged(nameof(IsGroupByIfcClass));
                    OnPropertyChanged(nameof(IsGroupByTag));
                }
            }
        }

        public bool IsGroupByTag
        {
            get => _groupBy == SelectionGroupBy.Tag;
            set
            {
                if (value)
                {
                    GroupBy = SelectionGroupBy.Tag;
                    OnPropertyChanged(nameof(IsGroupByTag));
                    OnPropertyChanged(nameof(IsGroupByIfcClass));
                }
            }
        }

        /// <summary>How the 3D highlight is painted when the tab switches to Select-objects mode.</summary>
        /// <remarks>Page-level, like <see cref="GroupBy"/> -- it re-keys the highlight as a whole.</remarks>
        public ColourBy ColourBy
        {
            get => _colourBy;
            set
            {
                if (SetProperty(ref _colourBy, value))
                {
                    // The event fires before the two flags are notified, so listeners read the new
                    // ColourBy while the radio buttons are still catching up.
                    ColourByChanged?.Invoke(this, EventArgs.Empty);
                    OnPropertyChanged(nameof(IsColourByMaterials));
                    OnPropertyChanged(nameof(IsColourByIfcClass));
                }
            }
        }

        public bool IsColourByMaterials
        {
            get => _colourBy == ColourBy.Materials;
            set { if (value) { ColourBy = ColourBy.Materials; } }
        }

        public bool IsColourByIfcClass
        {
            get => _colourBy == ColourBy.IfcClass;
            set { if (value) { ColourBy = ColourBy.IfcClass; } }
        }

        /// <summary>
        /// Tri-state for the select-all header checkbox: <c>true</c> every row is selected, <c>false</c>
        /// none is, <c>null</c> a mixed state. Setting it forces every row to the given value (a mixed
        /// state clicked on becomes "select all", matching the standard behaviour).
        /// </summary>
        public bool? AllSelectionState
        {
            get
            {
                // Counted on every read, so the cost is linear in the number of rows; with zero
                // rows the state reads false rather than true.
                int selected = _items.Count(item => item.IsSelected);
                if (selected == 0)
                {
                    return false;
                }

                return selected == _items.Count ? true : null;
            }
            set
            {
                // Clicking a mixed (null) checkbox selects all, as the standard tri-state header
                // does.
                bool target = value ?? true;

                // Rows are set silently and cascades are suppressed so that one footer recount and
                // one SelectionChanged follow the whole batch instead of one per row.
                _suppressCascade = true;
                foreach (var item in _items)
                {
                    item.SetSelectedSilently(target);
                }
                _suppressCascade = false;

                // Groups are refreshed after the flag is cleared; their own change events then
                // pass through OnGroupSelectionChanged and may raise the summary again, which is
                // harmless.
                foreach (var group in Groups)
                {
                    group.RefreshSelectionState();
                }

                OnPropertyChanged();
                RecomputeFooter();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Total count of selected objects -- the Select-objects panel's object count.</summary>
        public int SelectedObjectCount
        {
            get => _selectedObjectCount;
            private set => SetProperty(ref _selectedObjectCount, value);
        }

        /// <summary>Total planes across the selected objects -- the Select-objects panel's plane count.</summary>
        public int SelectedPlaneCount
        {
            get => _selectedPlaneCount;
            private set => SetProperty(ref _selectedPlaneCount, value);
        }

        /// <summary>
        /// Rough duration estimate for importing the selection (from <see cref="ImportTimeEstimator"/>).
        /// </summary>
        public string EstimatedTimeText
        {
            get => _estimatedTimeText;
            private set => SetProperty(ref _estimatedTimeText, value);
        }

        /// <summary>Headline object count shown in the right-hand panel.</summary>
        public string SelectedObjectsSummary => UiStrings.SelectObjectsFooterObjects(SelectedObjectCount);

        /// <summary>Headline plane count shown in the right-hand panel.</summary>
        public string SelectedPlanesSummary => UiStrings.SelectObjectsFooterPlanes(SelectedPlaneCount);

        /// <summary>True when at least one object is selected.</summary>
        public bool CanImport => _items.Any(item => item.IsSelected);

        /// <summary>True when nothing is selected.</summary>
        public bool NoSelection => !CanImport;

        /// <summary>The currently selected rows, across every group.</summary>
        public IReadOnlyList<ObjectItemRowViewModel> SelectedItems =>
            _items.Where(item => item.IsSelected).ToList();

        /// <summary>
        /// Rebuilds <see cref="Groups"/> from the items under the current <see cref="GroupBy"/>.
        /// Selection is preserved because it lives on the rows, not on the groups.
        /// </summary>
        private void Regroup()
        {
            // Handlers are removed and groups detached before clearing, so the old groups no
            // longer react to rows that the new groups now share.
            foreach (var group in Groups)
            {
                group.SelectionChanged -= OnGroupSelectionChanged;
                group.FieldEdited -= OnGroupFieldEdited;
                group.Detach();
            }

            Groups.Clear();

            // The range-select anchor is positional; a regrouping moves every row, so it restarts.
            _markAnchor = null;

            // ToDictionary throws on a duplicate ElementId, so every object must have a distinct
            // id.
            var byId = _items.ToDictionary(item => item.ElementId);
            IReadOnlyList<ImportObjectGroup> grouped = ImportSelectionGrouping.Group(_items.Select(item => item.Info), _groupBy);

            foreach (ImportObjectGroup objectGroup in grouped)
            {
                var group = new ObjectGroupRowViewModel(
                    objectGroup.DisplayName,
                    objectGroup.Items.Select(info => byId[info.ElementId]));
                group.SelectionChanged += OnGroupSelectionChanged;
                group.FieldEdited += OnGroupFieldEdited;
                Groups.Add(group);
            }

            RecomputeFooter();
            // Grouping does not change any row's selection, but the header checkbox is re-raised
            // so a fresh binding reads it.
            OnPropertyChanged(nameof(AllSelectionState));
        }

        private void OnGroupSelectionChanged(object? sender, EventArgs e)
        {
            if (_suppressCascade)
            {
                return;
            }

            OnPropertyChanged(nameof(AllSelectionState));
            RecomputeFooter();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnItemSelectionChanged()
        {
            if (_suppressCascade)
            {
                return;
            }

            OnPropertyChanged(nameof(AllSelectionState));
            RecomputeFooter();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Windows-Explorer-style click selection over the group headers. The dialog code-behind calls
        /// this with the modifier state of the click.
        /// </summary>
        public void HandleRowClicked(ObjectGroupRowViewModel clicked, bool extend, bool toggle)
        {
            // A click on a group that is no longer in Groups, such as one left over from before a
            // regroup, is ignored.
            int clickedIndex = Groups.IndexOf(clicked);
            if (clickedIndex < 0)
            {
                return;
            }

            // An anchor that was removed by a regroup yields -1, which RowRangeSelection receives
            // as having no anchor.
            int anchorIndex = _markAnchor == null ? -1 : Groups.IndexOf(_markAnchor);

            List<int> currentlyMarked = new List<int>();
            for (int i = 0; i < Groups.Count; i++)
            {
                if (Groups[i].IsMarked)
                {
                    currentlyMarked.Add(i);
                }
            }

            (IReadOnlyList<int> active, int anchor) = RowRangeSelection.Resolve(
                Groups.Count, anchorIndex, clickedIndex, extend, toggle, currentlyMarked);

            // Mark is view state only: setting it doesn't rebuild the tree or call Revit.
            var activeSet = new HashSet<int>(active);
            for (int i = 0; i < Groups.Count; i++)
            {
                Groups[i].IsMarked = activeSet.Contains(i);
            }

            // The anchor is kept as a row object rather than an index, so it still refers to the
            // same group when indices are read again later.
            _markAnchor = Groups[anchor];
        }

        /// <summary>
        /// Propagates a group-header edit to every other <b>marked</b> group, so groups that should
        /// share a setting can be marked and changed once on any header.
        /// </summary>
        /// <remarks>
        /// The source header already holds the new value when this fires, so the source is skipped.
        /// </remarks>
        private void OnGroupFieldEdited(object? sender, GroupFieldEdit edit)
        {
            // The edit fans out only when it was made on a marked header; _suppressBatch stops the
            // targets' own FieldEdited events from fanning out again.
            if (_suppressBatch || sender is not ObjectGroupRowViewModel source || !source.IsMarked)
            {
                return;
            }

            // The list is taken before any writes, so setting fields on targets cannot change
            // which groups receive the edit.
            List<ObjectGroupRowViewModel> targets = Groups
                .Where(group => group.IsMarked && !ReferenceEquals(group, source))
                .ToList();

            if (targets.Count == 0)
            {
                return;
            }

            _suppressBatch = true;
            try
            {
                foreach (ObjectGroupRowViewModel group in targets)
                {
                    // An edit whose value is null is skipped for that field and applied to no
                    // target.
                    if (edit.Field == GroupEditField.Category && edit.Category != null)
                    {
                        group.Category = edit.Category;
                    }
                    else if (edit.Field == GroupEditField.ShapeType && edit.ShapeType != null)
                    {
                        group.ShapeType = edit.ShapeType;
                    }
                }
            }
            finally
            {
                // Cleared in finally so that a setter which throws does not leave later header
                // edits unable to propagate.
                _suppressBatch = false;
            }
        }

        /// <summary>
        /// Recounts the summary from the selected objects' own numbers -- a plain sum of each
        /// object's plane count.
        /// </summary>
        private void RecomputeFooter()
        {
            List<ObjectItemRowViewModel> selected = _items.Where(item => item.IsSelected).ToList();

            SelectedObjectCount = selected.Count;
            // With nothing selected this is 0 objects and 0 planes; for example, objects with 4
            // and 6 planes selected give 10.
            SelectedPlaneCount = selected.Sum(item => item.PlaneCount);
            EstimatedTimeText = ImportTimeEstimator.Format(SelectedPlaneCount);

            OnPropertyChanged(nameof(SelectedObjectsSummary));
            OnPropertyChanged(nameof(SelectedPlanesSummary));
            OnPropertyChanged(nameof(CanImport));
            OnPropertyChanged(nameof(NoSelection));

            (ImportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
