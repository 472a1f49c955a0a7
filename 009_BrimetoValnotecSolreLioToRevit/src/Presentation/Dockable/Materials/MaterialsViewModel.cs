/*
 * Backs the materials panel. It keeps a swatch list for the whole model or for one scoped element,
 * holds the selected material's editable fields for the identity, graphics, physical, thermal and
 * appearance categories, and turns those fields into edit requests for an IMaterialsService.
 * FetchMaterialsForElement asks the service for materials, and the host answers through
 * OnAllMaterialsLoaded, which rebuilds the swatches and picks a selection. Selecting a swatch
 * calls RequestMaterialDetail; OnMaterialDetailLoaded then fills every field and raises
 * MaterialDetailLoaded for the nested AppearanceViewModel. Edits leave as MaterialEditRequest
 * objects, and OnMaterialEditConfirmed patches the selected row. Calls that need the service are
 * skipped until InitializeServices has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Each backing field is written through SetProperty. Several setters also raise change
/// notifications for computed properties that have no backing field, such as IsMetalClass or
/// ShowMechanicalRows, so the bindings on those computed values refresh too.
/// </summary>
public class MaterialsViewModel : ViewModelBase
{
    /// <summary>
    /// Created once with the view model and never replaced. WireAppearance hooks it to this
    /// instance's detail event and selection, so swapping it out would leave the new instance
    /// unwired.
    /// </summary>
    public AppearanceViewModel Appearance { get; } = new();
    /// <summary>
    /// Stays null until InitializeServices runs. Every method that reaches the host checks it or
    /// uses the null-conditional operator, so early calls do nothing instead of throwing.
    /// </summary>
    private IMaterialsService? _materialsService;
    private bool _isEditTabActive;
    private bool _isListViewMode;
    private bool _isSpherePreviewMode;
    private MaterialCategory _activeMaterialCategory;

    private bool _hasPhysicalProperties;
    /// <summary>
    /// The flag comes from the loaded detail's HasPhysicalAsset. Its setter can move the active
    /// category, so the view never stays on a Physical page for a material that has no physical
    /// asset.
    /// </summary>
    public bool HasPhysicalProperties
    {
        get => _hasPhysicalProperties;
        private set
        {
            // LeaveCategoryIfUnavailable runs only when SetProperty reports a change. Setting the
            // flag to the value it already has does not re-check the category.
            if (SetProperty(ref _hasPhysicalProperties, value))
                LeaveCategoryIfUnavailable();
        }
    }

    private bool _hasThermalProperties;
    public bool HasThermalProperties
    {
        get => _hasThermalProperties;
        private set
        {
            // Does the same for the thermal flag. When a material without a thermal asset is
            // loaded while the Thermal category is showing, this setter sends the view back to
            // Identity.
            if (SetProperty(ref _hasThermalProperties, value))
                LeaveCategoryIfUnavailable();
        }
    }

    /// <summary>
    /// For example, ActiveMaterialCategory is Thermal and the new detail has HasThermalAsset false.
    /// HasThermalProperties changes to false, the second condition holds, and the category becomes
    /// Identity. The Identity assignment then runs the ActiveMaterialCategory setter, which
    /// refreshes CanApplyMaterialEdits and the apply command.
    /// </summary>
    private void LeaveCategoryIfUnavailable()
    {
        if ((ActiveMaterialCategory == MaterialCategory.Physical && !HasPhysicalProperties) ||
            (ActiveMaterialCategory == MaterialCategory.Thermal && !HasThermalProperties))
        {
            ActiveMaterialCategory = MaterialCategory.Identity;
        }
    }
    private int _transparency;
    private int _shininess;
    private int _smoothness;
    private bool _useRenderAppearance;
    /// <summary>
    /// Remembers the last name sent in a rename request, so the same name is not sent twice while
    /// no confirmation has arrived. It is cleared when another swatch is selected and when the
    /// selection details are cleared.
    /// </summary>
    private string? _lastRequestedName;
    private bool _editConcreteLightweight;
    private bool _editThermallyTreated;
    private bool _hasMechanicalProperties;
    private bool _hasPhysicalKeywords;
    private bool _hasPhysicalSubclass;
    /// <summary>
    /// The currently selected row. It is read by CanApplyMaterialEdits, by both edit paths, and
    /// through the resolver that WireAppearance gives to the Appearance view model.
    /// </summary>
    private MaterialSwatchViewModel? _selectedSwatch;
    private MaterialDetailModel? _currentMaterialDetail;
    private bool _hasThermalKeywords;
    private bool _hasThermalSubclass;
    private bool _editTransmitsLight;

    /// <summary>
    /// The commands are created first so every ICommand property is set before the view binds to
    /// them. WireAppearance then subscribes the Appearance view model before any detail can arrive.
    /// </summary>
    public MaterialsViewModel()
    {
        InitializeCommands();
        WireAppearance();
    }

    /// <summary>
    /// Raised at the end of OnMaterialDetailLoaded, after every field on this view model and the
    /// selected swatch reflect the new detail. Subscribers therefore see a consistent state.
    /// </summary>
    public event Action<MaterialDetailModel>? MaterialDetailLoaded;

    private void WireAppearance()
    {
        // Appearance fills its own fields from each accepted detail. Stale details rejected by
        // OnMaterialDetailLoaded never reach it.
        MaterialDetailLoaded += Appearance.PopulateFromMaterialDetail;
        // The lambda reads SelectedSwatch each time it is called, so Appearance always sees the
        // current selection rather than the one present at wiring time.
        Appearance.SetSelectedSwatchResolver(() => SelectedSwatch);
    }

    /// <summary>
    /// Counts the filtered Swatches, not the master list. With 40 materials and a search that
    /// matches 3, the count is 3. The Swatches setter raises change notifications for this value
    /// and the two below it.
    /// </summary>
    public int MaterialMatchCount => Swatches.Count;
    public string MaterialMatchCountText => UiStrings.MaterialsMatchCount(MaterialMatchCount);
    public bool HasNoMaterials => Swatches.Count == 0;

    /// <summary>
    /// Custom is the only category treated as read-only. It is also missing from
    /// CanApplyMaterialEdits, so the apply command stays disabled while that category is active.
    /// </summary>
    public bool IsReadOnlyMaterialCategory => ActiveMaterialCategory == MaterialCategory.Custom;

    public MaterialCategory ActiveMaterialCategory
    {
        get => _activeMaterialCategory;
        set
        {
            // The extra notifications run only on a real change. RaiseCanExecuteChanged makes
            // bound buttons query CanApplyMaterialEdits again, because the allowed categories
            // decide whether the command can run.
            if (SetProperty(ref _activeMaterialCategory, value))
            {
                OnPropertyChanged(nameof(CanApplyMaterialEdits));
                OnPropertyChanged(nameof(IsReadOnlyMaterialCategory));
                (ApplyMaterialEditsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Needs a selected swatch and one of the five editable categories. Any other category, such as
    /// Custom, yields false. The value is recomputed on each read and has no backing field.
    /// </summary>
    public bool CanApplyMaterialEdits =>
        SelectedSwatch != null &&
        (ActiveMaterialCategory == MaterialCategory.Identity ||
         ActiveMaterialCategory == MaterialCategory.Graphics ||
         ActiveMaterialCategory == MaterialCategory.Physical ||
         ActiveMaterialCategory == MaterialCategory.Thermal ||
         ActiveMaterialCategory == MaterialCategory.Appearance);

    // ===== COMMANDS =====

    public System.Windows.Input.ICommand ApplyMaterialEditsCommand { get; private set; } = null!;
    /// <summary>
    /// Each command property is assigned in InitializeCommands. The null-forgiving initialisers
    /// only satisfy nullable analysis until the constructor runs.
    /// </summary>
    public System.Windows.Input.ICommand SwitchTabCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand SelectSwatchCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand OpenMaterialManagerCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand MapMaterialCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand ToggleListViewCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand TogglePreviewModeCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand RefreshMaterialsCommand { get; private set; } = null!;

    /// <summary>
    /// Builds one request that carries only the active category's section and that section's
    /// fields, then hands it to the service. The Appearance category is delegated to the nested
    /// view model instead of producing a request here.
    /// </summary>
    private void ApplyMaterialEdits()
    {
        // This branch runs before the service and selection checks, so appearance edits depend
        // only on AppearanceViewModel.ApplyAppearanceEdits and its own state.
        if (ActiveMaterialCategory == MaterialCategory.Appearance)
        {
            Appearance.ApplyAppearanceEdits();
            return;
        }

        // Without a service or a selection there is nothing to address. The method returns quietly
        // rather than building a request with no MaterialId.
        if (_materialsService == null || SelectedSwatch == null)
            return;

        // Every section shares the MaterialId. The switch below sets Section and only that
        // section's New* fields, so fields from other sections keep their defaults on the request.
        var request = new MaterialEditRequest { MaterialId = SelectedSwatch.MaterialId };

        switch (ActiveMaterialCategory)
        {
            case MaterialCategory.Identity:
                request.Section = MaterialEditSection.Identity;
                // The text fields are trimmed before they are sent, so an entry of "  Oak veneer "
                // is sent as "Oak veneer". The numeric fields stay strings here and are sent as
                // the user typed them, minus surrounding spaces.
                request.NewDescription = EditDescription.Trim();
                request.NewMaterialClass = EditMaterialClass.Trim();
                request.NewComments = EditComments.Trim();
                request.NewManufacturer = EditManufacturer.Trim();
                request.NewModel = EditModel.Trim();
                request.NewCost = EditCost.Trim();
                request.NewUrl = EditUrl.Trim();
                request.NewKeynote = EditKeynote.Trim();
                request.NewMark = EditMark.Trim();
                break;
            case MaterialCategory.Graphics:
                // Colours are split into separate R, G and B channels for the request. Each of the
                // four pattern slots sends its id alongside its colour; a pattern id of -1 is the
                // value the reset path pairs with the "none" pattern label.
                request.Section = MaterialEditSection.Graphics;
                request.NewUseRenderAppearance = UseRenderAppearance;
                request.NewColorR = SelectedColor.R;
                request.NewColorG = SelectedColor.G;
                request.NewColorB = SelectedColor.B;
                request.NewTransparency = Transparency;
                request.NewShininess = Shininess;
                request.NewSmoothness = Smoothness;
                request.NewSurfaceFgPatternId = SurfaceFgPatternId;
                request.NewSurfaceFgColorR = SurfaceFgColor.R;
                request.NewSurfaceFgColorG = SurfaceFgColor.G;
                request.NewSurfaceFgColorB = SurfaceFgColor.B;
                request.NewSurfaceBgPatternId = SurfaceBgPatternId;
                request.NewSurfaceBgColorR = SurfaceBgColor.R;
                request.NewSurfaceBgColorG = SurfaceBgColor.G;
                request.NewSurfaceBgColorB = SurfaceBgColor.B;
                request.NewCutFgPatternId = CutFgPatternId;
                request.NewCutFgColorR = CutFgColor.R;
                request.NewCutFgColorG = CutFgColor.G;
                request.NewCutFgColorB = CutFgColor.B;
                request.NewCutBgPatternId = CutBgPatternId;
                request.NewCutBgColorR = CutBgColor.R;
                request.NewCutBgColorG = CutBgColor.G;
                request.NewCutBgColorB = CutBgColor.B;
                break;
            case MaterialCategory.Physical:
                // Sends the base physical fields every time, then adds field groups by flag. For
                // example, with PhysicalType "Wood", mechanical properties present and
                // PhysicalBehavior "TransverseIsotropic", it sends the single E, ν and G values
                // but no Y/Z values, then yield and tensile strength and the wood fields, and no
                // thermally-treated flag.
                request.Section = MaterialEditSection.Physical;
                request.NewPhysicalName = EditPhysicalName.Trim();
                request.NewPhysicalDescription = EditPhysicalDescription.Trim();
                request.NewPhysicalKeywords = EditPhysicalKeywords.Trim();
                request.NewPhysicalSubclass = EditPhysicalSubclass.Trim();
                request.NewPhysicalDensity = EditPhysicalDensity.Trim();
                request.NewPhysicalThermalExpansionCoeff = EditPhysicalThermalExpansionCoeff.Trim();
                request.NewPhysicalSource = EditPhysicalSource.Trim();
                request.NewPhysicalSourceUrl = EditPhysicalSourceUrl.Trim();

                // Whether the mechanical values are sent depends on HasMechanicalProperties alone.
                // ShowMechanicalRows, which also hides these rows for fluids, is not consulted
                // here.
                if (HasMechanicalProperties)
                {
                    request.NewYoungModulus = EditYoungModulus.Trim();
                    request.NewPoissonRatio = EditPoissonRatio.Trim();
                    request.NewShearModulus = EditShearModulus.Trim();
                    // TripleRowsEditable is true only for Orthotropic. TransverseIsotropic
                    // materials show the triple rows but do not send their Y/Z values.
                    if (TripleRowsEditable)
                    {
                        request.NewYoungModulusY = EditYoungModulusY.Trim();
                        request.NewYoungModulusZ = EditYoungModulusZ.Trim();
                        request.NewPoissonRatioY = EditPoissonRatioY.Trim();
                        request.NewPoissonRatioZ = EditPoissonRatioZ.Trim();
                        request.NewShearModulusY = EditShearModulusY.Trim();
                        request.NewShearModulusZ = EditShearModulusZ.Trim();
                        request.NewPhysicalThermalExpansionCoeffY = EditThermalExpansionCoeffY.Trim();
                        request.NewPhysicalThermalExpansionCoeffZ = EditThermalExpansionCoeffZ.Trim();
                    }
                }

                // Yield and tensile strength are shared by metal and wood. Only one of
                // IsMetalClass, IsWoodClass and IsConcreteClass can be true at a time, because all
                // three compare the same PhysicalType string.
                if (IsMetalClass || IsWoodClass)
                {
                    request.NewYieldStrength = EditYieldStrength.Trim();
                    request.NewTensileStrength = EditTensileStrength.Trim();
                }

                if (IsMetalClass)
                {
                    request.NewThermallyTreated = EditThermallyTreated;
                }

                if (IsWoodClass)
                {
                    request.NewWoodSpecies = EditWoodSpecies.Trim();
                    request.NewWoodGrade = EditWoodGrade.Trim();
                    request.NewWoodBending = EditWoodBending.Trim();
                    request.NewWoodCompressionParallel = EditWoodCompressionParallel.Trim();
                    request.NewWoodCompressionPerpendicular = EditWoodCompressionPerpendicular.Trim();
                    request.NewWoodShearParallel = EditWoodShearParallel.Trim();
                    request.NewWoodTensionParallel = EditWoodTensionParallel.Trim();
                    request.NewWoodTensionPerpendicular = EditWoodTensionPerpendicular.Trim();
                    request.NewWoodAverageModulus = EditWoodAverageModulus.Trim();
                }

                if (IsConcreteClass)
                {
                    request.NewConcreteCompression = EditConcreteCompression.Trim();
                    request.NewConcreteShearStrengthReduction = EditConcreteShearStrengthReduction.Trim();
                    request.NewConcreteBendingReinforcement = EditConcreteBendingReinforcement.Trim();
                    request.NewConcreteShearReinforcement = EditConcreteShearReinforcement.Trim();
                    request.NewConcreteLightweight = EditConcreteLightweight;
                }
                break;
            case MaterialCategory.Thermal:
                // The gas, solid and liquid blocks below exclude one another, since they test a
                // single ThermalType string. A type outside those three sends only the common
                // thermal fields.
                request.Section = MaterialEditSection.Thermal;
                request.NewThermalName = EditThermalName.Trim();
                request.NewThermalDescription = EditThermalDescription.Trim();
                request.NewThermalKeywords = EditThermalKeywords.Trim();
                request.NewThermalSubclass = EditThermalSubclass.Trim();
                request.NewThermalSource = EditThermalSource.Trim();
                request.NewThermalSourceUrl = EditThermalSourceUrl.Trim();
                request.NewThermalConductivity = EditThermalConductivity.Trim();
                request.NewSpecificHeat = EditSpecificHeat.Trim();
                request.NewThermalDensity = EditThermalDensity.Trim();
                request.NewEmissivity = EditEmissivity.Trim();

                if (IsThermalGas)
                {
                    request.NewGasViscosity = EditGasViscosity.Trim();
                    request.NewCompressibility = EditCompressibility.Trim();
                }
                if (IsThermalSolid)
                {
                    request.NewTransmitsLight = EditTransmitsLight;
                    request.NewPermeability = EditPermeability.Trim();
                    request.NewPorosity = EditPorosity.Trim();
                    request.NewReflectivity = EditReflectivity.Trim();
                    request.NewElectricalResistivity = EditElectricalResistivity.Trim();
                }
                if (IsThermalLiquid)
                {
                    request.NewLiquidViscosity = EditLiquidViscosity.Trim();
                    request.NewVaporPressure = EditVaporPressure.Trim();
                    request.NewSpecificHeatOfVaporization = EditSpecificHeatOfVaporization.Trim();
                }
                break;
            // Any category without a case here, such as Custom, sends no request at all.
            default:
                return;
        }

        // The request is only queued with the service here. The selected row is updated later,
        // when the host answers through OnMaterialEditConfirmed or a fresh detail load.
        _materialsService.RequestMaterialEdit(request);
    }

    private void InitializeCommands()
    {
        ApplyMaterialEditsCommand = new RelayCommand(_ => ApplyMaterialEdits(), _ => CanApplyMaterialEdits);
        // Any parameter other than the string "Edit", including null, selects the non-edit tab.
        SwitchTabCommand = new RelayCommand(p => IsEditTabActive = p is string s && s == "Edit");
        // Parameters that are not swatch view models are ignored, so a stray binding value cannot
        // clear the selection.
        SelectSwatchCommand = new RelayCommand(p => { if (p is MaterialSwatchViewModel s) SelectedSwatch = s; });
        OpenMaterialManagerCommand = new RelayCommand(_ => _materialsService?.RequestOpenMaterialManager());
        // Maps the clicked swatch's material, not necessarily the selected one. The command is
        // enabled only while the panel is scoped to an element, via CanMapMaterials.
        MapMaterialCommand = new RelayCommand(p => { if (p is MaterialSwatchViewModel s) _materialsService?.RequestMapMaterials(s.MaterialId); }, _ => CanMapMaterials);
        ToggleListViewCommand = new RelayCommand(_ => IsListViewMode = !IsListViewMode);
        TogglePreviewModeCommand = new RelayCommand(_ => IsSpherePreviewMode = !IsSpherePreviewMode);
        // Refreshing passes -1, so it also drops any element scope and disables
        // MapMaterialCommand.
        RefreshMaterialsCommand = new RelayCommand(_ => FetchMaterialsForElement(-1));
        // The command parameter names the colour slot. Anything that is not a string becomes null,
        // and OnGraphicsColorRequested then falls back to the main colour.
        GraphicsColorCommand = new RelayCommand(p => OnGraphicsColorRequested(p as string));
    }

    /// <summary>
    /// Reset the panel to a "no selection" state — clears the scoped element,
    /// drops the swatch list, and re-requests the unscoped materials list.
    /// </summary>
    public void ResetForEmptyState()
    {
        // The clearing work runs only when an element scope is active, so repeated resets in the
        // unscoped state skip it. The unscoped list is still requested again below in both cases.
        if (ScopedElementId != -1)
        {
            // The selection is cleared first, so its setter runs ClearSelectionDetails while the
            // old lists still exist. The lists are then replaced with empty ones, and the Swatches
            // setter refreshes the count and empty-state bindings.
            SelectedSwatch = null;
            _allSwatches = new System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel>();
            Swatches = new System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel>();
            IsEditTabActive = false;
            ClearSelectionDetails();
            ScopedElementId = -1;
        }

        if (_materialsService != null)
        {
            // Asks for the unscoped list once the service exists. FetchMaterialsForElement also
            // keeps ScopedElementId at -1.
            FetchMaterialsForElement(-1);
        }
    }

    /// <summary>
    /// Wires the only link to the host. Nothing here requests data on its own; callers must follow
    /// with FetchMaterialsForElement or ResetForEmptyState to fill the list.
    /// </summary>
    public void InitializeServices(IMaterialsService materialsService)
    {
        _materialsService = materialsService;
    }

    // ===== NEW PROPERTIES =====

    public bool IsEditTabActive
    {
        get => _isEditTabActive;
        set => SetProperty(ref _isEditTabActive, value);
    }

    public bool IsListViewMode
    {
        get => _isListViewMode;
        set => SetProperty(ref _isListViewMode, value);
    }

    public bool IsSpherePreviewMode
    {
        get => _isSpherePreviewMode;
        set => SetProperty(ref _isSpherePreviewMode, value);
    }

    // Graphics Tab

    private Color _selectedColor = Colors.White;
    public Color SelectedColor
    {
        get => _selectedColor;
        set => SetProperty(ref _selectedColor, value);
    }

    public int Transparency
    {
        get => _transparency;
        set => SetProperty(ref _transparency, value);
    }

    public int Shininess
    {
        get => _shininess;
        set => SetProperty(ref _shininess, value);
    }

    public int Smoothness
    {
        get => _smoothness;
        set => SetProperty(ref _smoothness, value);
    }

    public bool UseRenderAppearance
    {
        get => _useRenderAppearance;
        set => SetProperty(ref _useRenderAppearance, value);
    }

    private string _surfaceFgPatternName = UiStrings.MaterialsPatternNone;
    public string SurfaceFgPatternName
    {
        get => _surfaceFgPatternName;
        set => SetProperty(ref _surfaceFgPatternName, value);
    }

    private Color _surfaceFgColor = Colors.Black;
    public Color SurfaceFgColor
    {
        get => _surfaceFgColor;
        set => SetProperty(ref _surfaceFgColor, value);
    }

    private string _surfaceBgPatternName = UiStrings.MaterialsPatternNone;
    public string SurfaceBgPatternName
    {
        get => _surfaceBgPatternName;
        set => SetProperty(ref _surfaceBgPatternName, value);
    }

    private Color _surfaceBgColor = Colors.Black;
    public Color SurfaceBgColor
    {
        get => _surfaceBgColor;
        set => SetProperty(ref _surfaceBgColor, value);
    }

    private string _cutFgPatternName = UiStrings.MaterialsPatternNone;
    public string CutFgPatternName
    {
        get => _cutFgPatternName;
        set => SetProperty(ref _cutFgPatternName, value);
    }

    private Color _cutFgColor = Colors.Black;
    public Color CutFgColor
    {
        get => _cutFgColor;
        set => SetProperty(ref _cutFgColor, value);
    }

    private string _cutBgPatternName = UiStrings.MaterialsPatternNone;
    public string CutBgPatternName
    {
        get => _cutBgPatternName;
        set => SetProperty(ref _cutBgPatternName, value);
    }

    private Color _cutBgColor = Colors.Black;
    public Color CutBgColor
    {
        get => _cutBgColor;
        set => SetProperty(ref _cutBgColor, value);
    }

    private long _surfaceFgPatternId = -1L;
    public long SurfaceFgPatternId
    {
        get => _surfaceFgPatternId;
        set => SetProperty(ref _surfaceFgPatternId, value);
    }

    private long _surfaceBgPatternId = -1L;
    public long SurfaceBgPatternId
    {
        get => _surfaceBgPatternId;
        set => SetProperty(ref _surfaceBgPatternId, value);
    }

    private long _cutFgPatternId = -1L;
    public long CutFgPatternId
    {
        get => _cutFgPatternId;
        set => SetProperty(ref _cutFgPatternId, value);
    }

    private long _cutBgPatternId = -1L;
    public long CutBgPatternId
    {
        get => _cutBgPatternId;
        set => SetProperty(ref _cutBgPatternId, value);
    }

    /// <summary>
    /// Carries the slot tag and its current colour. A picker is expected to answer through
    /// SetGraphicsColor with the same tag.
    /// </summary>
    public event Action<string, Color>? ColorPickerRequested;

    public System.Windows.Input.ICommand GraphicsColorCommand { get; private set; } = null!;

    private void OnGraphicsColorRequested(string? tag)
    {
        // A null tag becomes "Main". That tag matches no named slot, so GetGraphicsColor and
        // SetGraphicsColor both fall through to SelectedColor.
        tag ??= "Main";
        ColorPickerRequested?.Invoke(tag, GetGraphicsColor(tag));
    }

    /// <summary>
    /// Maps a slot tag to its colour. Any unknown tag, "Main" included, returns the main
    /// SelectedColor. For example, "CutBg" returns CutBgColor and "Surface" returns SelectedColor.
    /// </summary>
    public Color GetGraphicsColor(string tag) => tag switch
    {
        "SurfaceFg" => SurfaceFgColor,
        "SurfaceBg" => SurfaceBgColor,
        "CutFg" => CutFgColor,
        "CutBg" => CutBgColor,
        _ => SelectedColor,
    };

    /// <summary>
    /// Stores a picked colour, then applies it at once. Unlike SetGraphicsPattern, an unknown tag
    /// is not rejected: it overwrites SelectedColor.
    /// </summary>
    public void SetGraphicsColor(string tag, Color color)
    {
        switch (tag)
        {
            case "SurfaceFg": SurfaceFgColor = color; break;
            case "SurfaceBg": SurfaceBgColor = color; break;
            case "CutFg": CutFgColor = color; break;
            case "CutBg": CutBgColor = color; break;
            default: SelectedColor = color; break;
        }

        // The request goes through the command so that CanApplyMaterialEdits still gates it. The
        // section that is sent follows ActiveMaterialCategory, not the tag, so a colour picked
        // while the Graphics category is active sends the full graphics section.
        if (ApplyMaterialEditsCommand.CanExecute(null))
            ApplyMaterialEditsCommand.Execute(null);
    }

    /// <summary>
    /// Stores both the pattern id and its display name for one of the four slots, then applies
    /// through the same command path as colours.
    /// </summary>
    public void SetGraphicsPattern(string tag, long patternId, string patternName)
    {
        switch (tag)
        {
            case "SurfaceFg":
                SurfaceFgPatternId = patternId;
                SurfaceFgPatternName = patternName;
                break;
            case "SurfaceBg":
                SurfaceBgPatternId = patternId;
                SurfaceBgPatternName = patternName;
                break;
            case "CutFg":
                CutFgPatternId = patternId;
                CutFgPatternName = patternName;
                break;
            case "CutBg":
                CutBgPatternId = patternId;
                CutBgPatternName = patternName;
                break;
            // Unknown tags return before anything is applied, so no request is sent for them.
            default:
                return;
        }
        if (ApplyMaterialEditsCommand.CanExecute(null))
            ApplyMaterialEditsCommand.Execute(null);
    }

    // Identity Tab
    private string _editMaterialName = "";
    /// <summary>
    /// The identity strings start empty and are reset to empty by ClearSelectionDetails, so the
    /// Trim calls in ApplyMaterialEdits always have text to work on when these fields hold only
    /// values set here.
    /// </summary>
    private string _editDescription = "";
    private string _editComments = "";
    private string _editManufacturer = "";
    private string _editModel = "";
    private string _editCost = "";
    private string _editUrl = "";
    private string _editKeynote = "";
    private string _editMark = "";

    public string EditMaterialName
    {
        get => _editMaterialName;
        set => SetProperty(ref _editMaterialName, value);
    }

    public string EditDescription
    {
        get => _editDescription;
        set => SetProperty(ref _editDescription, value);
    }

    public string EditComments
    {
        get => _editComments;
        set => SetProperty(ref _editComments, value);
    }

    public string EditManufacturer
    {
        get => _editManufacturer;
        set => SetProperty(ref _editManufacturer, value);
    }

    public string EditModel
    {
        get => _editModel;
        set => SetProperty(ref _editModel, value);
    }

    public string EditCost
    {
        get => _editCost;
        set => SetProperty(ref _editCost, value);
    }

    public string EditUrl
    {
        get => _editUrl;
        set => SetProperty(ref _editUrl, value);
    }

    public string EditKeynote
    {
        get => _editKeynote;
        set => SetProperty(ref _editKeynote, value);
    }

    public string EditMark
    {
        get => _editMark;
        set => SetProperty(ref _editMark, value);
    }

    private string _editMaterialClass = "";
    public string EditMaterialClass
    {
        get => _editMaterialClass;
        set => SetProperty(ref _editMaterialClass, value);
    }

    /// <summary>
    /// OnAllMaterialsLoaded edits this collection in place instead of replacing it, so a bound
    /// dropdown keeps the same source across reloads.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<string> _allMaterialClasses = [];
    public System.Collections.ObjectModel.ObservableCollection<string> AllMaterialClasses
    {
        get => _allMaterialClasses;
        set => SetProperty(ref _allMaterialClasses, value);
    }

    /// <summary>
    /// Revit's built-in material classes. The Classification dropdown always
    /// offers these, merged with any classes the document uses.
    /// </summary>
    private static IReadOnlyList<string> RevitOfficialMaterialClasses => new[]
    {
        UiStrings.MaterialClassCeramic,
        UiStrings.MaterialClassConcrete,
        UiStrings.MaterialClassFabric,
        UiStrings.MaterialClassFinish,
        UiStrings.MaterialClassFluid,
        UiStrings.MaterialClassGas,
        UiStrings.MaterialClassGlass,
        UiStrings.MaterialClassMasonry,
        UiStrings.MaterialClassMetal,
        UiStrings.MaterialClassMetallicPaint,
        UiStrings.MaterialClassMirror,
        UiStrings.MaterialClassMiscellaneous,
        UiStrings.MaterialClassOrganic,
        UiStrings.MaterialClassPlastic,
        UiStrings.MaterialClassStone,
        UiStrings.MaterialClassWallPaint,
        UiStrings.MaterialClassWood,
    };

    /// <summary>
    /// Sends a rename only when every guard passes: there is a selection, the name is not blank, it
    /// differs from the swatch's current name, it was not the last name requested, and a service
    /// exists. For example, typing "Steel A" over "Steel" and committing twice sends a single
    /// request, because the second commit matches _lastRequestedName.
    /// </summary>
    public void ApplyMaterialNameChange()
    {
        if (SelectedSwatch == null) return;
        if (string.IsNullOrWhiteSpace(EditMaterialName)) return;
        if (EditMaterialName == SelectedSwatch.Name) return;
        if (EditMaterialName == _lastRequestedName) return;
        if (_materialsService == null) return;
        // The name is recorded before the request is sent, so a commit that fires again while the
        // host is still processing the first one is suppressed.
        _lastRequestedName = EditMaterialName;
        _materialsService.RequestMaterialEdit(BuildRenameRequest(SelectedSwatch.MaterialId, EditMaterialName));
    }

    /// <summary>
    /// Static and free of view-model state, so the request shape can be built without an instance.
    /// Only the Rename section, the id and the new name are set.
    /// </summary>
    internal static MaterialEditRequest BuildRenameRequest(long materialId, string newName) =>
        new MaterialEditRequest { Section = MaterialEditSection.Rename, MaterialId = materialId, NewMaterialName = newName };

    // Physical Tab (M1c)
    private string _editPhysicalName = "";
    private string _editPhysicalDescription = "";
    private string _editPhysicalKeywords = "";
    private string _editPhysicalSubclass = "";
    private string _editPhysicalDensity = "";
    private string _editPhysicalThermalExpansionCoeff = "";
    private string _editPhysicalSource = "";
    private string _editPhysicalSourceUrl = "";
    private string _editYoungModulus = "";
    private string _editPoissonRatio = "";
    private string _editShearModulus = "";
    private string _editYieldStrength = "";
    private string _editTensileStrength = "";

    // Triple-row Mechanical / Thermal fields. Visible only when PhysicalBehavior is Orthotropic or TransverseIsotropic; hidden otherwise.
    private string _editYoungModulusY = "";
    private string _editYoungModulusZ = "";
    private string _editPoissonRatioY = "";
    private string _editPoissonRatioZ = "";
    private string _editShearModulusY = "";
    private string _editShearModulusZ = "";
    private string _editThermalExpansionCoeffY = "";
    private string _editThermalExpansionCoeffZ = "";

    // Per-class fields
    private string _editWoodSpecies = "";
    private string _editWoodGrade = "";
    /// <summary>
    /// This field is filled from the detail and cleared with the other fields. Its property has a
    /// private setter, and no request built in this class carries it.
    /// </summary>
    private string _woodConstruction = "";
    private string _editWoodBending = "";
    private string _editWoodCompressionParallel = "";
    private string _editWoodCompressionPerpendicular = "";
    private string _editWoodShearParallel = "";
    private string _editWoodTensionParallel = "";
    private string _editWoodTensionPerpendicular = "";
    private string _editWoodAverageModulus = "";
    private string _editConcreteCompression = "";
    private string _editConcreteShearStrengthReduction = "";
    private string _editConcreteBendingReinforcement = "";
    private string _editConcreteShearReinforcement = "";

    private string _physicalBehavior = "";
    private string _physicalType = "";
    private IReadOnlyList<KeynoteEntryModel> _keynoteEntries = [];
    private IReadOnlyList<FillPatternModel> _allFillPatterns = [];
    /// <summary>
    /// Holds a slot tag as a string. Nothing in this class reads it back.
    /// </summary>
    private string _pendingPatternTag = string.Empty;
    private System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel> _swatches = [];
    private string _materialSearchText = string.Empty;
    /// <summary>Unfiltered master list; Swatches is assembled from this on every filter-text change.</summary>
    private System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel> _allSwatches = [];
    /// <summary>
    /// -1 means no element is in scope and the full model list is shown. Any other value is the
    /// element whose materials were last requested.
    /// </summary>
    private long _scopedElementId = -1;


    // Thermal Tab
    private string _editThermalName = "";
    private string _editThermalDescription = "";
    private string _editThermalKeywords = "";
    private string _thermalType = "";
    private string _editThermalSubclass = "";
    private string _editThermalSource = "";
    private string _editThermalSourceUrl = "";
    private string _editThermalConductivity = "";
    private string _editSpecificHeat = "";
    private string _editThermalDensity = "";
    private string _editEmissivity = "";
    private string _editGasViscosity = "";
    private string _editCompressibility = "";
    private string _editPermeability = "";
    private string _editPorosity = "";
    private string _editReflectivity = "";
    private string _editElectricalResistivity = "";
    private string _editLiquidViscosity = "";
    private string _editVaporPressure = "";
    private string _editSpecificHeatOfVaporization = "";

    // Custom
    private IReadOnlyList<NameValuePair> _customParameters = [];

    // Physical Tab (M1c)
    public string EditPhysicalName
    {
        get => _editPhysicalName;
        set => SetProperty(ref _editPhysicalName, value);
    }

    public string EditPhysicalDescription
    {
        get => _editPhysicalDescription;
        set => SetProperty(ref _editPhysicalDescription, value);
    }

    public string EditPhysicalKeywords
    {
        get => _editPhysicalKeywords;
        set => SetProperty(ref _editPhysicalKeywords, value);
    }

    public string EditPhysicalSubclass
    {
        get => _editPhysicalSubclass;
        set => SetProperty(ref _editPhysicalSubclass, value);
    }

    public string EditPhysicalDensity
    {
        get => _editPhysicalDensity;
        set => SetProperty(ref _editPhysicalDensity, value);
    }

    public string EditPhysicalThermalExpansionCoeff
    {
        get => _editPhysicalThermalExpansionCoeff;
        set => SetProperty(ref _editPhysicalThermalExpansionCoeff, value);
    }

    public string EditPhysicalSource
    {
        get => _editPhysicalSource;
        set => SetProperty(ref _editPhysicalSource, value);
    }

    public string EditPhysicalSourceUrl
    {
        get => _editPhysicalSourceUrl;
        set => SetProperty(ref _editPhysicalSourceUrl, value);
    }

    public string EditYoungModulus
    {
        get => _editYoungModulus;
        set => SetProperty(ref _editYoungModulus, value);
    }

    public string EditPoissonRatio
    {
        get => _editPoissonRatio;
        set => SetProperty(ref _editPoissonRatio, value);
    }

    public string EditShearModulus
    {
        get => _editShearModulus;
        set => SetProperty(ref _editShearModulus, value);
    }

    public string EditYieldStrength
    {
        get => _editYieldStrength;
        set => SetProperty(ref _editYieldStrength, value);
    }

    public string EditTensileStrength
    {
        get => _editTensileStrength;
        set => SetProperty(ref _editTensileStrength, value);
    }

    // Orthotropic / TransverseIsotropic triple rows
    public string EditYoungModulusY { get => _editYoungModulusY; set => SetProperty(ref _editYoungModulusY, value); }
    public string EditYoungModulusZ { get => _editYoungModulusZ; set => SetProperty(ref _editYoungModulusZ, value); }
    public string EditPoissonRatioY { get => _editPoissonRatioY; set => SetProperty(ref _editPoissonRatioY, value); }
    public string EditPoissonRatioZ { get => _editPoissonRatioZ; set => SetProperty(ref _editPoissonRatioZ, value); }
    public string EditShearModulusY { get => _editShearModulusY; set => SetProperty(ref _editShearModulusY, value); }
    public string EditShearModulusZ { get => _editShearModulusZ; set => SetProperty(ref _editShearModulusZ, value); }
    public string EditThermalExpansionCoeffY { get => _editThermalExpansionCoeffY; set => SetProperty(ref _editThermalExpansionCoeffY, value); }
    public string EditThermalExpansionCoeffZ { get => _editThermalExpansionCoeffZ; set => SetProperty(ref _editThermalExpansionCoeffZ, value); }

    // Per-class fields
    public string EditWoodSpecies { get => _editWoodSpecies; set => SetProperty(ref _editWoodSpecies, value); }
    public string EditWoodGrade { get => _editWoodGrade; set => SetProperty(ref _editWoodGrade, value); }
    /// <summary>
    /// The private setter leaves this display-only for bindings. Only OnMaterialDetailLoaded and
    /// ClearSelectionDetails change it.
    /// </summary>
    public string WoodConstruction { get => _woodConstruction; private set => SetProperty(ref _woodConstruction, value); }
    public string EditWoodBending { get => _editWoodBending; set => SetProperty(ref _editWoodBending, value); }
    public string EditWoodCompressionParallel { get => _editWoodCompressionParallel; set => SetProperty(ref _editWoodCompressionParallel, value); }
    public string EditWoodCompressionPerpendicular { get => _editWoodCompressionPerpendicular; set => SetProperty(ref _editWoodCompressionPerpendicular, value); }
    public string EditWoodShearParallel { get => _editWoodShearParallel; set => SetProperty(ref _editWoodShearParallel, value); }
    public string EditWoodTensionParallel { get => _editWoodTensionParallel; set => SetProperty(ref _editWoodTensionParallel, value); }
    public string EditWoodTensionPerpendicular { get => _editWoodTensionPerpendicular; set => SetProperty(ref _editWoodTensionPerpendicular, value); }
    public string EditWoodAverageModulus { get => _editWoodAverageModulus; set => SetProperty(ref _editWoodAverageModulus, value); }
    public string EditConcreteCompression { get => _editConcreteCompression; set => SetProperty(ref _editConcreteCompression, value); }
    public string EditConcreteShearStrengthReduction { get => _editConcreteShearStrengthReduction; set => SetProperty(ref _editConcreteShearStrengthReduction, value); }
    public string EditConcreteBendingReinforcement { get => _editConcreteBendingReinforcement; set => SetProperty(ref _editConcreteBendingReinforcement, value); }
    public string EditConcreteShearReinforcement { get => _editConcreteShearReinforcement; set => SetProperty(ref _editConcreteShearReinforcement, value); }

    public bool EditConcreteLightweight
    {
        get => _editConcreteLightweight;
        set => SetProperty(ref _editConcreteLightweight, value);
    }

    public bool EditThermallyTreated
    {
        get => _editThermallyTreated;
        set => SetProperty(ref _editThermallyTreated, value);
    }

    /// <summary>
    /// Changing the behaviour string refreshes the three row-visibility properties that derive from
    /// it.
    /// </summary>
    public string PhysicalBehavior
    {
        get => _physicalBehavior;
        private set
        {
            // Returns early when the value is unchanged, so the derived notifications are raised
            // only on a real change.
            if (!SetProperty(ref _physicalBehavior, value)) return;
            OnPropertyChanged(nameof(ShowSingleModulusRows));
            OnPropertyChanged(nameof(ShowTripleModulusRows));
            OnPropertyChanged(nameof(TripleRowsEditable));
        }
    }

    /// <summary>
    /// A change also refreshes ShowMechanicalRows, which combines this flag with IsFluidClass.
    /// </summary>
    public bool HasMechanicalProperties
    {
        get => _hasMechanicalProperties;
        private set
        {
            if (SetProperty(ref _hasMechanicalProperties, value))
                OnPropertyChanged(nameof(ShowMechanicalRows));
        }
    }

    public bool HasPhysicalKeywords
    {
        get => _hasPhysicalKeywords;
        private set => SetProperty(ref _hasPhysicalKeywords, value);
    }

    public bool HasPhysicalSubclass
    {
        get => _hasPhysicalSubclass;
        private set => SetProperty(ref _hasPhysicalSubclass, value);
    }

    /// <summary>
    /// Gas and Liquid both count as fluid. Any other type, including the empty string after a
    /// reset, does not.
    /// </summary>
    public bool IsFluidClass =>
        PhysicalType is "Gas" or "Liquid";

    /// <summary>
    /// For example, a Liquid material that has mechanical properties still hides these rows,
    /// because IsFluidClass is true.
    /// </summary>
    public bool ShowMechanicalRows =>
        HasMechanicalProperties && !IsFluidClass;

    public bool IsMetalClass => PhysicalType == "Metal";
    public bool IsWoodClass => PhysicalType == "Wood";
    public bool IsConcreteClass => PhysicalType == "Concrete";

    /// <summary>
    /// The four class flags and ShowMechanicalRows are all computed from this string, so the setter
    /// raises their change notifications itself.
    /// </summary>
    public string PhysicalType
    {
        get => _physicalType;
        private set
        {
            if (!SetProperty(ref _physicalType, value)) return;
            OnPropertyChanged(nameof(IsMetalClass));
            OnPropertyChanged(nameof(IsWoodClass));
            OnPropertyChanged(nameof(IsConcreteClass));
            OnPropertyChanged(nameof(IsFluidClass));
            OnPropertyChanged(nameof(ShowMechanicalRows));
        }
    }

    /// <summary>
    /// Anything other than the two anisotropic names shows single rows. An empty behaviour, such as
    /// after ClearSelectionDetails, counts as single.
    /// </summary>
    public bool ShowSingleModulusRows =>
        PhysicalBehavior != "Orthotropic" &&
        PhysicalBehavior != "TransverseIsotropic";

    // computed — the inverse of ShowSingleModulusRows, drives the XAML visibility binding
    public bool ShowTripleModulusRows => !ShowSingleModulusRows;

    /// <summary>
    /// Narrower than ShowTripleModulusRows. TransverseIsotropic shows the triple rows without
    /// making them editable, and ApplyMaterialEdits then leaves their values out.
    /// </summary>
    public bool TripleRowsEditable =>
        PhysicalBehavior == "Orthotropic";

    /// <summary>
    /// The setter has no equality check, so it raises a change notification on every assignment,
    /// even the same list or another empty list.
    /// </summary>
    public IReadOnlyList<KeynoteEntryModel> KeynoteEntries
    {
        get => _keynoteEntries;
        set { _keynoteEntries = value; OnPropertyChanged(nameof(KeynoteEntries)); }
    }

    /// <summary>
    /// Same pattern as KeynoteEntries. The list is filled from outside after RequestFillPatterns.
    /// </summary>
    public IReadOnlyList<FillPatternModel> AllFillPatterns
    {
        get => _allFillPatterns;
        set { _allFillPatterns = value; OnPropertyChanged(nameof(AllFillPatterns)); }
    }

    public string PendingPatternTag
    {
        get => _pendingPatternTag;
        set => SetProperty(ref _pendingPatternTag, value);
    }

    /// <summary>
    /// A plain auto-property with no change notification. Bindings do not see updates to it.
    /// </summary>
    public bool IsKeynotePickerPending { get; set; }

    /// <summary>
    /// Only forwards to the service. The entries arrive later through whatever sets KeynoteEntries.
    /// </summary>
    public void RequestKeynoteEntries()
    {
        _materialsService?.RequestKeynoteEntries();
    }

    public void RequestFillPatterns()
    {
        _materialsService?.RequestFillPatterns();
    }

    /// <summary>
    /// The count and empty-state notifications are raised on every assignment, even when
    /// SetProperty sees the same collection.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel> Swatches
    {
        get => _swatches;
        set
        {
            SetProperty(ref _swatches, value);
            OnPropertyChanged(nameof(MaterialMatchCount));
            OnPropertyChanged(nameof(MaterialMatchCountText));
            OnPropertyChanged(nameof(HasNoMaterials));
        }
    }

    /// <summary>
    /// Selecting a row updates the selection markers and refreshes CanApplyMaterialEdits. A
    /// non-null row starts a detail request; null wipes every edit field.
    /// </summary>
    public MaterialSwatchViewModel? SelectedSwatch
    {
        get => _selectedSwatch;
        set
        {
            // The old value is captured before SetProperty overwrites it, so UpdateSelection can
            // unmark the previous row and mark the new one.
            var previous = _selectedSwatch;
            if (SetProperty(ref _selectedSwatch, value))
            {
                MaterialSwatchViewModel.UpdateSelection(previous, value);
                OnPropertyChanged(nameof(CanApplyMaterialEdits));
                if (value != null)
                    OnSwatchSelected(value);
                else
                    ClearSelectionDetails();
            }
        }
    }

    /// <summary>
    /// Each change re-filters the master list at once. No delay is applied between keystrokes.
    /// </summary>
    public string MaterialSearchText
    {
        get => _materialSearchText;
        set
        {
            if (SetProperty(ref _materialSearchText, value))
                ApplyMaterialFilter();
        }
    }

    /// <summary>
    /// Set only by OnMaterialDetailLoaded when the detail matches the selection, and cleared to
    /// null by ClearSelectionDetails.
    /// </summary>
    public MaterialDetailModel? CurrentMaterialDetail
    {
        get => _currentMaterialDetail;
        set => SetProperty(ref _currentMaterialDetail, value);
    }

    /// <summary>
    /// Fills the graphics fields, class and name from the row straight away, so the panel shows
    /// plausible values before the detail arrives. The detail request is sent last, and its answer
    /// overwrites these values.
    /// </summary>
    private void OnSwatchSelected(MaterialSwatchViewModel swatch)
    {
        // A new material gets a fresh rename history, so the previous material's last requested
        // name cannot suppress a rename here.
        _lastRequestedName = null;
        SelectedColor = swatch.SwatchColor;
        Transparency = swatch.Transparency;
        Shininess = swatch.Shininess;
        Smoothness = swatch.Smoothness;
        EditMaterialClass = swatch.MaterialClass;
        EditMaterialName = swatch.Name;
        _materialsService?.RequestMaterialDetail(swatch.MaterialId);
    }

    /// <summary>
    /// Rebuilds Swatches from _allSwatches. It never filters the current Swatches, so deleting
    /// search text brings hidden rows back.
    /// </summary>
    private void ApplyMaterialFilter()
    {
        // Null, empty or whitespace-only search text shows every row, in master-list order.
        if (string.IsNullOrWhiteSpace(MaterialSearchText))
        {
            Swatches = new System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel>(_allSwatches);
            return;
        }

        // Matches the search text anywhere in the name, ignoring case. For example, "con" over
        // "Concrete", "Bacon" and "Glass" keeps "Concrete" and "Bacon" in their original order.
        var filtered = _allSwatches.Where(s =>
            s.Name.Contains(MaterialSearchText, StringComparison.OrdinalIgnoreCase));
        Swatches = new System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel>(filtered);
    }

    /// <summary>
    /// Replaces the master list with a fresh payload from the host. The
    /// currently-selected swatch is preserved by ID when still present — falls
    /// back to the first row otherwise.
    /// </summary>
    public void OnAllMaterialsLoaded(IReadOnlyList<MaterialInfoModel> materials)
    {
        // Only the id is kept, because the rows are rebuilt below as new objects and the old
        // instance will not be in the new list.
        var previousSelectedId = SelectedSwatch?.MaterialId;

        // Official classes plus any custom class the document has, sorted by name,
        // so unusual classes still surface.
        var documentClasses = materials
            .Select(m => m.MaterialClass)
            .Where(c => !string.IsNullOrEmpty(c));
        // Official classes come first in the concatenation, so a case-only duplicate from the
        // document, such as "concrete" beside "Concrete", keeps the official spelling. The result
        // is then sorted alphabetically, ignoring case.
        var classes = RevitOfficialMaterialClasses
            .Concat(documentClasses)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // ToList takes a snapshot first. Removing from AllMaterialClasses while the Where query
        // was still enumerating it would throw.
        foreach (var orphan in AllMaterialClasses
                     .Where(c => !classes.Contains(c, StringComparer.OrdinalIgnoreCase))
                     .ToList())
            AllMaterialClasses.Remove(orphan);
        // Classes not yet present are appended after the entries already in the collection, in the
        // sorted order of classes. The lookup ignores case, so a casing variant of an existing
        // entry is not added twice.
        foreach (var missing in classes
                     .Where(c => !AllMaterialClasses.Contains(c, StringComparer.OrdinalIgnoreCase)))
            AllMaterialClasses.Add(missing);

        // Rows are ordered by name, ignoring case. For example, "beta" and "Alpha" come out as
        // "Alpha" and then "beta".
        var sorted = materials
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(m =>
            {
                var swatch = new MaterialSwatchViewModel
                {
                    MaterialId   = m.MaterialId,
                    Name         = m.Name,
                };
                // Swatches use the render-appearance color and texture when the
                // material uses its render appearance, otherwise the flat graphics color.
                swatch.SwatchColor = m.UseRenderAppearance
                    ? Color.FromRgb((byte)m.AppearGenericColorR, (byte)m.AppearGenericColorG, (byte)m.AppearGenericColorB)
                    : Color.FromRgb((byte)m.ColorR,              (byte)m.ColorG,              (byte)m.ColorB);
                swatch.Transparency  = m.Transparency;
                swatch.Shininess     = m.Shininess;
                swatch.Smoothness    = m.Smoothness;
                swatch.MaterialClass = m.MaterialClass;
                // A texture path is passed only for render-appearance materials. Flat-colour
                // materials pass null.
                swatch.BeginLoadTexture(m.UseRenderAppearance ? m.AppearGenericImagePath : null);
                return swatch;
            })
            .ToList();

        // The master list is replaced before filtering, so the current search text is applied to
        // the new data right away.
        _allSwatches = new System.Collections.ObjectModel.ObservableCollection<MaterialSwatchViewModel>(sorted);
        ApplyMaterialFilter();

        // The previous material is looked up in the filtered Swatches. If the search text hides
        // it, the first visible row is selected instead. When nothing is visible and nothing is
        // restored, the selection is not changed here.
        var restored = previousSelectedId.HasValue
            ? Swatches.FirstOrDefault(s => s.MaterialId == previousSelectedId.Value)
            : null;
        if (restored != null)
            SelectedSwatch = restored;
        else if (Swatches.Count > 0)
            SelectedSwatch = Swatches[0];
    }

    /// <summary>
    /// Copies name, colour, finish values, class and texture source from a loaded detail onto the
    /// selected row, using the same colour rule as OnAllMaterialsLoaded, so the list matches the
    /// host's current state.
    /// </summary>
    private void SyncSwatchFromDetail(MaterialDetailModel detail)
    {
        if (SelectedSwatch != null)
        {
            SelectedSwatch.Name = detail.Name;
            SelectedSwatch.SwatchColor = detail.UseRenderAppearance
                ? Color.FromRgb(
                    (byte)detail.AppearGenericColorR,
                    (byte)detail.AppearGenericColorG,
                    (byte)detail.AppearGenericColorB)
                : Color.FromRgb(
                    (byte)detail.ColorR,
                    (byte)detail.ColorG,
                    (byte)detail.ColorB);
            SelectedSwatch.Transparency = detail.Transparency;
            SelectedSwatch.Shininess = detail.Shininess;
            SelectedSwatch.Smoothness = detail.Smoothness;
            SelectedSwatch.MaterialClass = detail.Class;
            SelectedSwatch.BeginLoadTexture(detail.UseRenderAppearance ? detail.AppearGenericImagePath : null);
            // Also resets the name field to the host's name, so ApplyMaterialNameChange then sees
            // no difference from SelectedSwatch.Name.
            EditMaterialName = detail.Name;
        }
    }

    /// <summary>
    /// The scope is recorded even when no service exists yet, so MapMaterialCommand's enabled state
    /// follows the requested element at once.
    /// </summary>
    public void FetchMaterialsForElement(long elementId)
    {
        ScopedElementId = elementId;
        _materialsService?.RequestMaterials(elementId);
    }

    /// <summary>
    /// Uses its own equality check instead of SetProperty, and notifies only CanMapMaterials and
    /// the map command, since nothing binds to the id itself.
    /// </summary>
    private long ScopedElementId
    {
        get => _scopedElementId;
        set
        {
            if (_scopedElementId == value) return;
            _scopedElementId = value;
            OnPropertyChanged(nameof(CanMapMaterials));
            (MapMaterialCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool CanMapMaterials => ScopedElementId != -1;

    /// <summary>
    /// Returns every edit field to the value the field initialisers give it, and resets the nested
    /// Appearance view model. It runs when the selection becomes null.
    /// </summary>
    private void ClearSelectionDetails()
    {
        _lastRequestedName = null;
        CurrentMaterialDetail = null;
        KeynoteEntries = [];
        EditMaterialName = "";
        EditDescription = "";
        EditComments = "";
        EditManufacturer = "";
        EditModel = "";
        EditCost = "";
        EditUrl = "";
        EditKeynote = "";
        EditMark = "";
        EditMaterialClass = "";
        EditPhysicalName = "";
        EditPhysicalDescription = "";
        EditPhysicalKeywords = "";
        EditPhysicalSubclass = "";
        EditPhysicalDensity = "";
        EditPhysicalThermalExpansionCoeff = "";
        EditPhysicalSource = "";
        EditPhysicalSourceUrl = "";
        EditYoungModulus = "";
        EditYoungModulusY = "";
        EditYoungModulusZ = "";
        EditPoissonRatio = "";
        EditPoissonRatioY = "";
        EditPoissonRatioZ = "";
        EditShearModulus = "";
        EditShearModulusY = "";
        EditShearModulusZ = "";
        EditThermalExpansionCoeffY = "";
        EditThermalExpansionCoeffZ = "";
        EditYieldStrength = "";
        EditTensileStrength = "";
        EditThermallyTreated = false;
        PhysicalBehavior = "";
        PhysicalType = "";
        EditWoodSpecies = "";
        EditWoodGrade = "";
        WoodConstruction = "";
        EditWoodBending = "";
        EditWoodCompressionParallel = "";
        EditWoodCompressionPerpendicular = "";
        EditWoodShearParallel = "";
        EditWoodTensionParallel = "";
        EditWoodTensionPerpendicular = "";
        EditWoodAverageModulus = "";
        EditConcreteCompression = "";
        EditConcreteShearStrengthReduction = "";
        EditConcreteBendingReinforcement = "";
        EditConcreteShearReinforcement = "";
        EditConcreteLightweight = false;
        EditThermalName = "";
        EditThermalDescription = "";
        EditThermalKeywords = "";
        ThermalType = "";
        EditThermalSubclass = "";
        EditThermalSource = "";
        EditThermalSourceUrl = "";
        EditThermalConductivity = "";
        EditSpecificHeat = "";
        EditThermalDensity = "";
        EditEmissivity = "";
        EditGasViscosity = "";
        EditCompressibility = "";
        EditTransmitsLight = false;
        EditPermeability = "";
        EditPorosity = "";
        EditReflectivity = "";
        EditElectricalResistivity = "";
        EditLiquidViscosity = "";
        EditVaporPressure = "";
        EditSpecificHeatOfVaporization = "";
        SurfaceFgPatternName = UiStrings.MaterialsPatternNone;
        SurfaceFgPatternId = -1L;
        SurfaceFgColor = Colors.Black;
        SurfaceBgPatternName = UiStrings.MaterialsPatternNone;
        SurfaceBgPatternId = -1L;
        SurfaceBgColor = Colors.Black;
        CutFgPatternName = UiStrings.MaterialsPatternNone;
        CutFgPatternId = -1L;
        CutFgColor = Colors.Black;
        CutBgPatternName = UiStrings.MaterialsPatternNone;
        CutBgPatternId = -1L;
        CutBgColor = Colors.Black;
        CustomParameters = [];
        // Setting these flags to false can move a Physical or Thermal category back to Identity
        // through LeaveCategoryIfUnavailable.
        HasPhysicalProperties = false;
        HasThermalProperties = false;
        HasMechanicalProperties = false;
        HasPhysicalKeywords = false;
        HasPhysicalSubclass = false;
        HasThermalKeywords = false;
        HasThermalSubclass = false;
        SelectedColor = Colors.White;
        UseRenderAppearance = false;
        Transparency = 0;
        Shininess = 0;
        Smoothness = 0;
        Appearance.ResetForEmptyState();
    }

    /// <summary>
    /// Applies a detail only when it belongs to the currently selected swatch and returns whether
    /// it was applied. A reply that arrives after the user has moved to another swatch returns
    /// false and changes nothing.
    /// </summary>
    public bool OnMaterialDetailLoaded(MaterialDetailModel detail)
    {
        if (SelectedSwatch == null || SelectedSwatch.MaterialId != detail.MaterialId) return false;

        CurrentMaterialDetail = detail;
        EditDescription = detail.Description;
        EditComments = detail.Comments;
        EditManufacturer = detail.Manufacturer;
        EditModel = detail.Model;
        EditCost = detail.Cost;
        EditUrl = detail.Url;
        EditKeynote = detail.Keynote;
        EditMark = detail.Mark;
        EditMaterialClass = detail.Class;
        EditPhysicalName = detail.PhysicalName;
        EditPhysicalDescription = detail.PhysicalDescription;
        EditPhysicalKeywords = detail.PhysicalKeywords;
        EditPhysicalSubclass = detail.PhysicalSubclass;
        // Numeric values are converted to text with NumericDisplay.ToPlainString before they go
        // into the editable string fields; ApplyMaterialEdits later sends that text back trimmed.
        EditPhysicalDensity = NumericDisplay.ToPlainString(detail.PhysicalDensity);
        EditPhysicalThermalExpansionCoeff = NumericDisplay.ToPlainString(detail.PhysicalThermalExpansionCoeff);
        EditPhysicalSource = detail.PhysicalSource;
        EditPhysicalSourceUrl = detail.PhysicalSourceUrl;
        EditYoungModulus = NumericDisplay.ToPlainString(detail.YoungModulus);
        EditYoungModulusY = NumericDisplay.ToPlainString(detail.YoungModulusY);
        EditYoungModulusZ = NumericDisplay.ToPlainString(detail.YoungModulusZ);
        EditPoissonRatio = NumericDisplay.ToPlainString(detail.PoissonRatio);
        EditPoissonRatioY = NumericDisplay.ToPlainString(detail.PoissonRatioY);
        EditPoissonRatioZ = NumericDisplay.ToPlainString(detail.PoissonRatioZ);
        EditShearModulus = NumericDisplay.ToPlainString(detail.ShearModulus);
        EditShearModulusY = NumericDisplay.ToPlainString(detail.ShearModulusY);
        EditShearModulusZ = NumericDisplay.ToPlainString(detail.ShearModulusZ);
        EditThermalExpansionCoeffY = NumericDisplay.ToPlainString(detail.PhysicalThermalExpansionCoeffY);
        EditThermalExpansionCoeffZ = NumericDisplay.ToPlainString(detail.PhysicalThermalExpansionCoeffZ);
        EditYieldStrength = NumericDisplay.ToPlainString(detail.YieldStrength);
        EditTensileStrength = NumericDisplay.ToPlainString(detail.TensileStrength);
        EditThermallyTreated = detail.ThermallyTreated;
        // Behaviour and type are assigned after the numeric fields, and their setters raise the
        // row-visibility and class notifications, so the rows that appear already hold the new
        // values.
        PhysicalBehavior = detail.PhysicalBehavior;
        PhysicalType = detail.PhysicalType;
        EditWoodSpecies = detail.WoodSpecies;
        EditWoodGrade = detail.WoodGrade;
        WoodConstruction = detail.WoodConstruction;
        EditWoodBending = NumericDisplay.ToPlainString(detail.WoodBending);
        EditWoodCompressionParallel = NumericDisplay.ToPlainString(detail.WoodCompressionParallel);
        EditWoodCompressionPerpendicular = NumericDisplay.ToPlainString(detail.WoodCompressionPerpendicular);
        EditWoodShearParallel = NumericDisplay.ToPlainString(detail.WoodShearParallel);
        EditWoodTensionParallel = NumericDisplay.ToPlainString(detail.WoodTensionParallel);
        EditWoodTensionPerpendicular = NumericDisplay.ToPlainString(detail.WoodTensionPerpendicular);
        EditWoodAverageModulus = NumericDisplay.ToPlainString(detail.WoodAverageModulus);
        EditConcreteCompression = NumericDisplay.ToPlainString(detail.ConcreteCompression);
        EditConcreteShearStrengthReduction = NumericDisplay.ToPlainString(detail.ConcreteShearStrengthReduction);
        EditConcreteBendingReinforcement = NumericDisplay.ToPlainString(detail.ConcreteBendingReinforcement);
        EditConcreteShearReinforcement = NumericDisplay.ToPlainString(detail.ConcreteShearReinforcement);
        EditConcreteLightweight = detail.ConcreteLightweight;
        EditThermalName = detail.ThermalName;
        EditThermalDescription = detail.ThermalDescription;
        EditThermalKeywords = detail.ThermalKeywords;
        ThermalType = detail.ThermalType;
        EditThermalSubclass = detail.ThermalSubclass;
        EditThermalSource = detail.ThermalSource;
        EditThermalSourceUrl = detail.ThermalSourceUrl;
        EditThermalConductivity = NumericDisplay.ToPlainString(detail.ThermalConductivity);
        EditSpecificHeat = NumericDisplay.ToPlainString(detail.SpecificHeat);
        EditThermalDensity = NumericDisplay.ToPlainString(detail.ThermalDensity);
        EditEmissivity = NumericDisplay.ToPlainString(detail.Emissivity);
        EditGasViscosity = NumericDisplay.ToPlainString(detail.GasViscosity);
        EditCompressibility = NumericDisplay.ToPlainString(detail.Compressibility);
        EditTransmitsLight = detail.TransmitsLight;
        EditPermeability = NumericDisplay.ToPlainString(detail.Permeability);
        EditPorosity = NumericDisplay.ToPlainString(detail.Porosity);
        EditReflectivity = NumericDisplay.ToPlainString(detail.Reflectivity);
        EditElectricalResistivity = NumericDisplay.ToPlainString(detail.ElectricalResistivity);
        EditLiquidViscosity = NumericDisplay.ToPlainString(detail.LiquidViscosity);
        EditVaporPressure = NumericDisplay.ToPlainString(detail.VaporPressure);
        EditSpecificHeatOfVaporization = NumericDisplay.ToPlainString(detail.SpecificHeatOfVaporization);
        UseRenderAppearance = detail.UseRenderAppearance;
        SelectedColor = Color.FromRgb(
            (byte)detail.ColorR,
            (byte)detail.ColorG,
            (byte)detail.ColorB);
        Transparency = detail.Transparency;
        Shininess = detail.Shininess;
        Smoothness = detail.Smoothness;
        SurfaceFgPatternName = detail.SurfaceFgPatternName;
        SurfaceFgPatternId = detail.SurfaceFgPatternId;
        SurfaceFgColor = Color.FromRgb((byte)detail.SurfaceFgColorR, (byte)detail.SurfaceFgColorG, (byte)detail.SurfaceFgColorB);
        SurfaceBgPatternName = detail.SurfaceBgPatternName;
        SurfaceBgPatternId = detail.SurfaceBgPatternId;
        SurfaceBgColor = Color.FromRgb((byte)detail.SurfaceBgColorR, (byte)detail.SurfaceBgColorG, (byte)detail.SurfaceBgColorB);
        CutFgPatternName = detail.CutFgPatternName;
        CutFgPatternId = detail.CutFgPatternId;
        CutFgColor = Color.FromRgb((byte)detail.CutFgColorR, (byte)detail.CutFgColorG, (byte)detail.CutFgColorB);
        CutBgPatternName = detail.CutBgPatternName;
        CutBgPatternId = detail.CutBgPatternId;
        CutBgColor = Color.FromRgb((byte)detail.CutBgColorR, (byte)detail.CutBgColorG, (byte)detail.CutBgColorB);
        CustomParameters = detail.CustomParameters;
        // The availability flags are set after every field. If one becomes false, the category
        // falls back to Identity only once the data is in place.
        HasPhysicalProperties = detail.HasPhysicalAsset;
        HasThermalProperties = detail.HasThermalAsset;
        HasMechanicalProperties = detail.HasMechanicalProperties;
        HasPhysicalKeywords = detail.HasPhysicalKeywords;
        HasPhysicalSubclass = detail.HasPhysicalSubclass;
        HasThermalKeywords = detail.HasThermalKeywords;
        HasThermalSubclass = detail.HasThermalSubclass;

        // The row is synced before the event fires, so Appearance's resolver sees a swatch that
        // already reflects this detail.
        SyncSwatchFromDetail(detail);
        MaterialDetailLoaded?.Invoke(detail);

        return true;
    }

    /// <summary>
    /// Ignores confirmations for any material other than the selected one. Otherwise it copies the
    /// confirmed values onto the row, taking the swatch colour from ColorR/G/B, and resets the name
    /// field so a later rename compares against the confirmed name.
    /// </summary>
    public void OnMaterialEditConfirmed(MaterialInfoModel info)
    {
        if (SelectedSwatch == null || SelectedSwatch.MaterialId != info.MaterialId) return;
        SelectedSwatch.Name = info.Name;
        SelectedSwatch.SwatchColor = Color.FromRgb((byte)info.ColorR, (byte)info.ColorG, (byte)info.ColorB);
        SelectedSwatch.Transparency = info.Transparency;
        SelectedSwatch.Shininess = info.Shininess;
        SelectedSwatch.Smoothness = info.Smoothness;
        SelectedSwatch.MaterialClass = info.MaterialClass;
        EditMaterialName = info.Name;
    }

    public string EditThermalName
    {
        get => _editThermalName;
        set => SetProperty(ref _editThermalName, value);
    }

    public string EditThermalDescription
    {
        get => _editThermalDescription;
        set => SetProperty(ref _editThermalDescription, value);
    }

    public string EditThermalKeywords
    {
        get => _editThermalKeywords;
        set => SetProperty(ref _editThermalKeywords, value);
    }

    public bool HasThermalKeywords
    {
        get => _hasThermalKeywords;
        private set => SetProperty(ref _hasThermalKeywords, value);
    }

    public bool HasThermalSubclass
    {
        get => _hasThermalSubclass;
        private set => SetProperty(ref _hasThermalSubclass, value);
    }

    /// <summary>
    /// Drives the three thermal state flags. Like PhysicalType, the setter raises their change
    /// notifications only on a real change.
    /// </summary>
    public string ThermalType
    {
        get => _thermalType;
        private set
        {
            if (!SetProperty(ref _thermalType, value)) return;
            OnPropertyChanged(nameof(IsThermalSolid));
            OnPropertyChanged(nameof(IsThermalGas));
            OnPropertyChanged(nameof(IsThermalLiquid));
        }
    }

    /// <summary>
    /// Exact, case-sensitive matches. A type such as "solid" or an empty string leaves all three
    /// flags false.
    /// </summary>
    public bool IsThermalSolid => ThermalType == "Solid";
    public bool IsThermalGas => ThermalType == "Gas";
    public bool IsThermalLiquid => ThermalType == "Liquid";

    public string EditThermalSubclass
    {
        get => _editThermalSubclass;
        set => SetProperty(ref _editThermalSubclass, value);
    }

    public string EditThermalSource
    {
        get => _editThermalSource;
        set => SetProperty(ref _editThermalSource, value);
    }

    public string EditThermalSourceUrl
    {
        get => _editThermalSourceUrl;
        set => SetProperty(ref _editThermalSourceUrl, value);
    }

    public string EditThermalConductivity
    {
        get => _editThermalConductivity;
        set => SetProperty(ref _editThermalConductivity, value);
    }

    public string EditSpecificHeat
    {
        get => _editSpecificHeat;
        set => SetProperty(ref _editSpecificHeat, value);
    }

    public string EditThermalDensity
    {
        get => _editThermalDensity;
        set => SetProperty(ref _editThermalDensity, value);
    }

    public string EditEmissivity
    {
        get => _editEmissivity;
        set => SetProperty(ref _editEmissivity, value);
    }

    public string EditGasViscosity
    {
        get => _editGasViscosity;
        set => SetProperty(ref _editGasViscosity, value);
    }

    public string EditCompressibility
    {
        get => _editCompressibility;
        set => SetProperty(ref _editCompressibility, value);
    }

    public bool EditTransmitsLight
    {
        get => _editTransmitsLight;
        set => SetProperty(ref _editTransmitsLight, value);
    }

    public string EditPermeability
    {
        get => _editPermeability;
        set => SetProperty(ref _editPermeability, value);
    }

    public string EditPorosity
    {
        get => _editPorosity;
        set => SetProperty(ref _editPorosity, value);
    }

    public string EditReflectivity
    {
        get => _editReflectivity;
        set => SetProperty(ref _editReflectivity, value);
    }

    public string EditElectricalResistivity
    {
        get => _editElectricalResistivity;
        set => SetProperty(ref _editElectricalResistivity, value);
    }

    public string EditLiquidViscosity
    {
        get => _editLiquidViscosity;
        set => SetProperty(ref _editLiquidViscosity, value);
    }

    public string EditVaporPressure
    {
        get => _editVaporPressure;
        set => SetProperty(ref _editVaporPressure, value);
    }

    public string EditSpecificHeatOfVaporization
    {
        get => _editSpecificHeatOfVaporization;
        set => SetProperty(ref _editSpecificHeatOfVaporization, value);
    }

    public IReadOnlyList<NameValuePair> CustomParameters
    {
        get => _customParameters;
        set
        {
            // HasCustomParameters is derived from this list, so its notification goes with every
            // real change.
            if (SetProperty(ref _customParameters, value))
                OnPropertyChanged(nameof(HasCustomParameters));
        }
    }

    /// <summary>
    /// Reads the backing field, which starts as an empty list and is reset to an empty list by
    /// ClearSelectionDetails.
    /// </summary>
    public bool HasCustomParameters => _customParameters.Count > 0;
}
