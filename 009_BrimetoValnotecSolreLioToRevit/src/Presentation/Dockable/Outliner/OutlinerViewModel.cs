/*
 * Backs a dockable tree that lists placed Revit family instances, grouped by category, source,
 * phase or level, and turns user actions on that tree into requests on an IOutlinerService. Data
 * comes in as a flat row list through OnOutlinerLoaded, is filtered by the active
 * category/source/level/phase selection, grouped in ApplyGrouping into _allOutlinerGroups, and
 * then narrowed by search text in ApplyFilters into Nodes, which is what the view binds to.
 * Context-menu commands route through RaiseOutlinerContextMenuAction, which either calls the
 * service directly or first raises a dialog event whose callback sends the request. Selection
 * flows both ways: row selection is pushed to the service, and SyncSelectionFromRevit pulls
 * Revit's selection back in with a guard flag so the two directions do not echo each other.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;
    using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

    /// <summary>
    /// Commands are built in the constructor so bindings see non-null objects. The service arrives
    /// later through InitializeServices, and every handler that needs it returns early while it is
    /// still null.
    /// </summary>
    public class OutlinerViewModel : ViewModelBase
    {
        /// <summary>Raised when an operation requires a text answer.</summary>
        public event Action<string, string, string, Action<string>>? InputDialogRequested;

        /// <summary>Raised when an operation requires a file path answer.</summary>
        public event Action<string, string, string, bool, Action<string>>? FileDialogRequested;

        private IOutlinerService? _outlinerService;
        /// <summary>
        /// Grouping mode that _allOutlinerGroups was actually built with. It can lag GroupingMode
        /// while a rebuild requested by the GroupingMode setter is still pending, and the
        /// visibility fast path refuses to run while the two differ.
        /// </summary>
        private OutlinerGroupingMode _builtGroupingMode;
        /// <summary>
        /// Set only while SyncSelectionFromRevit assigns SelectedOutlinerNode, so
        /// OnSelectedOutlinerNodeChanged does not send the same selection back to the service.
        /// </summary>
        private bool _isSyncingFromRevit;
        private object? _selectedOutlinerNode;
        /// <summary>
        /// Last row list received from the service, unfiltered. It feeds the filter dialog and
        /// regrouping, and is the baseline the visibility-only fast path compares against.
        /// </summary>
        private List<OutlinerItemModel> _flatOutlinerItems = new();
        // Unfiltered, full group tree for the current grouping mode. _outlinerNodes
        // (Nodes) always shows ApplyFilters() applied on top of this.
        private List<OutlinerGroupViewModel> _allOutlinerGroups = new();
        /// <summary>
        /// Persistent category/source/level/phase selection. It is reset only on a document switch
        /// and reconciled on other reloads.
        /// </summary>
        private OutlinerFilterState _activeOutlinerFilter = new();
        private ObservableCollection<ViewModelBase> _outlinerNodes = new();
        private OutlinerGroupingMode _groupingMode;
        /// <summary>
        /// 0 collapses everything, 1 expands groups, 2 expands groups and their instances. The
        /// setter does not clamp; only the Expand/Collapse commands keep it within 0..2.
        /// </summary>
        private int _outlinerExpansionLevel = 1;
        private string _outlinerSearchText = string.Empty;
        private string _outlinerStatusText = string.Empty;
        private bool _isOutlinerLoading;
        private bool _showEmptyState;

        public OutlinerViewModel()
        {
            this.InitializeCommands();
        }

        public void InitializeServices(IOutlinerService outlinerService)
        {
            this._outlinerService = outlinerService;
        }

        public ObservableCollection<ViewModelBase> Nodes
        {
            get => this._outlinerNodes;
            set => this.SetProperty(ref this._outlinerNodes, value);
        }

        public int ExpansionLevel
        {
            get => this._outlinerExpansionLevel;
            set
            {
                if (this.SetProperty(ref this._outlinerExpansionLevel, value))
                {
                    // Reapplied only when the value actually changed, so assigning the current
                    // level again does not override expansion states the user toggled by hand.
                    this.ApplyExpansionLevel();
                }
            }
        }

        /// <summary>
        /// Forces every group and instance to the expansion implied by the level, discarding
        /// per-node toggles. Example: level 1 opens all groups and closes all instances; level 2
        /// opens both.
        /// </summary>
        internal void ApplyExpansionLevel()
        {
            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups)
            {
                group.IsExpanded = this._outlinerExpansionLevel >= 1;
                foreach (OutlinerInstanceViewModel instance in group.Instances)
                {
                    instance.IsExpanded = this._outlinerExpansionLevel >= 2;
                }
            }

            // While a search filter is active, Nodes holds separate OutlinerGroupViewModel instances (built
            // by ApplyFilters), so update them too.
            if (!string.IsNullOrWhiteSpace(this.SearchText))
            {
                // The filtered copies share instance objects with _allOutlinerGroups, so only
                // their group-level IsExpanded truly needs setting here; the instance loop sets
                // the same objects again.
                foreach (var group in this.Nodes.OfType<OutlinerGroupViewModel>())
                {
                    group.IsExpanded = this._outlinerExpansionLevel >= 1;
                    foreach (OutlinerInstanceViewModel instance in group.Instances)
                    {
                        instance.IsExpanded = this._outlinerExpansionLevel >= 2;
                    }
                }
            }
        }

        public object? SelectedOutlinerNode
        {
            get => this._selectedOutlinerNode;
            set
            {
                // OnSelectedOutlinerNodeChanged and the Erase can-execute refresh run only on a
                // real change, so reselecting the same node neither resends a selection request
                // nor re-evaluates the command.
                if (this.SetProperty(ref this._selectedOutlinerNode, value))
                {
                    this.OnSelectedOutlinerNodeChanged(value);
                    this.EraseCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string SearchText
        {
            get => this._outlinerSearchText;
            set
            {
                // Search narrowing is purely local: it rebuilds Nodes from the current groups
                // without asking the service for new data.
                if (this.SetProperty(ref this._outlinerSearchText, value))
                {
                    this.ApplyFilters();
                }
            }
        }

        public OutlinerGroupingMode GroupingMode
        {
            get => this._groupingMode;
            set
            {
                // A grouping change asks the service for a fresh row list instead of regrouping
                // locally. The tree keeps the old grouping until OnOutlinerLoaded delivers the new
                // rows.
                if (this.SetProperty(ref this._groupingMode, value))
                {
                    this.OnPropertyChanged(nameof(this.IsLevelGrouping));
                    this.RefreshOutliner();
                }
            }
        }

        public bool IsLevelGrouping => this.GroupingMode == OutlinerGroupingMode.Level;

        public string OutlinerStatusText
        {
            get => this._outlinerStatusText;
            set => this.SetProperty(ref this._outlinerStatusText, value);
        }

        public bool IsOutlinerLoading
        {
            get => this._isOutlinerLoading;
            set => this.SetProperty(ref this._isOutlinerLoading, value);
        }

        /// <summary>
        /// True when the loaded model has no placed Revit family instances at all. Distinct from
        /// <see cref="OutlinerStatusText"/>, which is transient ("Loading...") text.
        /// </summary>
        public bool ShowEmptyState
        {
            get => this._showEmptyState;
            private set => this.SetProperty(ref this._showEmptyState, value);
        }

        public ICommand RefreshCommand { get; private set; } = null!;
        public ICommand ExpandCommand { get; private set; } = null!;
        public ICommand CollapseCommand { get; private set; } = null!;
        public ICommand RenameCommand { get; private set; } = null!;
        public RelayCommand EraseCommand { get; private set; } = null!;
        public ICommand HideCommand { get; private set; } = null!;
        public ICommand IsolateCommand { get; private set; } = null!;
        public ICommand UnhideCommand { get; private set; } = null!;
        public ICommand ResetIsolationCommand { get; private set; } = null!;
        public ICommand EditFamilyCommand { get; private set; } = null!;
        public ICommand SaveOutCommand { get; private set; } = null!;
        public ICommand ReloadCommand { get; private set; } = null!;
        public ICommand ReplaceCommand { get; private set; } = null!;
        public ICommand ReplaceOneCommand { get; private set; } = null!;
        public ICommand SelectAllInstancesCommand { get; private set; } = null!;
        public ICommand ToggleVisibilityCommand { get; private set; } = null!;

        private void InitializeCommands()
        {
            this.RefreshCommand = new RelayCommand(_ => this.RefreshOutliner());
            // Expand and Collapse step the level by one and clamp it to 0..2, so repeated clicks
            // stop at fully expanded or fully collapsed.
            this.ExpandCommand = new RelayCommand(_ => { if (this.ExpansionLevel < 2) this.ExpansionLevel++; });
            this.CollapseCommand = new RelayCommand(_ => { if (this.ExpansionLevel > 0) this.ExpansionLevel--; });
            this.RenameCommand = new RelayCommand(p => this.RaiseOutlinerContextMenuAction(
                ResolveRenameAction(p), p));
            // The second delegate limits Erase to single instance or type-leaf rows. That check is
            // re-evaluated whenever SelectedOutlinerNode changes.
            this.EraseCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.Erase, p),
                p => p is OutlinerInstanceViewModel || p is OutlinerTypeLeafViewModel);
            this.HideCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.HideInView, p));
            this.IsolateCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.IsolateInView, p));
            this.UnhideCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.UnhideInView, p));
            this.ResetIsolationCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.ResetIsolation, p));
            this.EditFamilyCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.EditFamily, p));
            this.SaveOutCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.SaveOut, p));
            this.ReloadCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.Reload, p));
            // Replace and ReplaceOne are offered only on instance rows whose family is not a
            // system family.
            this.ReplaceCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.Replace, p),
                p => p is OutlinerInstanceViewModel i && !i.IsSystemFamily);
            this.ReplaceOneCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.ReplaceOne, p),
                p => p is OutlinerInstanceViewModel i && !i.IsSystemFamily);
            this.SelectAllInstancesCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(OutlinerContextOperation.SelectAll, p));
            // The actual operation is chosen at click time from the row's current hidden state, so
            // the same button hides or unhides.
            this.ToggleVisibilityCommand = new RelayCommand(
                p => this.RaiseOutlinerContextMenuAction(ResolveToggleAction(p), p));
        }

        /// <summary>
        /// Picks the operation a visibility toggle should run. A group whose instances are all
        /// hidden unhides and otherwise hides. Single rows flip on their own IsHiddenInView. Any
        /// other parameter, including null, falls back to ResetIsolation.
        /// </summary>
        internal static OutlinerContextOperation ResolveToggleAction(object? parameter)
        {
            return parameter switch
            {
                OutlinerGroupViewModel g => g.AllInstancesHidden
                    ? OutlinerContextOperation.UnhideInView
                    : OutlinerContextOperation.HideInView,
                OutlinerInstanceViewModel i => i.IsHiddenInView
                    ? OutlinerContextOperation.UnhideInView
                    : OutlinerContextOperation.HideInView,
                OutlinerTypeLeafViewModel t => t.IsHiddenInView
                    ? OutlinerContextOperation.UnhideInView
                    : OutlinerContextOperation.HideInView,
                _ => OutlinerContextOperation.ResetIsolation,
            };
        }
        /// <summary>
        /// A group row means renaming a level, a type leaf means renaming a type, and anything
        /// else, including an instance row or null, means renaming the family.
        /// </summary>
        internal static OutlinerContextOperation ResolveRenameAction(object? parameter)
        {
            return parameter switch
            {
                OutlinerGroupViewModel => OutlinerContextOperation.RenameLevel,
                OutlinerTypeLeafViewModel => OutlinerContextOperation.RenameType,
                _ => OutlinerContextOperation.RenameFamily,
            };
        }
        /// <summary>
        /// Collects element id, family, type and system flag from whichever row type was clicked,
        /// then either sends an OutlinerOperationRequest straight away or defers it to a dialog
        /// callback. Every branch returns once it has handled its operation, so at most one request
        /// or dialog results from a click.
        /// </summary>
        private void RaiseOutlinerContextMenuAction(OutlinerContextOperation op, object? parameter)
        {
            if (this._outlinerService == null) return;

            // Erase is refused for an empty parameter or a whole group, even if a binding invokes
            // the command without its can-execute check.
            if (op == OutlinerContextOperation.Erase && (parameter == null || parameter is OutlinerGroupViewModel))
            {
                return;
            }

            long? elementId = null;
            string? familyName = null;
            string? typeName = null;
            bool isSystem = false;
            List<long>? groupElementIds = null;

            // Instance rows carry their own ElementId, and groupElementIds stays null, so the
            // request targets exactly one element.
            if (parameter is OutlinerInstanceViewModel dataContext)
            {
                elementId = dataContext.ElementId;
                familyName = dataContext.FamilyName;
                typeName = dataContext.TypeName;
                isSystem = dataContext.IsSystemFamily;
            }
            else if (parameter is OutlinerTypeLeafViewModel typeLeaf)
            {
                // The leaf keeps the owning instance's ElementId so Replace/Reload/Rename still
                // target the exact element the user right-clicked.
                elementId = typeLeaf.ParentElementId;
                familyName = typeLeaf.ParentFamilyName;
                typeName = typeLeaf.TypeName;
                isSystem = typeLeaf.IsSystemFamily;
            }
            else if (parameter is OutlinerGroupViewModel group)
            {
                // Level renaming makes sense only when groups are levels. In any other grouping
                // mode, group names are categories, sources or phases, so the request is dropped.
                if (op == OutlinerContextOperation.RenameLevel)
                {
                    if (this.GroupingMode != OutlinerGroupingMode.Level)
                        return;

                    // The callback captures group.GroupName at click time. The level is identified
                    // by that name, not by an element id.
                    this.InputDialogRequested?.Invoke(
                        UiStrings.OutlinerRenameLevelPrompt(group.GroupName),
                        UiStrings.OutlinerRenameLevelTitle,
                        group.GroupName,
                        newName => this._outlinerService!.RequestContextOperation(new OutlinerOperationRequest
                        {
                            Operation = OutlinerContextOperation.RenameLevel,
                            LevelName = group.GroupName,
                            NewName = newName,
                        }));
                    return;
                }

                // Collects ids from the group object that was clicked. If it came from Nodes
                // during a search, this is only the matching subset and not every instance in the
                // group.
                groupElementIds = group.Instances.Select(i => i.ElementId).ToList();
            }

            if (op == OutlinerContextOperation.SelectAll)
            {
                // Selects by family/type name with element id 0 rather than by a single element.
                // For a group parameter both names are still null at this point.
                this._outlinerService.RequestSelection(0, familyName, typeName);
                return;
            }

            if (op == OutlinerContextOperation.RenameType)
            {
                // Prefills the dialog with the current type name, with null treated as empty, and
                // sends RenameType with the answer as NewName.
                this.InputDialogRequested?.Invoke(
                    UiStrings.OutlinerRenameTypePrompt(typeName ?? string.Empty),
                    UiStrings.OutlinerRenameTitle,
                    typeName ?? "",
                    newName => this._outlinerService!.RequestContextOperation(new OutlinerOperationRequest
                    {
                        Operation = op,
                        TargetElementId = elementId ?? 0,
                        FamilyName = familyName,
                        TypeName = typeName,
                        IsSystemFamily = isSystem,
                        TargetElementIds = groupElementIds,
                        NewName = newName,
                    }));
                return;
            }

            if (op == OutlinerContextOperation.RenameFamily)
            {
                // Same flow as RenameType but keyed on the family name. Instance rows reach here
                // because ResolveRenameAction maps them to RenameFamily.
                this.InputDialogRequested?.Invoke(
                    UiStrings.OutlinerRenameFamilyPrompt(familyName ?? string.Empty),
                    UiStrings.OutlinerRenameTitle,
                    familyName ?? "",
                    newName => this._outlinerService!.RequestContextOperation(new OutlinerOperationRequest
                    {
                        Operation = op,
                        TargetElementId = elementId ?? 0,
                        FamilyName = familyName,
                        TypeName = typeName,
                        IsSystemFamily = isSystem,
                        TargetElementIds = groupElementIds,
                        NewName = newName,
                    }));
                return;
            }

            if (op == OutlinerContextOperation.SaveOut)
            {
                // Suggests "<family>.rfa" as the file name. With a null familyName the
                // interpolation yields just ".rfa".
                this.FileDialogRequested?.Invoke(
                    UiStrings.OutlinerSaveFamilyTitle,
                    UiStrings.OutlinerFamilyFileFilter,
                    $"{familyName}.rfa",
                    true,
                    path => this._outlinerService!.RequestContextOperation(new OutlinerOperationRequest
                    {
                        Operation = op,
                        TargetElementId = elementId ?? 0,
                        FamilyName = familyName,
                        TypeName = typeName,
                        IsSystemFamily = isSystem,
                        TargetElementIds = groupElementIds,
                        FilePath = path,
                    }));
                return;
            }

            if (op == OutlinerContextOperation.Reload)
            {
                // Reload opens a file chooser with no default name and passes the chosen path as
                // FilePath.
                this.FileDialogRequested?.Invoke(
                    UiStrings.OutlinerReloadFamilyTitle,
                    UiStrings.OutlinerFamilyFileFilter,
                    "",
                    false,
                    path => this._outlinerService!.RequestContextOperation(new OutlinerOperationRequest
                    {
                        Operation = op,
                        TargetElementId = elementId ?? 0,
                        FamilyName = familyName,
                        TypeName = typeName,
                        IsSystemFamily = isSystem,
                        TargetElementIds = groupElementIds,
                        FilePath = path,
                    }));
                return;
            }

            if (op == OutlinerContextOperation.Replace || op == OutlinerContextOperation.ReplaceOne)
            {
                // Replace and ReplaceOne share one dialog and one callback. Only the captured op
                // value tells the service which of the two to perform.
                this.FileDialogRequested?.Invoke(
                    UiStrings.OutlinerReplaceFamilyTitle,
                    UiStrings.OutlinerFamilyFileFilter,
                    "",
                    false,
                    path => this._outlinerService!.RequestContextOperation(new OutlinerOperationRequest
                    {
                        Operation = op,
                        TargetElementId = elementId ?? 0,
                        FamilyName = familyName,
                        TypeName = typeName,
                        IsSystemFamily = isSystem,
                        TargetElementIds = groupElementIds,
                        FilePath = path,
                    }));
                return;
            }

            // Hide, isolate, unhide, reset isolation, edit family and erase need no extra input,
            // so they go to the service at once. A missing element id is sent as 0.
            this._outlinerService.RequestContextOperation(new OutlinerOperationRequest
            {
                Operation = op,
                TargetElementId = elementId ?? 0,
                FamilyName = familyName,
                TypeName = typeName,
                IsSystemFamily = isSystem,
                TargetElementIds = groupElementIds,
            });
        }

        /// <summary>
        /// Clears the loading indicator and the "Loading..." text but keeps the previous tree on
        /// screen.
        /// </summary>
        public void OnOutlinerLoadFailed()
        {
            this.IsOutlinerLoading = false;
            this.OutlinerStatusText = string.Empty;
        }

        /// <summary>
        /// Applies a new row list from the service. It tries an in-place visibility update first,
        /// then falls back to reconciling filters and regrouping. isDocumentSwitch means the rows
        /// belong to a different document, so nothing from the old tree or filter may carry over.
        /// </summary>
        public void OnOutlinerLoaded(List<OutlinerItemModel> items, bool isDocumentSwitch)
        {
            this.IsOutlinerLoading = false;

            // The fast path must run before _flatOutlinerItems is overwritten, because it compares
            // the old rows against the new ones. An empty list always takes the rebuild path so
            // the empty state is shown.
            if (!isDocumentSwitch && items.Count > 0 && this.TryApplyVisibilityOnlyUpdate(items))
            {
                // Hide/unhide/isolation only changed property values; the tree shape is untouched, so the
                // existing rows were updated in place and the whole-tree rebuild is skipped.
                this._flatOutlinerItems = items;
                this.OutlinerStatusText = string.Empty;
                this.ShowEmptyState = false;
                return;
            }

            // The engine only sends row fields, not filter state, so the active filter must
            // never be replaced wholesale here: doing so would wipe the persistent
            // category/source/level/phase selection whenever an unrelated model change
            // triggers a rebuild. Reconcile instead so the selection survives while the
            // lists still reflect only values actually present in the document.
            this._flatOutlinerItems = items;
            this._activeOutlinerFilter = isDocumentSwitch
                ? new OutlinerFilterState()
                : ReconcileFilterAgainstNewItems(this._activeOutlinerFilter, items);

            // Clearing both collections here means the SnapshotExpansion call inside ApplyGrouping
            // finds nothing from the old document, so the new tree opens at the ExpansionLevel
            // defaults.
            if (isDocumentSwitch)
            {
                this._allOutlinerGroups = new List<OutlinerGroupViewModel>();
                this.Nodes = new ObservableCollection<ViewModelBase>();
            }

            // With no rows there is nothing to group. ApplyFilters turns the empty group list into
            // an empty Nodes so the view can show the empty-state message.
            if (items.Count == 0)
            {
                this._allOutlinerGroups = new List<OutlinerGroupViewModel>();
                this.OutlinerStatusText = UiStrings.OutlinerNoFamiliesPlaced;
                this.ShowEmptyState = true;
                this.ApplyFilters();
                return;
            }

            this.ShowEmptyState = false;
            this.OutlinerStatusText = string.Empty;
            this.ApplyGrouping();
        }

        /// <summary>
        /// Returns true when <paramref name="items"/> is the same tree as the one currently shown with only
        /// IsHiddenInView possibly different on some rows. Any check that fails returns
        /// false so OnOutlinerLoaded falls back to the full rebuild.
        /// </summary>
        private bool TryApplyVisibilityOnlyUpdate(List<OutlinerItemModel> items)
        {
            if (this._allOutlinerGroups.Count == 0)
            {
                return false;
            }

            if (items.Count != this._flatOutlinerItems.Count)
            {
                return false;
            }

            if (this.GroupingMode != this._builtGroupingMode)
            {
                return false;
            }

            var newById = new Dictionary<long, OutlinerItemModel>(items.Count);
            foreach (OutlinerItemModel item in items)
            {
                // A duplicate ElementId would make the id lookup ambiguous, so it forces the full
                // rebuild.
                if (!newById.TryAdd(item.ElementId, item))
                {
                    return false;
                }
            }

            foreach (OutlinerItemModel oldItem in this._flatOutlinerItems)
            {
                if (!newById.TryGetValue(oldItem.ElementId, out OutlinerItemModel? newItem))
                {
                    return false;
                }

                // Any change besides visibility, such as a renamed type or a moved level, can
                // change grouping or ordering, so it must go through ApplyGrouping instead.
                if (!IsSameRow(oldItem, newItem))
                {
                    return false;
                }
            }

            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups)
            {
                // Instances in the filtered copies in Nodes are the same objects, so updating them
                // here also updates the search view.
                foreach (OutlinerInstanceViewModel instance in group.Instances)
                {
                    if (!newById.TryGetValue(instance.ElementId, out OutlinerItemModel? item))
                    {
                        continue;
                    }

                    instance.IsHiddenInView = item.IsHiddenInView;
                    foreach (OutlinerTypeLeafViewModel leaf in instance.TypeLeaves)
                    {
                        leaf.IsHiddenInView = item.IsHiddenInView;
                    }
                }
            }

            // Group rows in Nodes may be separate copies made by ApplyFilters, so both sets are
            // notified to re-read their group-level visibility state.
            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups.Concat(this.Nodes.OfType<OutlinerGroupViewModel>()))
            {
                group.NotifyVisibilityChanged();
            }

            return true;
        }

        /// <summary>
        /// Compares every row field except ElementId, which matched through the lookup, and
        /// IsHiddenInView, which is the one field allowed to differ. Strings compare ordinally, so
        /// a case-only rename still counts as a change.
        /// </summary>
        private static bool IsSameRow(OutlinerItemModel a, OutlinerItemModel b)
        {
            return a.IsSystemFamily == b.IsSystemFamily
                && a.Kind == b.Kind
                && a.LevelElevation.Equals(b.LevelElevation)
                && string.Equals(a.FamilyName, b.FamilyName, StringComparison.Ordinal)
                && string.Equals(a.TypeName, b.TypeName, StringComparison.Ordinal)
                && string.Equals(a.Category, b.Category, StringComparison.Ordinal)
                && string.Equals(a.Level, b.Level, StringComparison.Ordinal)
                && string.Equals(a.Source, b.Source, StringComparison.Ordinal)
                && string.Equals(a.PhaseCreated, b.PhaseCreated, StringComparison.Ordinal);
        }

        // Immutable view of the flat row list produced by the engine: used by FilterDialog to
        // compute distinct category/source/level/phase lists.
        public IReadOnlyList<OutlinerItemModel> FlatItemsForFilterDialog => this._flatOutlinerItems;

        /// <summary>
        /// Builds a fresh state for the filter dialog from values present in the current rows. The
        /// active filter itself is not modified until ApplyOutlinerFilterState is called.
        /// </summary>
        public OutlinerFilterState BuildOutlinerFilterStateForDialog()
        {
            return new OutlinerFilterState
            {
                Categories = BuildFilterDimension(this._flatOutlinerItems.Select(i => i.Category), this._activeOutlinerFilter.Categories),
                Sources = BuildFilterDimension(this._flatOutlinerItems.Select(i => i.Source), this._activeOutlinerFilter.Sources),
                Levels = BuildFilterDimension(this._flatOutlinerItems.Select(i => i.Level), this._activeOutlinerFilter.Levels),
                Phases = BuildFilterDimension(this._flatOutlinerItems.Select(i => i.PhaseCreated), this._activeOutlinerFilter.Phases),
            };
        }

        /// <summary>
        /// Values are deduplicated and sorted case-insensitively, and Distinct keeps the first
        /// spelling seen. Example: values [Walls, walls, Doors] with a previous selection {Doors:
        /// false} give [Doors unchecked, Walls checked].
        /// </summary>
        private static List<FilterItem> BuildFilterDimension(IEnumerable<string> values, List<FilterItem> activeSelection)
        {
            // Preserve what the user had selected before reopening the dialog: match by value
            // text and fall back to checked for values not seen in the previous selection.
            var selectionByName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (FilterItem item in activeSelection)
            {
                selectionByName[item.Name] = item.IsSelected;
            }

            return values
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .Select(v => new FilterItem
                {
                    Name = v,
                    IsSelected = !selectionByName.TryGetValue(v, out bool selected) || selected,
                })
                .ToList();
        }

        /// <summary>
        /// The dialog result replaces the filter wholesale and the tree is regrouped from the flat
        /// rows. The service is not asked for new data.
        /// </summary>
        public void ApplyOutlinerFilterState(OutlinerFilterState state)
        {
            this._activeOutlinerFilter = state;
            this.ApplyGrouping();
        }

        private List<OutlinerItemModel> GetFilteredFlatItems()
        {
            // Applied before grouping, so filtered-out rows never become group or instance view
            // models at all.
            return this._flatOutlinerItems.Where(i => OutlinerFilterMatches(i, this._activeOutlinerFilter)).ToList();
        }

        /// <summary>
        /// Returns whether the item passes the category/source/level/phase filter.
        /// </summary>
        public static bool OutlinerFilterMatches(OutlinerItemModel item, OutlinerFilterState filter)
        {
            // Matching rules live in OutlinerFilterMatcher; this only forwards to it.
            return OutlinerFilterMatcher.Matches(item, filter);
        }

        /// <summary>
        /// Builds a replacement OutlinerFilterState for a fresh item list, carrying over the
        /// previous selection of each dimension instead of replacing it wholesale.
        /// </summary>
        public static OutlinerFilterState ReconcileFilterAgainstNewItems(
            OutlinerFilterState previous,
            List<OutlinerItemModel> newItems)
        {
            // Each dimension is reconciled independently against the values in the new rows.
            return new OutlinerFilterState
            {
                Categories = ReconcileFilterDimension(previous.Categories, newItems.Select(i => i.Category)),
                Sources = ReconcileFilterDimension(previous.Sources, newItems.Select(i => i.Source)),
                Levels = ReconcileFilterDimension(previous.Levels, newItems.Select(i => i.Level)),
                Phases = ReconcileFilterDimension(previous.Phases, newItems.Select(i => i.PhaseCreated)),
            };
        }

        /// <summary>
        /// Carries over every value still present in `currentValues` with its previous
        /// checked/unchecked state, dropping only values that no longer exist anywhere.
        /// </summary>
        private static List<FilterItem> ReconcileFilterDimension(
            List<FilterItem> previous,
            IEnumerable<string> currentValues)
        {
            // An empty previous dimension has no prior selection to carry over.
            if (previous.Count == 0)
            {
                // An empty dimension stays empty instead of being filled with every current value.
                return new List<FilterItem>();
            }

            // Names match case-insensitively, and for duplicate names the last entry's state wins.
            // Example: previous {A: false, B: true} with current values [A, C] gives A unchecked
            // and C checked; B is dropped. Unlike BuildFilterDimension, the result keeps
            // first-seen order and is not sorted.
            var previousByName = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (FilterItem item in previous)
            {
                previousByName[item.Name] = item.IsSelected;
            }

            return currentValues
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(v => new FilterItem { Name = v, IsSelected = !previousByName.TryGetValue(v, out bool wasSelected) || wasSelected })
                .ToList();
        }

        /// <summary>
        /// Rebuilds _allOutlinerGroups from the filtered flat rows under the current grouping mode,
        /// carrying over expansion state, then refreshes Nodes. It is the shared rebuild step for
        /// loads and filter changes.
        /// </summary>
        private void ApplyGrouping()
        {
            // Recorded before building so the visibility fast path knows which mode the tree on
            // screen reflects.
            this._builtGroupingMode = this.GroupingMode;

            var filteredItems = this.GetFilteredFlatItems();

            // Group keys compare case-insensitively, so "Level 1" and "level 1" form one group
            // named after the first row seen. Level groups sort by the elevation of their first
            // row, then by name. Example: elevations 3.5 and 0 put the 0 group first.
            IEnumerable<IGrouping<string, OutlinerItemModel>> sortedGroups = this.GroupingMode switch
            {
                OutlinerGroupingMode.Category =>
                    filteredItems.GroupBy(i => i.Category, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key),
                OutlinerGroupingMode.Source =>
                    filteredItems.GroupBy(i => i.Source, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key),
                OutlinerGroupingMode.Phase =>
                    filteredItems.GroupBy(i => i.PhaseCreated, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key),
                _ => // Level — sorted by elevation then name.
                    filteredItems.GroupBy(i => i.Level, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.First().LevelElevation).ThenBy(g => g.Key),
            };

            // Taken before _allOutlinerGroups is replaced, because the snapshot reads the old
            // groups and the old Nodes.
            var expansion = this.SnapshotExpansion();

            // Instances in each group are ordered by family name, then type name,
            // case-insensitively. TotalInstances counts rows after the filter dialog's filter but
            // before search narrowing.
            this._allOutlinerGroups = sortedGroups.Select(g => new OutlinerGroupViewModel
            {
                GroupName = g.Key,
                TotalInstances = g.Count(),
                Instances = g.OrderBy(i => i.FamilyName, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.TypeName, StringComparer.OrdinalIgnoreCase).Select(i => new OutlinerInstanceViewModel
                {
                    ElementId = i.ElementId,
                    FamilyName = i.FamilyName,
                    TypeName = i.TypeName,
                    IsSystemFamily = i.IsSystemFamily,
                    Kind = i.Kind,
                    IsHiddenInView = i.IsHiddenInView,
                    TypeLeaves = new List<OutlinerTypeLeafViewModel>
                    {
                        new OutlinerTypeLeafViewModel
                        {
                            // Each instance gets exactly one type leaf that mirrors its fields.
                            // The leaf keeps the parent's id and family so actions on the leaf
                            // target the same element.
                            ParentElementId = i.ElementId,
                            ParentFamilyName = i.FamilyName,
                            TypeName = i.TypeName,
                            IsSystemFamily = i.IsSystemFamily,
                            Kind = i.Kind,
                            IsHiddenInView = i.IsHiddenInView,
                        },
                    },
                }).ToList(),
            }).ToList();

            this.RestoreExpansion(expansion);
            // ApplyFilters must follow RestoreExpansion, because the search copies it builds copy
            // IsExpanded from the restored groups.
            this.ApplyFilters();
        }

        /// <summary>
        /// Records expansion by group name and by instance ElementId, so the state survives
        /// rebuilds that create new view-model objects. Groups in Nodes are read last and override,
        /// because during a search the user toggles the copies, not the originals.
        /// </summary>
        private (Dictionary<string, bool> Groups, Dictionary<long, bool> Instances) SnapshotExpansion()
        {
            var groups = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var instances = new Dictionary<long, bool>();

            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups)
            {
                groups[group.GroupName] = group.IsExpanded;
                foreach (OutlinerInstanceViewModel instance in group.Instances)
                {
                    instances[instance.ElementId] = instance.IsExpanded;
                }
            }

            // Instance state is not read from Nodes, because filtered copies share the same
            // instance objects already captured above.
            foreach (OutlinerGroupViewModel group in this.Nodes.OfType<OutlinerGroupViewModel>())
            {
                groups[group.GroupName] = group.IsExpanded;
            }

            return (groups, instances);
        }

        /// <summary>
        /// Nodes seen before get their old state back. New groups and instances fall back to the
        /// ExpansionLevel defaults (group open at level ≥ 1, instance open at level 2).
        /// </summary>
        private void RestoreExpansion((Dictionary<string, bool> Groups, Dictionary<long, bool> Instances) snapshot)
        {
            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups)
            {
                group.IsExpanded = snapshot.Groups.TryGetValue(group.GroupName, out bool expanded)
                    ? expanded
                    : this._outlinerExpansionLevel >= 1;

                foreach (OutlinerInstanceViewModel instance in group.Instances)
                {
                    instance.IsExpanded = snapshot.Instances.TryGetValue(instance.ElementId, out bool instanceExpanded)
                        ? instanceExpanded
                        : this._outlinerExpansionLevel >= 2;
                }
            }
        }

        private void ApplyFilters()
        {
            // With no search text Nodes holds the original group objects themselves, not copies.
            if (string.IsNullOrWhiteSpace(this.SearchText))
            {
                this.Nodes = new ObservableCollection<ViewModelBase>(this._allOutlinerGroups);
                return;
            }

            // Each group with at least one instance whose family or type name contains the search
            // text, ignoring case, becomes a new group object. Groups with no match are left out,
            // and TotalInstances keeps the unfiltered count. Nodes is replaced by a new collection
            // rather than edited in place.
            IEnumerable<ViewModelBase> filteredGroups = this._allOutlinerGroups
                .Select(g => new OutlinerGroupViewModel
                {
                    GroupName = g.GroupName,
                    TotalInstances = g.TotalInstances,
                    IsExpanded = g.IsExpanded,
                    IsSelected = g.IsSelected,
                    Instances = g.Instances
                        .Where(i => i.FamilyName.Contains(this.SearchText, StringComparison.OrdinalIgnoreCase) ||
                                    i.TypeName.Contains(this.SearchText, StringComparison.OrdinalIgnoreCase))
                        .ToList(),
                })
                .Where(g => g.Instances.Count > 0)
                .Cast<ViewModelBase>();

            this.Nodes = new ObservableCollection<ViewModelBase>(filteredGroups);
        }

        /// <summary>
        /// Sends the grouping mode to the service by its enum name. The loading flag stays set
        /// until OnOutlinerLoaded or OnOutlinerLoadFailed clears it.
        /// </summary>
        private void RefreshOutliner()
        {
            if (this._outlinerService == null) return;

            this.OutlinerStatusText = UiStrings.CommonLoading;
            this.IsOutlinerLoading = true;
            this._outlinerService.RequestOutlinerRebuild(this.GroupingMode.ToString());
        }

        /// <summary>
        /// Mirrors Revit's selection into the tree. Every matching instance and its leaf is
        /// highlighted, but a row is selected only when exactly one element is selected and it
        /// appears in the tree. With several elements selected, rows are highlighted and
        /// SelectedOutlinerNode becomes null.
        /// </summary>
        public void SyncSelectionFromRevit(IReadOnlyCollection<long> elementIds)
        {
            OutlinerInstanceViewModel? matchedInstance = elementIds.Count == 1
                ? this._allOutlinerGroups
                    .SelectMany(g => g.Instances)
                    .FirstOrDefault(i => elementIds.Contains(i.ElementId))
                : null;

            // Group selection is cleared on both the originals and the search copies, because
            // those are distinct objects.
            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups.Concat(this.Nodes.OfType<OutlinerGroupViewModel>()))
            {
                group.IsSelected = false;
            }

            foreach (OutlinerGroupViewModel group in this._allOutlinerGroups)
            {
                foreach (OutlinerInstanceViewModel instance in group.Instances)
                {
                    bool highlighted = elementIds.Contains(instance.ElementId);
                    instance.IsHighlighted = highlighted;

                    // The matched row is left alone here, so it is not deselected and reselected,
                    // which would fire two change notifications.
                    if (!ReferenceEquals(instance, matchedInstance))
                    {
                        instance.IsSelected = false;
                    }

                    foreach (OutlinerTypeLeafViewModel typeLeaf in instance.TypeLeaves)
                    {
                        typeLeaf.IsHighlighted = highlighted;
                        typeLeaf.IsSelected = false;
                    }
                }
            }

            // The flag stops OnSelectedOutlinerNodeChanged from sending this selection back to the
            // service. The finally block clears the flag even if a setter or handler throws, so
            // later user selections are not suppressed.
            this._isSyncingFromRevit = true;
            try
            {
                if (matchedInstance != null)
                {
                    matchedInstance.IsSelected = true;
                }

                this.SelectedOutlinerNode = matchedInstance;
            }
            finally
            {
                this._isSyncingFromRevit = false;
            }
        }

        /// <summary>
        /// Turns a user selection into a selection request. A type leaf selects its parent element.
        /// Groups and null resolve to id 0, which sends nothing.
        /// </summary>
        private void OnSelectedOutlinerNodeChanged(object? node)
        {
            if (this._isSyncingFromRevit) return;
            if (this._outlinerService == null) return;

            long selectedElementId = 0;

            if (node is OutlinerInstanceViewModel instance)
            {
                selectedElementId = instance.ElementId;
            }
            else if (node is OutlinerTypeLeafViewModel typeLeaf)
            {
                selectedElementId = typeLeaf.ParentElementId;
            }

            if (selectedElementId > 0)
            {
                this._outlinerService.RequestSelection(selectedElementId, null, null);
            }
        }
    }
}
