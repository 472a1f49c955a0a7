/*
 * Drives a dockable panel that shows the selected Revit element or elements and turns the user's
 * edits into edit requests for an injected IEntityInfoService. UpdateSelection or
 * OnEntityEditConfirmed pass an ElementInfoModel to PopulateEntityInfo, which fills the bound
 * properties and then snapshots them as baselines. Commit gestures run ApplyEntityEdits, which
 * diffs the current values against those baselines and sends only the changed fields, tagged with
 * a rising sequence number. A confirmed response with an older sequence or a different selection
 * is dropped. Family types use a separate fetch-then-filter path, and header colours come from a
 * cached stable hash of the category name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo
{
    /// <summary>
    /// ViewModel for the Entity Info dockable pane.
    /// Renders selected element properties with category metadata and
    /// hide/isolate/reset controls.
    /// </summary>
    public class EntityInfoViewModel : ViewModelBase
    {
        #region Services & Private Fields

        /// <summary>
        /// Null until InitializeServices runs. Every command, fetch and edit path checks it and
        /// silently does nothing while it is null.
        /// </summary>
        private IEntityInfoService? _entityInfoService;
        /// <summary>
        /// First id of the current selection. The element hide and isolate commands act on this one
        /// element only, even when several elements are selected.
        /// </summary>
        private long? _currentElementId;
        /// <summary>
        /// Category of the current selection. The category commands need it, and the family-type
        /// fetch sends -1 when it is null.
        /// </summary>
        private long? _currentCategoryId;

        // Monotonic counter incremented before each edit is dispatched to Revit.
        // Used to discard stale confirmed-response callbacks that arrive after a
        // newer edit has already been dispatched.
        private long _editSequenceCounter;
        /// <summary>
        /// Pre-increments, so the first edit gets sequence 1 and each later edit a higher number.
        /// OnEntityEditConfirmed compares incoming sequences against the latest value handed out
        /// here.
        /// </summary>
        internal long AdvanceEditSequence() => ++_editSequenceCounter;
        /// <summary>
        /// Assigned by reference in UpdateSelection. BuildEditRequest copies it into each request,
        /// so a request already sent does not change with later selections.
        /// </summary>
        private List<long> _selectedElementIds = new();

        // Baseline values captured when the panel is populated, used to compute
        // the diff at commit time so unchanged fields stay out of the edit record.
        private string _baseFamily = "";
        private string _baseType = "";
        private string _baseCategory = "";
        private string _baseLevel = "";
        private string _basePhase = "";
        private string _baseIfcClass = "";
        private double _baseBaseOffsetMm;
        private double _baseTopOffsetMm;
        /// <summary>
        /// True only while PopulateEntityInfo runs. BuildEditRequest returns null while it is set,
        /// so a commit triggered while values are being loaded cannot echo them straight back to
        /// Revit.
        /// </summary>
        private bool _isPopulating;
        private bool _hasSelection;

        // Header state
        private string _categoryInitial = "?";
        private SolidColorBrush _categoryBackground = new(Colors.Gray);
        private SolidColorBrush _categoryForeground = new(Colors.White);
        private bool _isCategoryEmpty;

        // Row values
        private string _valTypeHeader = "";
        private string _valSelectionHeader = "";
        private string _valCategory = "";
        private string _valFamily = "";
        private string _valType = "";
        private string _valLevel = "";
        private string _valBaseOffset = "";
        private string _valTopOffset = "";
        private string _valPhase = "";
        private string _valIfcGuid = "";
        private string _valIfcClass = "";
        /// <summary>
        /// Set when the element has no IFC class, so ValIfcClass holds the localized "not set"
        /// text. While it is true the IFC class is never put into an edit request. The ValIfcClass
        /// setter clears it as soon as the value changes.
        /// </summary>
        private bool _ifcClassIsUnset;
        private bool _isSystemFamily;
        private bool _isMultiSelection;
        private bool _isMultiCategory;

        private bool _isFamilyTypesLoading;
        private string _familyTypeSearchText = "";
        private IReadOnlyList<FamilyTypeItemViewModel> _availableFamilyTypes = Array.Empty<FamilyTypeItemViewModel>();
        private ObservableCollection<FamilyTypeItemViewModel> _filteredFamilyTypes = new();
        private double _baseOffsetMm;
        private double _topOffsetMm;
        private ObservableCollection<string> _availablePhases = new();
        private ObservableCollection<string> _availableCategories = new();
        private ObservableCollection<string> _availableLevels = new();
        /// <summary>
        /// Maps each level display name to its id for the current selection. A level edit is only
        /// sent when the chosen name is found here.
        /// </summary>
        private Dictionary<string, long> _levelIdsByName = new();
        private ObservableCollection<LengthParamRowViewModel> _instanceLengthParams = new();
        private ObservableCollection<LengthParamRowViewModel> _typeLengthParams = new();
        /// <summary>
        /// Same role for phases: BuildEditRequest turns the chosen phase name into an id through
        /// this map.
        /// </summary>
        private Dictionary<string, long> _phaseIdsByName = new();

        // ── Category colour cache ──
        private readonly Dictionary<string, (SolidColorBrush bg, SolidColorBrush fg)> _categoryColorCache = new();
        /// <summary>
        /// Shared frozen brushes for the no-category and multi-category header states. Because they
        /// are frozen, one instance can serve every view-model.
        /// </summary>
        private static readonly SolidColorBrush s_emptyCategoryBackground = CreateFrozen(Colors.Gray);
        private static readonly SolidColorBrush s_emptyCategoryForeground = CreateFrozen(Colors.White);
        private static readonly SolidColorBrush s_multiCategoryBackground = CreateFrozen(Colors.DimGray);
        private static readonly SolidColorBrush s_multiCategoryForeground = CreateFrozen(Colors.White);

        #endregion

        /// <summary>Creates the view-model and wires commands.</summary>
        public EntityInfoViewModel()
        {
            // Commands are created in the constructor, so they exist before any binding reads
            // them, even while the service is still null.
            InitializeCommands();
        }

        /// <summary>Injects service dependencies.</summary>
        public void InitializeServices(IEntityInfoService service)
        {
            // May be called any time after construction. Until then, commands and edits do
            // nothing.
            _entityInfoService = service;
        }

        /// <summary>Raised when the UI needs to request material info for a selected element.</summary>
        public event Action<long>? SelectionMaterialsFetchRequested;

        /// <summary>Raised when the empty state is activated and materials should be cleared.</summary>
        public event Action? EmptyStateMaterialsResetRequested;


        #region Header Properties

        public bool HasSelection
        {
            get => _hasSelection;
            // NoSelectionVisible is computed, so its change has to be raised by hand here.
            set { SetProperty(ref _hasSelection, value); OnPropertyChanged(nameof(NoSelectionVisible)); }
        }

        public bool NoSelectionVisible => !HasSelection;

        public string CategoryInitial
        {
            get => _categoryInitial;
            set => SetProperty(ref _categoryInitial, value);
        }

        public SolidColorBrush CategoryBackground
        {
            get => _categoryBackground;
            set => SetProperty(ref _categoryBackground, value);
        }

        public SolidColorBrush CategoryForeground
        {
            get => _categoryForeground;
            set => SetProperty(ref _categoryForeground, value);
        }

        public bool IsCategoryEmpty
        {
            get => _isCategoryEmpty;
            set => SetProperty(ref _isCategoryEmpty, value);
        }

        #endregion

        #region Row Value Properties

        public string ValTypeHeader
        {
            get => _valTypeHeader;
            set => SetProperty(ref _valTypeHeader, value);
        }

        public string ValSelectionHeader
        {
            get => _valSelectionHeader;
            set => SetProperty(ref _valSelectionHeader, value);
        }

        public string ValCategory
        {
            get => _valCategory;
            set => SetProperty(ref _valCategory, value);
        }

        public string ValFamily
        {
            get => _valFamily;
            set => SetProperty(ref _valFamily, value);
        }

        public string ValType
        {
            get => _valType;
            set => SetProperty(ref _valType, value);
        }

        public string ValLevel
        {
            get => _valLevel;
            set => SetProperty(ref _valLevel, value);
        }

        public string ValBaseOffset
        {
            get => _valBaseOffset;
            set => SetProperty(ref _valBaseOffset, value);
        }

        public string ValTopOffset
        {
            get => _valTopOffset;
            set => SetProperty(ref _valTopOffset, value);
        }

        public string ValPhase
        {
            get => _valPhase;
            set => SetProperty(ref _valPhase, value);
        }

        public string ValIfcGuid
        {
            get => _valIfcGuid;
            set => SetProperty(ref _valIfcGuid, value);
        }

        public string ValIfcClass
        {
            get => _valIfcClass;
            set
            {
                // SetProperty returns true only when the value actually changes. Any real change
                // means the field now holds a user or model value, so the "not set" flag is
                // dropped. Setting the same text again leaves the flag as it is.
                if (SetProperty(ref _valIfcClass, value)) _ifcClassIsUnset = false;
            }
        }

        #endregion

        #region Conditional Flags

        /// <summary>Show Family row only for loadable (non-system) families.</summary>
        public bool IsSystemFamily
        {
            get => _isSystemFamily;
            set
            {
                // IsLoadableFamily and CanEditFamilyName are derived from this field, so bindings
                // to them are refreshed here.
                SetProperty(ref _isSystemFamily, value);
                OnPropertyChanged(nameof(IsLoadableFamily));
                OnPropertyChanged(nameof(CanEditFamilyName));
            }
        }

        public bool IsLoadableFamily => !_isSystemFamily;

        /// <summary>Whether multiple elements are selected (false = single).</summary>
        public bool IsMultiSelection
        {
            get => _isMultiSelection;
            set => SetProperty(ref _isMultiSelection, value);
        }

        /// <summary>Whether the selection spans multiple categories.</summary>
        public bool IsMultiCategory
        {
            get => _isMultiCategory;
            set
            {
                // Both edit permissions depend on this flag, so their bindings are notified
                // together with it.
                SetProperty(ref _isMultiCategory, value);
                OnPropertyChanged(nameof(CanEditFamilyName));
                OnPropertyChanged(nameof(CanEditType));
            }
        }

        /// <summary>True when the family-name field should accept edits: loadable family
        /// AND all selected elements share a category.</summary>
        public bool CanEditFamilyName => IsLoadableFamily && !_isMultiCategory;

        /// <summary>True when the type field should accept edits: all selected elements
        /// share a category.</summary>
        public bool CanEditType => !_isMultiCategory;

        #endregion

        #region Family Types Properties

        public bool IsFamilyTypesLoading
        {
            get => _isFamilyTypesLoading;
            set => SetProperty(ref _isFamilyTypesLoading, value);
        }

        public string FamilyTypeSearchText
        {
            get => _familyTypeSearchText;
            set
            {
                SetProperty(ref _familyTypeSearchText, value);
                // Every change of the search text rebuilds the filtered list from the full fetched
                // list.
                UpdateFilteredFamilyTypes();
            }
        }

        public ObservableCollection<FamilyTypeItemViewModel> FilteredFamilyTypes => _filteredFamilyTypes;

        /// <summary>Called when the service has received the full family-type list from Revit.</summary>
        public void OnFamilyTypesFetched(IReadOnlyList<FamilyTypeItem> items)
        {
            // Replaces the whole cached list and applies the current search text again, so the
            // dropdown shows the new items filtered as before.
            _availableFamilyTypes = items.Select(i => new FamilyTypeItemViewModel(i)).ToList();
            IsFamilyTypesLoading = false;
            UpdateFilteredFamilyTypes();
        }

        /// <summary>Requests a fetch of all family types for the current category.</summary>
        public void RequestFamilyTypesFetch()
        {
            // Without a service, the loading flag and the cached list are left untouched.
            if (_entityInfoService == null) return;
            IsFamilyTypesLoading = true;
            // The old list is cleared before the request, so types from a previous category are
            // not shown while the fetch is pending. OnFamilyTypesFetched ends the loading state.
            _availableFamilyTypes = Array.Empty<FamilyTypeItemViewModel>();
            _filteredFamilyTypes.Clear();
            _entityInfoService.RequestFamilyTypesFetch(_currentCategoryId ?? -1);
        }

        /// <summary>
        /// Fires immediately when a dropdown item is chosen.
        /// Updates the display fields optimistically, then dispatches the Revit edit.
        /// </summary>
        public void ApplyFamilyTypeChange(long symbolId, string familyName, string typeName)
        {
            if (_entityInfoService == null) return;
            if (_selectedElementIds.Count == 0) return;
            // Display fields and baselines are set together. The view updates at once, and because
            // the baselines now match, the next BuildEditRequest will not send the same family and
            // type again as a name or type edit.
            ValFamily = familyName;
            ValType = typeName;
            _baseFamily = familyName;
            _baseType = typeName;
            // The whole current selection is switched to the chosen symbol id. This path assigns
            // no edit sequence number.
            _entityInfoService.RequestFamilyTypeChange(_selectedElementIds, symbolId);
        }

        private void UpdateFilteredFamilyTypes()
        {
            // Matching is a case-insensitive substring test on either the family name or the type
            // name. For example, "wall" matches a family named "Basic Wall". Empty or
            // whitespace-only search text shows every item.
            _filteredFamilyTypes.Clear();
            var search = _familyTypeSearchText;
            var all = _availableFamilyTypes;
            if (string.IsNullOrWhiteSpace(search))
            {
                foreach (var item in all)
                    _filteredFamilyTypes.Add(item);
            }
            else
            {
                var lower = search.ToLowerInvariant();
                foreach (var item in all)
                {
                    if (item.FamilyName.ToLowerInvariant().Contains(lower)
                     || item.TypeName.ToLowerInvariant().Contains(lower))
                        _filteredFamilyTypes.Add(item);
                }
            }
        }

        #endregion

        #region Base / Top Offset Numeric Properties

        /// <summary>Offset from level to bottom of element.</summary>
        public double BaseOffsetMm
        {
            get => _baseOffsetMm;
            set => SetProperty(ref _baseOffsetMm, value);
        }

        /// <summary>Offset from level to top of element.</summary>
        public double TopOffsetMm
        {
            get => _topOffsetMm;
            set => SetProperty(ref _topOffsetMm, value);
        }

        /// <summary>
        /// Phase names available in the model.
        /// </summary>
        public ObservableCollection<string> AvailablePhases
        {
            get => _availablePhases;
            set => SetProperty(ref _availablePhases, value);
        }

        /// <summary>Revit category display names available in the model.</summary>
        public ObservableCollection<string> AvailableCategories
        {
            get => _availableCategories;
            set => SetProperty(ref _availableCategories, value);
        }

        /// <summary>Revit level names available in the model.</summary>
        public ObservableCollection<string> AvailableLevels
        {
            get => _availableLevels;
            set => SetProperty(ref _availableLevels, value);
        }

        #endregion

        #region Length Parameter Properties

        public ObservableCollection<LengthParamRowViewModel> InstanceLengthParams
        {
            get => _instanceLengthParams;
            set
            {
                SetProperty(ref _instanceLengthParams, value);
                OnPropertyChanged(nameof(HasInstanceLengthParams));
            }
        }

        public ObservableCollection<LengthParamRowViewModel> TypeLengthParams
        {
            get => _typeLengthParams;
            set
            {
                SetProperty(ref _typeLengthParams, value);
                OnPropertyChanged(nameof(HasTypeLengthParams));
            }
        }

        /// <summary>
        /// Computed from the current collection's count. The collection setters raise this change,
        /// and populate raises it again after each assignment.
        /// </summary>
        public bool HasInstanceLengthParams => _instanceLengthParams.Count > 0;
        public bool HasTypeLengthParams => _typeLengthParams.Count > 0;

        #endregion

        #region Commands

        public ICommand IsolateCategoryCommand { get; private set; } = null!;
        public ICommand HideCategoryCommand { get; private set; } = null!;
        public ICommand IsolateElementCommand { get; private set; } = null!;
        public ICommand HideElementCommand { get; private set; } = null!;
        public ICommand ResetHideIsolateCommand { get; private set; } = null!;

        /// <summary>Applies pending edits when a commit gesture (Enter, Tab, LostFocus) fires.</summary>
        public ICommand ApplyEditsCommand { get; private set; } = null!;

        private void InitializeCommands()
        {
            // Each command does nothing when the service is missing or the id it needs is null.
            // Category commands pass only the category id, and element commands pass only the
            // element id.
            IsolateCategoryCommand = new RelayCommand(_ =>
            {
                if (_entityInfoService != null && _currentCategoryId.HasValue)
                    _entityInfoService.RequestViewOperation(ViewOperation.IsolateCategory, null, _currentCategoryId);
            });

            HideCategoryCommand = new RelayCommand(_ =>
            {
                if (_entityInfoService != null && _currentCategoryId.HasValue)
                    _entityInfoService.RequestViewOperation(ViewOperation.HideCategory, null, _currentCategoryId);
            });

            IsolateElementCommand = new RelayCommand(_ =>
            {
                if (_entityInfoService != null && _currentElementId.HasValue)
                    _entityInfoService.RequestViewOperation(ViewOperation.IsolateElement, _currentElementId, null);
            });

            HideElementCommand = new RelayCommand(_ =>
            {
                if (_entityInfoService != null && _currentElementId.HasValue)
                    _entityInfoService.RequestViewOperation(ViewOperation.HideElement, _currentElementId, null);
            });

            ResetHideIsolateCommand = new RelayCommand(_ =>
            {
                // Reset needs no ids and runs whenever a service is present.
                if (_entityInfoService != null)
                    _entityInfoService.RequestViewOperation(ViewOperation.Reset, null, null);
            });

            // The same handler is also given to every length-parameter row built during populate.
            ApplyEditsCommand = new RelayCommand(_ => ApplyEntityEdits());
        }

        private void ApplyEntityEdits()
        {
            // The sequence number is taken only after a non-null request is built. Commits with
            // nothing to send therefore do not advance the counter and do not make a pending
            // confirmation stale.
            if (_entityInfoService == null) return;
            var editRequest = BuildEditRequest();
            if (editRequest == null) return;
            editRequest.EditSequence = AdvanceEditSequence();  // mark stale for superseded responses
            _entityInfoService.RequestEdit(editRequest);
        }

        /// <summary>
        /// Diffs current field values against the populate-time baseline and
        /// assembles the edit record. Returns null when <see cref="_isPopulating"/>
        /// is true (mid-populate bypass) or there is nothing to apply, so callers
        /// in the populate path don't accidentally write back what they just read.
        /// </summary>
        internal EntityEditRequest? BuildEditRequest()
        {
            if (_isPopulating) return null;
            // With no ids, for example after ShowEmptyState, the whole commit does nothing.
            if (_selectedElementIds.Count == 0) return null;

            // A copy of the ids, so the request is not affected by later changes to the selection
            // list.
            var request = new EntityEditRequest { TargetElementIds = new List<long>(_selectedElementIds) };

            // Family / type / category: only emit when the user actually changed the value.
            // The "..." placeholder is never a real Revit value — skip it.
            if (IsLoadableFamily && ValFamily != "..." && ValFamily != _baseFamily)
                request.NewFamilyName = ValFamily;
            // Type changes are allowed for system families too. Only the "..." placeholder and an
            // unchanged value are filtered out.
            if (ValType != "..." && ValType != _baseType)
                request.NewType = ValType;
            // Category edits are further limited to single-category selections of loadable
            // families.
            if (IsLoadableFamily && !IsMultiCategory
                && ValCategory != "..." && ValCategory != _baseCategory)
                request.NewCategory = ValCategory;
            // Phase and level are sent as ids. A name that is empty, unchanged or missing from the
            // lookup built during populate produces no edit.
            if (!string.IsNullOrEmpty(ValPhase) && ValPhase != _basePhase
                && _phaseIdsByName.TryGetValue(ValPhase, out var newPhaseId))
                request.NewPhaseId = newPhaseId;
            if (!string.IsNullOrEmpty(ValLevel) && ValLevel != _baseLevel
                && _levelIdsByName.TryGetValue(ValLevel, out var newLevelId))
                request.NewLevelId = newLevelId;

            // Offsets are converted from mm to feet; only ship the edit when the
            // value actually moved.
            if (Math.Abs(BaseOffsetMm - _baseBaseOffsetMm) > 0.001)
                request.NewBaseOffset = (BaseOffsetMm * 0.0032808398950131233)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Like the base offset above, a change of 0.001 mm or less counts as unchanged. The
            // factor converts millimetres to feet, and the invariant culture keeps "." as the
            // decimal separator. For example, 100 mm becomes about 0.328084.
            if (Math.Abs(TopOffsetMm - _baseTopOffsetMm) > 0.001)
                request.NewTopOffset = (TopOffsetMm * 0.0032808398950131233)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Skipping the IFC class when the user didn't change it preserves the
            // existing value (rather than blanking it on commit).
            if (!_ifcClassIsUnset && ValIfcClass != _baseIfcClass)
                request.NewIfcClass = ValIfcClass;

            // Only dirty, writable rows are forwarded.
            foreach (var p in _instanceLengthParams)
            {
                // Read-only rows are skipped even when dirty. The dictionary is created only when
                // the first row qualifies, so it stays null when none does. Entries are keyed by
                // parameter id, so each parameter appears once.
                if (!p.IsReadOnly && p.IsDirty)
                {
                    request.InstanceLengthEditsInFeet ??= new Dictionary<long, double>();
                    // RawValue is treated as millimetres and converted to feet with the same
                    // factor as the offsets.
                    request.InstanceLengthEditsInFeet[p.ParameterId] = p.RawValue * 0.0032808398950131233;
                }
            }
            foreach (var p in _typeLengthParams)
            {
                if (!p.IsReadOnly && p.IsDirty)
                {
                    request.TypeLengthEditsInFeet ??= new Dictionary<long, double>();
                    request.TypeLengthEditsInFeet[p.ParameterId] = p.RawValue * 0.0032808398950131233;
                }
            }

            // When HasAnyEdit reports nothing, null is returned and the caller sends no request.
            return request.HasAnyEdit ? request : null;
        }

        #endregion

        #region Selection / Empty State

        /// <summary>
        /// Called when a confirmed-edit response arrives from the Revit thread.
        /// Repopulates from the authoritative resolution.
        /// Ignored when a newer edit was dispatched or the selection has changed.
        /// </summary>
        public void OnEntityEditConfirmed(SelectionResolution resolution, long editSequence)
        {
            // Discard if a newer edit has already been dispatched after this one.
            if (editSequence < _editSequenceCounter) return;
            // An equal sequence means this reply is for the latest edit. For example, edits 1 and
            // 2 go out and the reply to 1 arrives after the counter has reached 2, so it is
            // dropped and the panel waits for reply 2. A response without Info is ignored as well.
            if (resolution.Info == null) return;
            // Discard stale responses for elements that are no longer selected.
            if (!_selectedElementIds.SequenceEqual(resolution.SelectedElementIds)) return;
            // Repopulating also captures new baselines, so the confirmed values become the
            // reference for later diffs.
            PopulateEntityInfo(resolution.Info);
        }

        public void UpdateSelection(long? categoryId, List<long> selectedElementIds, ElementInfoModel? info)
        {
            // A null info means there is nothing to show. The category and id arguments are
            // ignored in that case.
            if (info == null)
            {
                ShowEmptyState();
                return;
            }

            // The ids are stored before populating because the commands and later commits read
            // them.
            _selectedElementIds = selectedElementIds;
            HasSelection = true;
            _currentElementId = _selectedElementIds.Count > 0 ? _selectedElementIds[0] : null;
            _currentCategoryId = categoryId;
            PopulateEntityInfo(info);

            // Materials are requested for the first selected element, or for -1 when the id list
            // is empty.
            SelectionMaterialsFetchRequested?.Invoke(_selectedElementIds.Count > 0 ? _selectedElementIds[0] : -1);
        }

        /// <summary>Clears selection identifiers and shows the empty-state layout.</summary>
        public void ShowEmptyState()
        {
            // Only identifiers and flags are reset. Row values and baselines from the last
            // selection stay in place, but with no ids BuildEditRequest returns null, so they
            // cannot be sent.
            HasSelection = false;
            _currentElementId = null;
            _currentCategoryId = null;
            _selectedElementIds.Clear();
            IsMultiSelection = false;
            IsMultiCategory = false;
            EmptyStateMaterialsResetRequested?.Invoke();
        }

        #endregion

        #region Populate From ElementInfoModel

        private void PopulateEntityInfo(ElementInfoModel info)
        {
            // The flag is cleared in finally, so an exception while populating cannot leave every
            // later commit blocked.
            _isPopulating = true;
            try
            {
                PopulateEntityInfoCore(info);
                // Baselines are captured after the core populate, including any dropdown defaults
                // it picked, so those defaults do not count as user changes.
                CaptureEditBaselines();
            }
            finally
            {
                _isPopulating = false;
            }
        }

        /// <summary>
        /// Snapshot the just-rendered values as the diff baseline. Any later
        /// <see cref="BuildEditRequest"/> call compares the current field values
        /// against this snapshot, so unchanged fields naturally drop out of the
        /// outgoing edit and only genuine user changes are forwarded to Revit.
        /// </summary>
        private void CaptureEditBaselines()
        {
            _baseFamily = ValFamily;
            _baseType = ValType;
            _baseCategory = ValCategory;
            _baseLevel = ValLevel;
            _basePhase = ValPhase;
            _baseIfcClass = ValIfcClass;
            _baseBaseOffsetMm = BaseOffsetMm;
            _baseTopOffsetMm = TopOffsetMm;
        }

        private void PopulateEntityInfoCore(ElementInfoModel info)
        {
            // ── Header ──
            IsMultiSelection = info.IsMultiSelection;
            // The selection flags are set first; the header text below and the CanEdit properties
            // depend on them.
            IsMultiCategory = info.IsMultiCategory;
            // The empty-category state applies only to single-category selections.
            IsCategoryEmpty = !info.IsMultiCategory && string.IsNullOrWhiteSpace(info.Category);

            if (info.IsMultiCategory)
            {
                CategoryBackground = s_multiCategoryBackground;
                CategoryForeground = s_multiCategoryForeground;
                // Multi-category selections get a fixed grey badge with "#" instead of an initial.
                CategoryInitial = "#";
            }
            else
            {
                var (bg, fg) = GetCategoryColors(info.Category);
                CategoryBackground = bg;
                CategoryForeground = fg;
                // The initial is the first character after stripping angle brackets, upper-cased.
                // For example, "<Room Separation>" gives "R" and "walls" gives "W".
                CategoryInitial = !string.IsNullOrWhiteSpace(info.Category)
                    ? info.Category.TrimStart('<').TrimEnd('>')[0].ToString().ToUpperInvariant()
                    : "?";
            }

            // In multi-category mode the header shows only the count, and the type header uses a
            // generic label in place of the family name.
            ValSelectionHeader = info.IsMultiCategory
                ? UiStrings.EntityInfoSelectionCountMultiCategory(info.SelectionCount)
                : UiStrings.EntityInfoSelectionCount(info.Category, info.SelectionCount);

            ValTypeHeader = info.IsMultiSelection
                ? UiStrings.EntityInfoTypeHeaderSelected(
                    info.IsMultiCategory ? UiStrings.EntityInfoMultipleCategories : info.FamilyName,
                    info.SelectionCount)
                : UiStrings.EntityInfoTypeHeaderSingle(info.FamilyName);

            // ── Rows ──
            ValCategory = info.Category;
            ValFamily = info.FamilyName;
            ValType = info.TypeName;
            ValLevel = info.Level;
            // Empty offset texts show the localized "none" string. The numeric millimetre values
            // set below are stored separately, and those are what BuildEditRequest compares.
            ValBaseOffset = string.IsNullOrEmpty(info.BaseOffset) ? UiStrings.EntityInfoNone : info.BaseOffset;
            ValTopOffset  = string.IsNullOrEmpty(info.TopOffset)  ? UiStrings.EntityInfoNone : info.TopOffset;
            ValPhase = info.PhaseCreated;
            ValIfcGuid = string.IsNullOrEmpty(info.IfcGuid) ? UiStrings.EntityInfoNotSet : info.IfcGuid;
            // This assignment clears _ifcClassIsUnset through the ValIfcClass setter, so the flag
            // must be set on the next line, after it.
            ValIfcClass = string.IsNullOrEmpty(info.IfcClass) ? UiStrings.EntityInfoNotSet : info.IfcClass;
            _ifcClassIsUnset = string.IsNullOrEmpty(info.IfcClass);
            IsSystemFamily = info.IsSystemFamily;
            BaseOffsetMm = info.BaseOffsetMm;
            TopOffsetMm = info.TopOffsetMm;

            // Phase dropdown — names mapped to their phase ids.
            _phaseIdsByName.Clear();
            // If two phases share a name, the dropdown lists both but the map keeps the id of the
            // later one.
            var phaseOptionsList = new ObservableCollection<string>();
            foreach (var (phaseName, phaseId) in info.AvailablePhases)
            {
                phaseOptionsList.Add(phaseName);
                _phaseIdsByName[phaseName] = phaseId;
            }
            AvailablePhases = phaseOptionsList;
            // For a single selection whose phase is not among the options, the first phase is
            // shown instead. Multi-selections keep the value as received.
            if (!info.IsMultiSelection && !_phaseIdsByName.ContainsKey(ValPhase) && phaseOptionsList.Count > 0)
                ValPhase = phaseOptionsList[0];

            // Category dropdown (data-bound in XAML)
            AvailableCategories = new ObservableCollection<string>(info.AvailableCategories);

            // Level dropdown — names mapped to their level ids.
            _levelIdsByName.Clear();
            var levelOptions = new ObservableCollection<string>();
            foreach (var (name, levelId) in info.AvailableLevels)
            {
                levelOptions.Add(name);
                _levelIdsByName[name] = levelId;
            }
            AvailableLevels = levelOptions;
            // The level default is narrower than the phase default. It applies only when the level
            // is empty, so a named level missing from the list is kept.
            if (!info.IsMultiSelection && !_levelIdsByName.ContainsKey(ValLevel) && levelOptions.Count > 0 && string.IsNullOrEmpty(ValLevel))
                ValLevel = levelOptions[0];

            // Dynamic length parameters
            var instanceParams = new ObservableCollection<LengthParamRowViewModel>();
            // Each row gets ApplyEntityEdits as its commit callback, so a row commit runs the same
            // diff-and-send path as the main fields.
            foreach (var p in info.InstanceLengthParams)
                instanceParams.Add(new LengthParamRowViewModel(p.Name, p.ParameterId, p.ValueMm, p.IsReadOnly, ApplyEntityEdits));
            InstanceLengthParams = instanceParams;
            OnPropertyChanged(nameof(HasInstanceLengthParams));

            var typeParams = new ObservableCollection<LengthParamRowViewModel>();
            foreach (var p in info.TypeLengthParams)
                typeParams.Add(new LengthParamRowViewModel(p.Name, p.ParameterId, p.ValueMm, p.IsReadOnly, ApplyEntityEdits));
            TypeLengthParams = typeParams;
            OnPropertyChanged(nameof(HasTypeLengthParams));
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Freezing makes a WPF brush immutable and usable from any thread.
        /// </summary>
        private static SolidColorBrush CreateFrozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private (SolidColorBrush bg, SolidColorBrush fg) GetCategoryColors(string? categoryName)
        {
            // Null or empty names share the grey brushes and are never cached.
            if (string.IsNullOrEmpty(categoryName))
                return (s_emptyCategoryBackground, s_emptyCategoryForeground);
            if (_categoryColorCache.TryGetValue(categoryName, out var cached))
                return cached;
            // The hash's decimal digits pick the channels: red and green in 80 to 179, blue in 100
            // to 199. For example, hash 1234567 gives r = 80+67 = 147, g = 80+45 = 125, b = 100+23
            // = 123. Weighted brightness is (0.299·147 + 0.587·125 + 0.114·123) / 255 ≈ 0.515,
            // which is above 0.5, so the text is dark grey (30) rather than white.
            var hash = GetStableHash(categoryName);
            byte r = (byte)(80 + hash % 100);
            byte g = (byte)(80 + hash / 100 % 100);
            byte b = (byte)(100 + hash / 10000 % 100);
            byte textVal = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0 > 0.5 ? (byte)30 : (byte)255;
            var result = (
                CreateFrozen(Color.FromRgb(r, g, b)),
                CreateFrozen(Color.FromRgb(textVal, textVal, textVal))
            );
            _categoryColorCache[categoryName] = result;
            return result;
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 characters. The unchecked block lets the multiply
        /// wrap, and masking the top bit keeps the result non-negative. The value depends only on
        /// the characters, so a category name always maps to the same colour.
        /// </summary>
        internal static int GetStableHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in value)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        #endregion
    }

    /// <summary>
    /// Represents a family type entry shown in the inline TreeView dropdown.
    /// </summary>
    public sealed class FamilyTypeItem
    {
        /// <summary>
        /// Plain data carrier filled through init-only properties. OnFamilyTypesFetched wraps each
        /// instance in a FamilyTypeItemViewModel for display.
        /// </summary>
        public string FamilyName { get; init; } = "";
        public string TypeName { get; init; } = "";
        public long SymbolId { get; init; }
        public byte[]? PreviewBytes { get; init; }

        public FamilyTypeItem()
        {
        }
    }
}
