using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs
{
    /// <summary>
    /// Interaction logic for MaterialManagementDialog.xaml
    /// </summary>
    public partial class MaterialManagementDialog : Window, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private readonly Autodesk.Revit.DB.Document _document;
        private readonly Autodesk.Revit.UI.UIDocument _uiDocument;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// -1 means the dialog is not focused on one material; any other value is compared against
        /// each row's OriginalMaterialId and against each mesh's material set.
        /// </summary>
        private readonly long _focusMaterialId;
        /// <summary>
        /// Read by the filter predicate each time the open dropdown's view refreshes; reset to
        /// empty whenever a dropdown opens or closes.
        /// </summary>
        private string _currentSearchText = string.Empty;
        /// <summary>
        /// Rows bound to the item list. FocusOnClickedMaterial replaces this instance, which is why
        /// ItemsSource is assigned only after focusing.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<MaterialMappingInfo> _materialMappings;
        // Mesh elements have no ValnoTec materials to map, so they cannot be listed here.
        // Counted at load time and reported once on apply, so their changes are not silent.
        private readonly List<IReadOnlySet<long>> _meshElementMaterials = new();
        /// <summary>
        /// Label of the "no material" choice. ApplyMaterialChange compares names against it and
        /// turns a match into InvalidElementId, which clears the slot.
        /// </summary>
        internal static readonly string NoMaterialName = UiStrings.MapMaterialsNoMaterial;
        /// <summary>
        /// Marks placeholder rows for elements with no slots; ReportMaterialNotMappable filters it
        /// out of the names it reports.
        /// </summary>
        internal static readonly string NoMaterialSlotName = UiStrings.MapMaterialsNoMaterialSlot;
        /// <summary>
        /// Re-entrancy guard, true while code changes IsSelected or SelectedRevitMaterial in bulk,
        /// so the change handlers fired through the bindings return at once.
        /// </summary>
        private bool _isUpdatingSelection = false;
        /// <summary>
        /// Combo box whose dropdown is open. SearchBox_TextChanged reads its Tag to find the
        /// filtered view; it is null while no dropdown is open, so typing is then ignored.
        /// </summary>
        private System.Windows.Controls.ComboBox _activeComboBox = null;

        public event PropertyChangedEventHandler PropertyChanged;

        public List<MaterialOption> AvailableMaterials { get; set; }
        /// <summary>
        /// Null until a change needs family editing. ApplyButton_Click assigns it, and the
        /// instance-parameter fallback in ApplyMaterialToNativeParameter appends to it, creating
        /// the list if needed.
        /// </summary>
        public List<ElementMaterialInfo> PendingFamilyChanges { get; private set; }
        /// <summary>Post-transaction SetMaterial rejections.</summary>
        public int ApplyFailureCount { get; private set; }
        /// <summary>
        /// True when the dialog closed itself during loading: no selection, only mesh elements, or
        /// a focus material that no row carries.
        /// </summary>
        public bool NothingToMap { get; private set; }
        /// <summary>Mesh elements skipped from mapping.</summary>
        public int SkippedMeshCount { get; private set; }

        /// <summary>
        /// Passing a material id opens the dialog narrowed to rows holding that material; the
        /// default -1 opens it for every slot of the selection.
        /// </summary>
        public MaterialManagementDialog(Autodesk.Revit.UI.UIDocument uiDocument, Autodesk.Revit.ApplicationServices.Application app, long focusMaterialId = -1)
        {
            Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization.WpfCulture.Apply(this);
            InitializeComponent();
            WpfTheme.Apply(this);

            _uiDocument = uiDocument;
            _document = uiDocument.Document;
            _app = app;
            _focusMaterialId = focusMaterialId;
            _materialMappings = new System.Collections.ObjectModel.ObservableCollection<MaterialMappingInfo>();
            AvailableMaterials = new List<MaterialOption>();

            // The window binds to itself, so AvailableMaterials and the rows are reached from XAML
            // through this instance.
            DataContext = this;
            // This may close the window before the constructor returns; NothingToMap is then true.
            InitializeData();
        }

        private void InitializeData()
        {
            try
            {
                // Materials are gathered before rows are built, so every combo box has its choices
                // when the rows are bound.
                AvailableMaterials = GetAllAvailableMaterials();
                LoadMaterialMappings();
            }
            catch (Exception ex)
            {
                // Any failure while loading is logged and shown, and the window stays open with
                // whatever rows were added before the throw.
                Log.Error("Failed to initialize material management dialog", ex);
                MessageBox.Show(UiStrings.MapMaterialsLoadFailed,
                    UiStrings.MapMaterialsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadMaterialMappings()
        {
            // Reset both collections and the mesh count so a repeated load does not stack rows
            // from an earlier run.
            _materialMappings.Clear();
            _meshElementMaterials.Clear();
            SkippedMeshCount = 0;

            var selectedIds = _uiDocument.Selection.GetElementIds();

            // With nothing selected there is nothing to list, so the user is told, NothingToMap is
            // set and the window closes.
            if (selectedIds.Count == 0)
            {
                MessageBox.Show(UiStrings.MapMaterialsNoSelection,
                    UiStrings.MapMaterialsNoSelectionTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                NothingToMap = true;
                Close();
                return;
            }

            foreach (var elementId in selectedIds)
            {
                var element = _document.GetElement(elementId) as Autodesk.Revit.DB.Element;
                // Ids that no longer resolve to an element are skipped without a row.
                if (element == null) continue;

                // Decided per element and used below to lock the parameter-type control for every
                // row of that element.
                var isSystemFamily = IsSystemFamily(element);
                var elementMaterials = CollectElementMaterials(element);

                if (elementMaterials.Count == 0)
                {
                    // A mesh has no ValnoTec material slots to map, so it is excluded from
                    // the report here. It is counted below (and in the apply summary) so the
                    // change does not silently disappear.
                    var meshMaterials = MeshElementProbe.FindMeshMaterials(element);
                    // A non-null set means the element is a mesh; null means it has no slots, and
                    // it falls through to a placeholder row.
                    if (meshMaterials != null)
                    {
                        _meshElementMaterials.Add(meshMaterials);
                        continue;
                    }

                    // The placeholder row starts with both names equal to NoMaterialSlotName and a
                    // grey swatch, so apply leaves it out unless the user picks another material.
                    var seed = MaterialSlot.None;
                    _materialMappings.Add(new MaterialMappingInfo
                    {
                        Document = _document,
                        IsSelected = false,
                        ElementId = element.Id.Value,
                        ElementName = element.Name,
                        ElementCategory = element.Category?.Name ?? "Unknown",
                        MaterialLocation = seed.Location,
                        MaterialLocationLabel = seed.Label,
                        ValnoTecMaterialName = NoMaterialSlotName,
                        ValnoTecMaterialColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
                        SelectedRevitMaterial = NoMaterialSlotName,
                        RevitMaterialColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
                        IsParameterTypeEnabled = !isSystemFamily,
                        ParameterTypeTooltip = isSystemFamily ? UiStrings.MapMaterialsSystemFamilyTooltip : "",
                        ParameterType = "Type"
                    });
                }
                else
                {
                    foreach (var materialInfo in elementMaterials)
                    {
                        // Locations that start with "Part_", "Part " or "Compound:", or that are a
                        // bare integer, count as part slots and stay editable.
                        var isPartSlot = materialInfo.Location.StartsWith("Part_") ||
                                         materialInfo.Location.StartsWith("Part ") ||
                                         materialInfo.Location.StartsWith("Compound:") ||
                                         int.TryParse(materialInfo.Location, out _);
                        // A row is read-only when its family is a system family or its location is
                        // not a part slot; a system family locks every row of the element whatever
                        // the location.
                        var isReadOnly = isSystemFamily || !isPartSlot;
                        // The system-family tooltip wins. The native-parameter tooltip appears
                        // only on non-part rows backed by a type parameter, since instance
                        // parameters stay writable per element.
                        string tooltip = "";
                        if (isSystemFamily)
                            tooltip = UiStrings.MapMaterialsSystemFamilyTooltip;
                        else if (!isPartSlot && !materialInfo.IsInstanceParameter)
                            tooltip = UiStrings.MapMaterialsNativeParameterTooltip;

                        // ParameterType is "Instance" for instance parameters and for editable
                        // rows, otherwise "Type"; for example, a read-only row backed by a type
                        // parameter gets "Type", and apply later uses that to pick which parameter
                        // to write.
                        _materialMappings.Add(new MaterialMappingInfo
                        {
                            Document = _document,
                            IsSelected = false,
                            ElementId = element.Id.Value,
                            ElementName = element.Name,
                            ElementCategory = element.Category?.Name ?? "Unknown",
                            MaterialLocation = materialInfo.Location,
                            MaterialLocationLabel = materialInfo.LocationLabel,
                            IsNativeParameter = materialInfo.IsNativeParameter,
                            ValnoTecMaterialName = materialInfo.MaterialName,
                            ValnoTecMaterialColor = GetMaterialColorBrush(materialInfo.MaterialId),
                            SelectedRevitMaterial = materialInfo.MaterialName,
                            RevitMaterialColor = GetMaterialColorBrush(materialInfo.MaterialId),
                            OriginalMaterialId = materialInfo.MaterialId,
                            IsParameterTypeEnabled = !isReadOnly,
                            ParameterTypeTooltip = tooltip,
                            ParameterType = materialInfo.IsInstanceParameter || !isReadOnly ? "Instance" : "Type"
                        });
                    }
                }
            }

            // Unfocused, every mesh counts as skipped. Focused, only meshes that carry the clicked
            // material count; with three meshes, one of which holds the material, the count is 1.
            SkippedMeshCount = _focusMaterialId == -1
                ? _meshElementMaterials.Count
                : _meshElementMaterials.Count(materialIds => materialIds.Contains(_focusMaterialId));

            // Only the unfocused case closes here. The focused case reports through
            // ReportMaterialNotMappable instead, so the clicked material's name appears in the
            // notice.
            if (_focusMaterialId == -1
                && _materialMappings.Count == 0 && _meshElementMaterials.Count > 0)
            {
                // No material is focused here, so the notice gets an empty name and no connected
                // names, only the mesh count.
                ShowNotice(MapMaterialsNotices.NothingToMap(string.Empty, Array.Empty<string>(), SkippedMeshCount));
                NothingToMap = true;
                Close();
                return;
            }

            // Focusing may swap _materialMappings for a filtered copy, so it runs before binding.
            // On failure the window has already closed, and binding is skipped.
            if (_focusMaterialId != -1 && !FocusOnClickedMaterial())
            {
                return;
            }

            // Bound last so the grid shows the final collection, which is the focused copy when
            // the dialog is focused.
            MaterialsItemsControl.ItemsSource = _materialMappings;
            // Sync the header checkbox with the rows; in focused mode every row is pre-selected,
            // so it starts checked.
            UpdateSelectAllCheckBoxState();
        }

        // Narrows the grid to elements carrying the material the user clicked
        // and pre-selects them, so the dialog opens ready to change that material.
        private bool FocusOnClickedMaterial()
        {
            // Placeholder rows have no OriginalMaterialId, so they never match the focus id.
            var focused = _materialMappings
                .Where(m => m.OriginalMaterialId != null && m.OriginalMaterialId.Value == _focusMaterialId)
                .ToList();

            // No listed slot holds the clicked material, which can happen when the material sits
            // only on mesh elements or is unreachable by the collectors.
            if (focused.Count == 0)
            {
                ReportMaterialNotMappable();
                NothingToMap = true;
                Close();
                return false;
            }

            // A new collection of the matching rows; the other rows are dropped for the life of
            // the dialog.
            _materialMappings = new System.Collections.ObjectModel.ObservableCollection<MaterialMappingInfo>(focused);

            foreach (var m in _materialMappings)
            {
                // Pre-selecting lets one combo choice spread to every focused row, because
                // MaterialComboBox_SelectionChanged copies the choice only when more than one row
                // is selected.
                m.IsSelected = true;
            }

            // Every focused row shares the same material id, so the first row's name stands for
            // all of them.
            DescriptionText.Text = UiStrings.MapMaterialsFocusDescription(
                _materialMappings[0].ValnoTecMaterialName);
            return true;
        }

        private void ReportMaterialNotMappable()
        {
            // The material's own name when the id resolves to a Material, otherwise a localized
            // fallback.
            var focusMaterial = _document.GetElement(new ElementId(_focusMaterialId)) as Autodesk.Revit.DB.Material;
            var name = focusMaterial != null
                ? focusMaterial.Name
                : UiStrings.MapMaterialsFallbackMaterialName;
            // The distinct real material names on the selection, so the notice can say which
            // materials could be mapped instead; empty and placeholder names are left out.
            var connected = _materialMappings
                .Select(m => m.ValnoTecMaterialName)
                .Where(n => !string.IsNullOrEmpty(n) && n != NoMaterialSlotName)
                .Distinct()
                .ToList();

            ShowNotice(MapMaterialsNotices.NothingToMap(name, connected, SkippedMeshCount));
        }

        /// <summary>
        /// Information box built from a notice object, used both for "nothing to map" and for the
        /// apply summary.
        /// </summary>
        private static void ShowNotice(MapMaterialsNotice notice)
        {
            MessageBox.Show(notice.Text, notice.Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Null, invalid or non-material ids give the same grey (200, 200, 200) used for "no
        /// material"; otherwise the swatch copies the material's RGB channels.
        /// </summary>
        private SolidColorBrush GetMaterialColorBrush(ElementId materialId)
        {
            if (materialId == null || materialId == ElementId.InvalidElementId)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            }

            var material = _document.GetElement(materialId) as Autodesk.Revit.DB.Material;
            if (material == null)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            }

            var color = material.Color;
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue));
        }

        /// <summary>
        /// The result only locks rows. A family instance counts as a system family when its family
        /// is not editable, and as not one when its symbol or family is missing. A non-instance
        /// element in a model category, such as a wall or floor, counts as a system family. Any
        /// other element, or one with no category, does not. Exceptions are logged and treated as
        /// "not a system family".
        /// </summary>
        private bool IsSystemFamily(Autodesk.Revit.DB.Element element)
        {
            try
            {
                // System families are families where IsEditable = false
                // These include: Walls, Floors, Roofs, Ceilings, Generic Models that are not editable

                if (element is FamilyInstance fi)
                {
                    // Check if the family symbol is editable
                    if (fi.Symbol?.Family == null)
                        return false;

                    // A family is a system family if it is NOT editable
                    return !fi.Symbol.Family.IsEditable;
                }
                else if (element.Category?.CategoryType == CategoryType.Model)
                {
                    // For model categories (walls, floors, roofs, ceilings)
                    // These are always system families
                    return !(element is FamilyInstance);
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Warning($"[IsSystemFamily] Exception checking family type: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sources are tried in a fixed order, and the first that yields entries wins: compound
        /// layers, native material parameters, Part_N_Material parameters, the writable type
        /// material, then solid face materials. Elements that are neither compound-typed nor family
        /// instances return an empty list.
        /// </summary>
        private List<MaterialLocationInfo> CollectElementMaterials(Autodesk.Revit.DB.Element element)
        {
            var allMaterials = new List<MaterialLocationInfo>();

            // Get the element's type
            var typeId = element.GetTypeId();
            // Only types that are HostObjAttributes can carry a compound structure; any other type
            // falls through to the family-instance checks.
            if (typeId != ElementId.InvalidElementId)
            {
                var type = _document.GetElement(typeId) as HostObjAttributes;
                if (type != null)
                {
                    // Check for CompoundStructure (Walls, Floors, Roofs, Ceilings, etc.)
                    var compoundStructure = type.GetCompoundStructure();
                    // A structure with no layers falls through to the family checks. Once layers
                    // exist, the method returns after the loop even when no layer yielded a
                    // material.
                    if (compoundStructure != null && compoundStructure.LayerCount > 0)
                    {
                        var layers = compoundStructure.GetLayers();
                        for (int i = 0; i < layers.Count; i++)
                        {
                            var layer = layers[i];
                            // Layers without a material are skipped but still consume their index,
                            // so layers [A, none, B] yield Layer slots 1 and 3 and stay aligned
                            // with the structure's positions.
                            if (layer.MaterialId != ElementId.InvalidElementId)
                            {
                                var material = _document.GetElement(layer.MaterialId) as Autodesk.Revit.DB.Material;
                                if (material != null)
                                {
                                    // The 1-based number here is turned back into a 0-based index
                                    // in ApplyMaterialToCompoundLayer.
                                    var slot = MaterialSlot.Layer(i + 1);
                                    allMaterials.Add(new MaterialLocationInfo
                                    {
                                        MaterialId = layer.MaterialId,
                                        MaterialName = material.Name,
                                        Location = slot.Location, LocationLabel = slot.Label
                                    });
                                }
                            }
                        }

                        // If it's a compound structure type, we're done
                        return allMaterials;
                    }
                }
            }

            // For Family Instances, check if it's a parametric family
            if (element is FamilyInstance familyInstance)
            {
                // First, check for native material parameters on instance
                var nativeMaterialParams = CollectNativeMaterialParameters(familyInstance);
                // Native material parameters take priority over the numbered Part parameters and
                // the type material.
                if (nativeMaterialParams.Count > 0)
                {
                    allMaterials.AddRange(nativeMaterialParams);
                    return allMaterials;
                }

                // Check for custom Part_N_Material parameters
                var materialParams = CollectMaterialParameters(familyInstance);
                // Part_N_Material parameters are used only when the instance and type have no
                // other material parameter.
                if (materialParams.Count > 0)
                {
                    allMaterials.AddRange(materialParams);
                    return allMaterials;
                }

                // Get the type's primary material
                var typeMaterialId = familyInstance.Symbol?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                // A read-only type material is ignored, so such families fall through to geometry
                // scanning.
                if (typeMaterialId != null && !typeMaterialId.IsReadOnly)
                {
                    var materialIdValue = typeMaterialId.AsElementId();
                    if (materialIdValue != ElementId.InvalidElementId)
                    {
                        var material = _document.GetElement(materialIdValue) as Autodesk.Revit.DB.Material;
                        if (material != null)
                        {
                            var slot = MaterialSlot.TypeParameter;
                            allMaterials.Add(new MaterialLocationInfo
                            {
                                MaterialId = materialIdValue,
                                MaterialName = material.Name,
                                Location = slot.Location, LocationLabel = slot.Label
                            });
                            return allMaterials;
                        }
                    }
                }

                // If no type material, collect from geometry at fine view detail
                var geomMaterials = CollectFamilyGeometryMaterials(familyInstance);
                // Geometry materials are the last resort; if none are found the list stays empty
                // and the caller treats the element as a mesh candidate.
                allMaterials.AddRange(geomMaterials);
            }

            return allMaterials;
        }

        private List<MaterialLocationInfo> CollectNativeMaterialParameters(FamilyInstance familyInstance)
        {
            // Returns an empty list on any exception; if Symbol is null the throw happens before
            // anything is added, and the caller moves on to the Part parameters.
            var materials = new List<MaterialLocationInfo>();

            try
            {
                // Collect material parameters from both instance and type
                var materialParameters = new List<(Parameter param, bool isInstance)>();

                // Collect from instance parameters
                var instanceParams = familyInstance.Parameters;
                foreach (Parameter param in instanceParams)
                {
                    if (param.StorageType == StorageType.ElementId)
                    {
                        materialParameters.Add((param, true));
                    }
                }

                // Collect from type parameters
                var typeParams = familyInstance.Symbol.Parameters;
                foreach (Parameter param in typeParams)
                {
                    if (param.StorageType == StorageType.ElementId)
                    {
                        materialParameters.Add((param, false));
                    }
                }

                // Filter parameters that are material references and iterate
                var filteredMaterialParams = materialParameters
                    .Where(p => p.param.Definition.GetDataType() == SpecTypeId.Reference.Material)
                    .Where(p => !p.param.Definition.Name.StartsWith("Part_", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var (param, isInstance) in filteredMaterialParams)
                {
                    var value = param.AsElementId();
                    // Unassigned native parameters are left out, whereas unassigned Part_N
                    // parameters are still listed as "no material".
                    if (value != null && value != ElementId.InvalidElementId)
                    {
                        var material = _document.GetElement(value) as Autodesk.Revit.DB.Material;
                        if (material != null)
                        {
                            var slot = MaterialSlot.NativeParameter(param.Definition.Name);
                            materials.Add(new MaterialLocationInfo
                            {
                                MaterialId = value,
                                MaterialName = material.Name,
                                Location = slot.Location, LocationLabel = slot.Label,
                                IsNativeParameter = true,
                                IsInstanceParameter = isInstance // Track whether parameter is instance or type
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[CollectNativeMaterialParameters] Failed to collect native material parameters", ex);
            }

            return materials;
        }

        private List<MaterialLocationInfo> CollectMaterialParameters(FamilyInstance familyInstance)
        {
            var materials = new List<MaterialLocationInfo>();

            try
            {
                // Part_1_Material, Part_2_Material and so on are probed until three names in a row
                // are missing or the index passes 100. With parameters 1, 2 and 5 present, probes
                // 3 and 4 miss, 5 resets the run, and 6 to 8 miss, giving slots 1, 2 and 5.
                int partIndex = 1;
                const int maxConsecutiveMisses = 3;
                int consecutiveMisses = 0;

                while (true)
                {
                    var paramName = $"Part_{partIndex}_Material";
                    var materialParam = familyInstance.LookupParameter(paramName);

                    // A parameter of the right name but not ElementId storage counts as a miss.
                    if (materialParam != null && materialParam.StorageType == StorageType.ElementId)
                    {
                        consecutiveMisses = 0;
                        var slot = MaterialSlot.Part(partIndex);

                        // Always capture the parameter entry, including unassigned ones.
                        var materialValue = materialParam.AsElementId();
                        // A valid id that does not resolve to a Material is listed like an
                        // unassigned one, with InvalidElementId and the "no material" name.
                        if (materialValue != null && materialValue != ElementId.InvalidElementId)
                        {
                            var material = _document.GetElement(materialValue) as Autodesk.Revit.DB.Material;
                            if (material != null)
                            {
                                materials.Add(new MaterialLocationInfo
                                {
                                    MaterialId = materialValue,
                                    MaterialName = material.Name,
                                    Location = slot.Location, LocationLabel = slot.Label
                                });
                            }
                            else
                            {
                                materials.Add(new MaterialLocationInfo
                                {
                                    MaterialId = ElementId.InvalidElementId,
                                    MaterialName = NoMaterialName,
                                    Location = slot.Location, LocationLabel = slot.Label
                                });
                            }
                        }
                        else
                        {
                            // An unassigned slot still gets a row, so the user can give it a
                            // material.
                            materials.Add(new MaterialLocationInfo
                            {
                                MaterialId = ElementId.InvalidElementId,
                                MaterialName = NoMaterialName,
                                Location = slot.Location, LocationLabel = slot.Label
                            });
                        }
                    }
                    else
                    {
                        // The miss run is reset only by a found parameter, so gaps of one or two
                        // numbers are tolerated.
                        consecutiveMisses++;
                        // Only stop after a full run of misses, so one gap does not hide
                        // later numbered parameters.
                        if (consecutiveMisses >= maxConsecutiveMisses)
                        {
                            break;
                        }
                    }

                    // The index advances on hits and misses alike, so slot numbers always match
                    // the parameter names.
                    partIndex++;

                    // Safety limit
                    if (partIndex > 100)
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to collect material parameters", ex);
            }

            return materials;
        }

        private List<MaterialLocationInfo> CollectFamilyGeometryMaterials(FamilyInstance familyInstance)
        {
            // Fine detail level so that solids shown only at fine detail are included; hidden
            // objects are excluded.
            var materials = new List<MaterialLocationInfo>();

            // Set view detail level to Fine
            var options = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };

            var geometryElement = familyInstance.get_Geometry(options);
            if (geometryElement == null)
            {
                // Without geometry the family contributes no slots and an empty list is returned.
                Log.Warning("[CollectFamilyGeometryMaterials] No geometry found for family instance");
                return materials;
            }

            // Collect materials from all geometry objects
            int solidCount = 0;
            int instanceCount = 0;
            // Solids at the top level get Solid slots numbered from 0. Solids inside each
            // GeometryInstance get Part slots numbered from 1, restarting for every instance, so
            // two nested instances both produce a "Part 1".
            foreach (var geomObj in geometryElement)
            {
                // Handle direct solids
                if (geomObj is Solid solid && solid.Faces.Size > 0)
                {
                    // Solids with no faces are skipped and do not use up a number.
                    var slot = MaterialSlot.Solid(solidCount);
                    CollectSolidMaterials(solid, slot, materials);
                    solidCount++;
                }
                // Handle geometry instances (nested families/parts)
                else if (geomObj is GeometryInstance geomInstance)
                {
                    // Counted for each nested instance but not read anywhere else in this method.
                    instanceCount++;
                    var instanceGeometry = geomInstance.GetInstanceGeometry();
                    if (instanceGeometry != null)
                    {
                        int partCount = 0;
                        foreach (var instanceGeomObj in instanceGeometry)
                        {
                            // Only solids directly inside the instance geometry are read; deeper
                            // nesting is not scanned.
                            if (instanceGeomObj is Solid instanceSolid && instanceSolid.Faces.Size > 0)
                            {
                                var slot = MaterialSlot.Part(partCount + 1);
                                CollectSolidMaterials(instanceSolid, slot, materials);
                                partCount++;
                            }
                        }
                    }
                }
            }

            return materials;
        }

        /// <summary>
        /// The solid's slot gets the first valid face material found; a solid with no face material
        /// adds nothing, and a later face's different material is not seen.
        /// </summary>
        private void CollectSolidMaterials(Solid solid, MaterialSlot slot, List<MaterialLocationInfo> materials)
        {
            // Find which material this solid uses
            var materialId = ElementId.InvalidElementId;
            foreach (Face face in solid.Faces)
            {
                var faceMatId = face.MaterialElementId;
                if (faceMatId != null && faceMatId != ElementId.InvalidElementId)
                {
                    materialId = faceMatId;
                    break; // All faces of a solid should have the same material
                }
            }

            // Only add if a material is found
            if (materialId != ElementId.InvalidElementId)
            {
                var material = _document.GetElement(materialId) as Autodesk.Revit.DB.Material;
                if (material != null)
                {
                    materials.Add(new MaterialLocationInfo
                    {
                        MaterialId = materialId,
                        MaterialName = material.Name,
                        Location = slot.Location, LocationLabel = slot.Label
                    });
                }
            }
        }

        private List<MaterialOption> GetAllAvailableMaterials()
        {
            // "No material" comes first, then every material in the document sorted by name.
            // ApplyMaterialChange later resolves names back to ids, so names are the link between
            // the combo choice and the element.
            var materials = new List<MaterialOption>();

            // Add None option
            materials.Add(new MaterialOption { Name = NoMaterialName, ColorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)) });

            // Collects every Material element in the document, with no filtering by category or
            // use.
            var materialCollector = new FilteredElementCollector(_document).OfClass(typeof(Autodesk.Revit.DB.Material));

            foreach (var element in materialCollector.Cast<Autodesk.Revit.DB.Material>().OrderBy(m => m.Name))
            {
                var color = element.Color;
                materials.Add(new MaterialOption
                {
                    Name = element.Name,
                    ColorBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue))
                });
            }

            return materials;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result marks the dialog as cancelled; nothing has been written at this
            // point.
            DialogResult = false;
            Close();
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Ignore the Checked event raised when UpdateSelectAllCheckBoxState ticks the box
            // because every row became selected by hand.
            if (_isUpdatingSelection) return;

            // The guard stays up while the rows change, so each row's checkbox event skips
            // recounting.
            _isUpdatingSelection = true;
            foreach (var mapping in _materialMappings)
            {
                mapping.IsSelected = true;
            }
            _isUpdatingSelection = false;
        }

        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Ignore the Unchecked event raised when the header is cleared because one row was
            // cleared, which would otherwise deselect every row.
            if (_isUpdatingSelection) return;

            _isUpdatingSelection = true;
            foreach (var mapping in _materialMappings)
            {
                mapping.IsSelected = false;
            }
            _isUpdatingSelection = false;
        }

        private void ItemCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingSelection) return;
            // Recount after a row checkbox changes by hand.
            UpdateSelectAllCheckBoxState();
        }

        /// <summary>
        /// The header shows checked only when every row is selected; a partial selection shows
        /// unchecked, and an empty list always shows unchecked.
        /// </summary>
        private void UpdateSelectAllCheckBoxState()
        {
            if (_materialMappings.Count == 0)
            {
                SelectAllCheckBox.IsChecked = false;
                return;
            }

            var selectedCount = _materialMappings.Count(m => m.IsSelected);

            // Setting IsChecked raises Checked or Unchecked; the guard stops those handlers from
            // then selecting or clearing all rows.
            _isUpdatingSelection = true;
            SelectAllCheckBox.IsChecked = selectedCount == _materialMappings.Count;
            _isUpdatingSelection = false;
        }

        private void MaterialComboBox_DropDownOpened(object sender, EventArgs e)
        {
            // Each opening builds a filtered view for this combo box only and resets the search
            // text.
            var comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox == null) return;

            _activeComboBox = comboBox;
            _currentSearchText = string.Empty;

            // Create a new filtered view for this combo box
            var itemsView = System.Windows.Data.CollectionViewSource.GetDefaultView(new System.Collections.ObjectModel.ObservableCollection<MaterialOption>(AvailableMaterials));
            itemsView.Filter = FilterMaterialsForActiveComboBox;

            // Store the filtered view in the combo box tag
            comboBox.Tag = itemsView;
            comboBox.ItemsSource = itemsView;

            // Use multiple attempts to ensure the search box gets connected
            comboBox.Dispatcher.BeginInvoke(new System.Action(() => AttachSearchBoxHandler(comboBox)), System.Windows.Threading.DispatcherPriority.Loaded);
            comboBox.Dispatcher.BeginInvoke(new System.Action(() => AttachSearchBoxHandler(comboBox)), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void AttachSearchBoxHandler(System.Windows.Controls.ComboBox comboBox)
        {
            // Popup content is not a visual child of the Popup, so the popup is found first and
            // its Child is searched separately for the TextBox.
            var popup = FindVisualChild<System.Windows.Controls.Primitives.Popup>(comboBox);
            if (popup?.Child != null)
            {
                var textBox = FindVisualChild<System.Windows.Controls.TextBox>(popup.Child);
                if (textBox != null)
                {
                    textBox.TextChanged -= SearchBox_TextChanged; // Remove any existing handler first
                    textBox.TextChanged += SearchBox_TextChanged;
                    // Clearing the text may raise TextChanged, which just refreshes the view with
                    // an empty filter.
                    textBox.Text = string.Empty; // Clear any previous search text
                    textBox.Focus(); // Set focus to the search box for easier input
                }
            }
        }

        private void MaterialComboBox_DropDownClosed(object sender, EventArgs e)
        {
            var comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox == null) return;

            // Restore the shared material collection when dropdown closes
            comboBox.ItemsSource = AvailableMaterials;
            // With no active combo box, later text changes from the old search box are ignored.
            _activeComboBox = null;
            _currentSearchText = string.Empty;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null && _activeComboBox != null)
            {
                // The text is stored in the field because the filter predicate reads it on each
                // Refresh.
                _currentSearchText = textBox.Text;
                var itemsView = _activeComboBox.Tag as System.ComponentModel.ICollectionView;
                if (itemsView != null)
                {
                    itemsView.Refresh();
                }
            }
        }

        private bool FilterMaterialsForActiveComboBox(object obj)
        {
            // Blank or whitespace-only text shows every option.
            if (string.IsNullOrWhiteSpace(_currentSearchText))
                return true;

            if (obj is MaterialOption option)
            {
                // Case-insensitive substring match: "con" keeps "Concrete" but not "Brick".
                return option.Name.IndexOf(_currentSearchText, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Items that are not MaterialOption are hidden whenever a search is active.
            return false;
        }

        /// <summary>
        /// Depth-first search that returns the first node of type T in child order, checking each
        /// child before its descendants.
        /// </summary>
        private T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        private void MaterialComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The guard stops SelectionChanged events fired on other rows' combo boxes while the
            // chosen material is copied to them.
            if (_isUpdatingSelection) return;

            // Check if this ComboBox has a newly added selection
            if (e.AddedItems.Count == 0) return;

            var comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox == null) return;

            var mapping = comboBox.DataContext as MaterialMappingInfo;
            // Each row template's combo box inherits its row as DataContext; anything else is
            // ignored.
            if (mapping == null) return;

            // Get all currently selected checkboxes
            var selectedMappings = _materialMappings.Where(m => m.IsSelected).ToList();

            // If multiple checkboxes are selected, apply new material to all selected items
            if (selectedMappings.Count > 1 && selectedMappings.Contains(mapping))
            {
                // Read from the row rather than from AddedItems; the binding has already stored
                // the choice as a name.
                var newMaterialName = mapping.SelectedRevitMaterial;

                _isUpdatingSelection = true;
                foreach (var selectedMapping in selectedMappings)
                {
                    if (selectedMapping != mapping)
                    {
                        selectedMapping.SelectedRevitMaterial = newMaterialName;
                    }
                }
                _isUpdatingSelection = false;
            }

            // Deselect all checkboxes after ComboBox change
            _isUpdatingSelection = true;
            foreach (var m in _materialMappings)
            {
                m.IsSelected = false;
            }
            _isUpdatingSelection = false;

            UpdateSelectAllCheckBoxState();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Find all materials that have been changed
                var changedMaterials = _materialMappings
                    .Where(m => m.SelectedRevitMaterial != m.ValnoTecMaterialName)
                    .ToList();

                if (changedMaterials.Count == 0)
                {
                    MessageBox.Show(UiStrings.MapMaterialsNoChanges,
                        UiStrings.MapMaterialsInfoTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var allMaterialChanges = changedMaterials.Select(m => new ElementMaterialInfo
                {
                    ElementId = m.ElementId,
                    ElementName = m.ElementName,
                    ElementCategory = m.ElementCategory,
                    CurrentMaterialName = m.ValnoTecMaterialName,
                    CurrentMaterialId = m.OriginalMaterialId,
                    NewMaterialName = m.SelectedRevitMaterial,
                    MaterialLocation = m.MaterialLocation,
                    IsNativeParameter = m.IsNativeParameter,
                    ParameterType = m.ParameterType
                }).ToList();

                // Cannot be empty here, because it is projected one to one from a non-empty list.
                if (allMaterialChanges.Count == 0)
                {
                    return;
                }

                // Separate compound part changes (require family editing) from the other changes
                var compoundElements = allMaterialChanges
                    .Where(c => !c.IsNativeParameter &&
                               (c.MaterialLocation?.StartsWith("Part") == true ||
                                c.MaterialLocation?.StartsWith("Solid") == true))
                    .ToList();

                // Everything else is applied in place: layers, the type parameter, native
                // parameters, and native rows whose location is a part or solid.
                var regularElements = allMaterialChanges.Except(compoundElements).ToList();

                // If there are family changes (Parts or Solids), store them for later processing
                if (compoundElements.Any())
                {
                    // Handed to the caller through the property; when the list exists, the
                    // instance-parameter fallback later appends to this same list.
                    PendingFamilyChanges = compoundElements;
                }

                // Apply regular element changes (walls, floors, roofs, ceilings, non-compound elements)
                if (regularElements.Any())
                {
                    // Grouping by element looks each element up once, however many of its slots
                    // changed.
                    var elementsBatch = regularElements.GroupBy(c => c.ElementId);
                    foreach (var elementGroup in elementsBatch)
                    {
                        var elementId = new ElementId(elementGroup.Key);
                        var element = _document.GetElement(elementId);

                        if (element == null)
                        {
                            // Every change for a missing element counts as one failure.
                            ApplyFailureCount += elementGroup.Count();
                            continue;
                        }

                        // Apply each material change
                        foreach (var changeInfo in elementGroup)
                        {
                            // Each change catches and counts its own failure, so one bad slot does
                            // not stop the rest of the element's slots.
                            ApplyMaterialChange(element, changeInfo);
                        }
                    }

                    // Regenerate the document
                    _document.Regenerate();
                    _uiDocument.RefreshActiveView();
                }

                // Without pending family changes the window would otherwise close
                // with no feedback at all, so report a clean apply here.
                if (!compoundElements.Any() && ApplyFailureCount == 0)
                {
                    // The summary shows only when nothing was queued for family editing and no
                    // write failed; failure counts and pending changes stay in the properties for
                    // later reporting.
                    ShowNotice(MapMaterialsNotices.Applied(false, SkippedMeshCount));
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Log.Error("[MapMaterials] Failed to apply material changes", ex);
                MessageBox.Show(UiStrings.CommonMessageWithDetails(UiStrings.MapMaterialsApplyFailed, ex.Message),
                    UiStrings.MapMaterialsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                // On an unexpected error the result is false, while ApplyFailureCount keeps any
                // failures counted before the throw.
                DialogResult = false;
            }
        }

        /// <summary>
        /// Dispatches on the row's location: native parameter, "Layer" prefix, the exact "Type
        /// Parameter" location, then "Part" or "Solid" prefixes; any other location, or a branch
        /// that falls through, ends up counted as a failure at the end.
        /// </summary>
        private void ApplyMaterialChange(Autodesk.Revit.DB.Element element, ElementMaterialInfo changeInfo)
        {
            try
            {
                // Get the new material
                ElementId newMaterialId = ElementId.InvalidElementId;
                // "No material" maps to InvalidElementId, which clears the slot instead of
                // assigning a material.
                if (changeInfo.NewMaterialName != NoMaterialName)
                {
                    // Resolved by exact name to the first Material found; if two materials share a
                    // name, the first one the collector returns is used.
                    var newMaterial = new FilteredElementCollector(_document)
                        .OfClass(typeof(Autodesk.Revit.DB.Material))
                        .Cast<Autodesk.Revit.DB.Material>()
                        .FirstOrDefault(m => m.Name == changeInfo.NewMaterialName);

                    if (newMaterial != null)
                    {
                        newMaterialId = newMaterial.Id;
                    }
                    else
                    {
                        Log.Warning($"[ApplyMaterialChange] Material '{changeInfo.NewMaterialName}' not found in document!");
                        // A name that no longer resolves counts as a failure and nothing is
                        // written.
                        ApplyFailureCount++;
                        return;
                    }
                }

                // Handle native parameters (Parameter checkbox enabled)
                if (changeInfo.IsNativeParameter)
                {
                    var familyInstance = element as FamilyInstance;
                    // A native row on an element that is not a family instance, or with an empty
                    // location, falls through to the location-based branches below.
                    if (familyInstance != null && !string.IsNullOrEmpty(changeInfo.MaterialLocation))
                    {
                        // A queued fallback returns true and is not counted as a failure.
                        if (!ApplyMaterialToNativeParameter(familyInstance, changeInfo.MaterialLocation, newMaterialId, changeInfo.NewMaterialName, changeInfo.ParameterType))
                        {
                            ApplyFailureCount++;
                        }
                        return;
                    }
                }

                // Handle compound structure layers
                if (changeInfo.MaterialLocation?.StartsWith("Layer") == true)
                {
                    // Failures inside are counted there; missing types, structures or out-of-range
                    // layers return without counting.
                    ApplyMaterialToCompoundLayer(element, changeInfo.MaterialLocation, newMaterialId, changeInfo.NewMaterialName);
                    return;
                }

                // Handle Type Parameter
                if (changeInfo.MaterialLocation == "Type Parameter")
                {
                    var familyInstance = element as FamilyInstance;
                    if (familyInstance != null)
                    {
                        var typeParam = familyInstance.Symbol.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                        if (typeParam != null)
                        {
                            if (!typeParam.IsReadOnly)
                            {
                                // This writes the type, so every instance of that family type
                                // changes.
                                typeParam.Set(newMaterialId);
                                return;
                            }
                            else
                            {
                                Log.Warning("[ApplyMaterialChange] Type Parameter is read-only!");
                            }
                        }
                        else
                        {
                            Log.Warning("[ApplyMaterialChange] Type Parameter not found!");
                        }
                    }
                }

                // Handle compound parts and solids - Try parameter approach first, fall back to geometry editing
                if (changeInfo.MaterialLocation?.StartsWith("Part") == true ||
                    changeInfo.MaterialLocation?.StartsWith("Solid") == true)
                {
                    var familyInstance = element as FamilyInstance;
                    // Try to apply via parameter first (if Part_N_Material parameter exists)
                    if (familyInstance != null && TryApplyMaterialUsingParameter(familyInstance, changeInfo, newMaterialId))
                    {
                        return;
                    }

                    // Reached with a null instance too; that case logs and returns without adding
                    // to ApplyFailureCount.
                    ApplyMaterialToFamilyGeometry(familyInstance, changeInfo, newMaterialId);
                    return;
                }

                Log.Warning($"[ApplyMaterialChange] No matching condition for MaterialLocation: {changeInfo.MaterialLocation}");
                // Reached by unknown locations and by branches above that fell through without
                // writing.
                ApplyFailureCount++; // Unknown location categories cannot be reconciled.
            }
            catch (Exception ex)
            {
                Log.Error("[ApplyMaterialChange] Failed to apply material change", ex);
                ApplyFailureCount++;
            }
        }

        private bool ApplyMaterialToNativeParameter(FamilyInstance familyInstance, string parameterName, ElementId materialId, string materialName, string parameterType)
        {
            try
            {
                // Looked up by display name on the instance and on its type separately.
                var instanceParam = familyInstance.LookupParameter(parameterName);
                var typeParam = familyInstance.Symbol.LookupParameter(parameterName);

                bool instanceWritable = instanceParam != null && !instanceParam.IsReadOnly;
                // True when the type has the parameter and the instance either lacks it or cannot
                // write it; the type parameter's own read-only flag is not checked here.
                bool typeWritable = typeParam != null && (instanceParam == null || instanceParam.IsReadOnly);

                // "Type" writes the type parameter, so every instance of the type changes; it
                // fails if the type lacks the parameter or it is read-only.
                if (parameterType == "Type")
                {
                    // Apply to type parameter (modifies the type)
                    if (typeParam != null && !typeParam.IsReadOnly)
                    {
                        var oldValue = typeParam.AsElementId();
                        var oldMaterialName = oldValue != ElementId.InvalidElementId ? _document.GetElement(oldValue)?.Name : null;

                        // Set returns false when Revit rejects the value, and that is reported
                        // back as a failure.
                        var success = typeParam.Set(materialId);
                        if (!success)
                        {
                            Log.Warning($"[ApplyMaterialToNativeParameter] Set() returned false for type parameter '{parameterName}'");
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        Log.Warning("[ApplyMaterialToNativeParameter] Type parameter not found or is read-only");
                        return false;
                    }
                }
                else if (parameterType == "Instance")
                {
                    // Apply to instance parameter if it's not read-only
                    if (instanceWritable)
                    {
                        var oldValue = instanceParam.AsElementId();
                        var oldMaterialName = oldValue != ElementId.InvalidElementId ? _document.GetElement(oldValue)?.Name : null;

                        var success = instanceParam.Set(materialId);
                        if (!success)
                        {
                            Log.Warning($"[ApplyMaterialToNativeParameter] Set() returned false for instance parameter '{parameterName}'");
                            return false;
                        }
                        return true;
                    }
                    // Fall back to marking for family editing
                    else if (typeWritable)
                    {
                        // When the instance parameter cannot be written but the type has one, the
                        // change is queued for family editing under a "NativeParam:" location and
                        // counted as handled.
                        PendingFamilyChanges = PendingFamilyChanges ?? new List<ElementMaterialInfo>();
                        PendingFamilyChanges.Add(new ElementMaterialInfo
                        {
                            ElementId = familyInstance.Id.Value,
                            ElementName = familyInstance.Name,
                            ElementCategory = familyInstance.Category?.Name ?? "Unknown",
                            CurrentMaterialName = typeParam.AsElementId() != ElementId.InvalidElementId ? _document.GetElement(typeParam.AsElementId())?.Name ?? "(None)" : "(None)",
                            NewMaterialName = materialName,
                            MaterialLocation = $"NativeParam:{parameterName}",
                            ParameterType = "Instance"
                        });
                        return true;
                    }
                }

                Log.Warning($"[ApplyMaterialToNativeParameter] Could not apply material for parameter '{parameterName}'");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"[ApplyMaterialToNativeParameter] Failed to apply material to parameter '{parameterName}'", ex);
                return false;
            }
        }

        private void ApplyMaterialToCompoundLayer(Autodesk.Revit.DB.Element element, string layerLocation, ElementId materialId, string materialName)
        {
            try
            {
                // Parse layer index from location string (e.g., "Layer 1" -> 0)
                var parts = layerLocation.Split(' ');
                var layerNumber = int.Parse(parts[1]);
                var layerIndex = layerNumber - 1;

                // Get the type (HostObjAttributes which contains compound structure)
                var typeId = element.GetTypeId();
                // An element without a type, a type that is not HostObjAttributes, a missing
                // structure or an out-of-range index returns quietly without counting a failure.
                if (typeId == ElementId.InvalidElementId)
                {
                    return;
                }

                var hostAttrs = _document.GetElement(typeId) as HostObjAttributes;
                if (hostAttrs == null)
                {
                    return;
                }

                // Get compound structure
                var compoundStructure = hostAttrs.GetCompoundStructure();
                if (compoundStructure == null)
                {
                    return;
                }

                // Get layers
                var layers = compoundStructure.GetLayers();
                if (layerIndex < 0 || layerIndex >= layers.Count)
                {
                    return;
                }

                // Set the new material on the layer; the layer's other settings and the structure's
                // shell layers stay as they are
                compoundStructure.SetMaterialId(layerIndex, materialId);

                // Apply the updated compound structure back to the type
                hostAttrs.SetCompoundStructure(compoundStructure);
            }
            catch (Exception ex)
            {
                Log.Error("[ApplyMaterialToCompoundLayer] Failed to apply material to compound layer", ex);
                ApplyFailureCount++;
            }
        }

        private void ApplyMaterialToFamilyGeometry(FamilyInstance familyInstance, ElementMaterialInfo changeInfo, ElementId newMaterialId)
        {
            if (familyInstance == null)
            {
                Log.Warning("[ApplyMaterialToFamilyGeometry] FamilyInstance is null");
                return;
            }

            try
            {
                // Only editable families can be opened; a non-editable one is logged and skipped
                // without counting a failure.
                var family = familyInstance.Symbol.Family;
                if (!family.IsEditable)
                {
                    Log.Warning($"[ApplyMaterialToFamilyGeometry] Family '{family.Name}' is not editable!");
                    return;
                }

                // Edit the family
                var familyDoc = _document.EditFamily(family);
                if (familyDoc == null)
                {
                    Log.Error($"[ApplyMaterialToFamilyGeometry] Failed to open family document for '{family.Name}'");
                    return;
                }

                bool hasChanges = false;
                // The transaction belongs to the family document, not to the project.
                using (var transaction = new Transaction(familyDoc, "Change Material"))
                {
                    transaction.Start();

                    // Find the part that needs to be modified
                    // Parts are GeometryInstance objects in the family
                    var partsList = new List<(int index, Autodesk.Revit.DB.Element partElement, ElementId materialId, string location)>();

                    // Get all geometrical elements in the family
                    var fecPending = new FilteredElementCollector(familyDoc).WhereElementIsNotElementType();
                    int partIndex = 0;
                    int elementCount = 0;

                    foreach (Autodesk.Revit.DB.Element solidElement in fecPending)
                    {
                        elementCount++;

                        if (solidElement.Category != null)
                        {
                            var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
                            var geometryElement = solidElement.get_Geometry(options);

                            if (geometryElement == null)
                            {
                                continue;
                            }

                            foreach (var geomObj in geometryElement)
                            {
                                if (geomObj is Solid solid && solid.Faces.Size > 0)
                                {
                                    // This is a solid (part)
                                    var materialIds = new HashSet<ElementId>();
                                    // A HashSet makes a material used on several faces of one
                                    // solid count once for that solid.
                                    foreach (Face face in solid.Faces)
                                    {
                                        var faceMatId = face.MaterialElementId;
                                        if (faceMatId != null && faceMatId != ElementId.InvalidElementId)
                                        {
                                            materialIds.Add(faceMatId);
                                        }
                                    }

                                    foreach (var matId in materialIds)
                                    {
                                        // The index runs on across elements: element A with
                                        // materials X and Y gives Part 1 and Part 2, and element B
                                        // with X gives Part 3.
                                        partIndex++;
                                        var matName = familyDoc.GetElement(matId)?.Name ?? "Unknown";
                                        var location = $"Element: {solidElement.Id.Value}, Category: {solidElement.Category.Name}, Material: {matName}";
                                        partsList.Add((partIndex, solidElement, matId, location));
                                    }
                                }
                                else if (geomObj is GeometryInstance geomInstance)
                                {
                                    // Nested geometry instance
                                    var instanceGeometry = geomInstance.GetInstanceGeometry();
                                    if (instanceGeometry != null)
                                    {
                                        foreach (var instanceGeomObj in instanceGeometry)
                                        {
                                            if (instanceGeomObj is Solid instanceSolid && instanceSolid.Faces.Size > 0)
                                            {
                                                var materialIds = new HashSet<ElementId>();
                                                foreach (Face face in instanceSolid.Faces)
                                                {
                                                    var faceMatId = face.MaterialElementId;
                                                    if (faceMatId != null && faceMatId != ElementId.InvalidElementId)
                                                    {
                                                        materialIds.Add(faceMatId);
                                                    }
                                                }

                                                foreach (var matId in materialIds)
                                                {
                                                    partIndex++;
                                                    var matName = familyDoc.GetElement(matId)?.Name ?? "Unknown";
                                                    var location = $"Element: {solidElement.Id.Value}, Category: {solidElement.Category.Name}, Material: {matName} (via GeometryInstance)";
                                                    partsList.Add((partIndex, solidElement, matId, location));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Find the target part
                    var targetPart = partsList.FirstOrDefault(p => $"Part {p.index}" == changeInfo.MaterialLocation);

                    // A default tuple has a null element, which is how "not found" shows up.
                    if (targetPart.partElement != null)
                    {
                        var (index, partElement, oldMatId, location) = targetPart;

                        // The whole element's material parameter is written, so every solid of
                        // that element takes the new material, not just the face material that was
                        // matched.
                        var materialParam = partElement.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                        if (materialParam != null)
                        {
                            if (!materialParam.IsReadOnly)
                            {
                                var oldMatIdValue = materialParam.AsElementId();
                                var oldMatName = oldMatIdValue != ElementId.InvalidElementId ? familyDoc.GetElement(oldMatIdValue)?.Name : "Invalid";
                                var newMatName = newMaterialId != ElementId.InvalidElementId ? familyDoc.GetElement(newMaterialId)?.Name : "Invalid";

                                // The new id comes from the project document and is written in the
                                // family document as it is.
                                materialParam.Set(newMaterialId);
                                hasChanges = true;
                            }
                            else
                            {
                                Log.Warning($"[ApplyMaterialToFamilyGeometry] Material parameter is READ-ONLY!");
                            }
                        }
                        else
                        {
                            Log.Warning($"[ApplyMaterialToFamilyGeometry] Material parameter NOT FOUND on element {partElement.Id.Value}");
                        }
                    }
                    else
                    {
                        Log.Warning($"[ApplyMaterialToFamilyGeometry] Target part '{changeInfo.MaterialLocation}' NOT FOUND in parts list!");
                    }

                    // Commit only when a parameter was written; otherwise roll back so the family
                    // document is left unchanged.
                    if (hasChanges)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        Log.Warning($"[ApplyMaterialToFamilyGeometry] Rolling back transaction - no material was applied");
                        transaction.RollBack();
                    }
                }

                // Load the modified family back into the project
                if (hasChanges)
                {
                    // Loading back uses overwrite options so the project's copy of the family is
                    // replaced.
                    familyDoc.LoadFamily(_document, new Presentation.RevitApi.OverwriteFamilyLoadOptions());
                }

                // The family document is closed without saving in every path that reaches here,
                // changed or not.
                familyDoc.Close(false);
            }
            catch (Exception ex)
            {
                Log.Error("[ApplyMaterialToFamilyGeometry] Failed to edit family geometry", ex);
                // Failures when opening, scanning, committing or loading are logged and counted
                // once per change.
                ApplyFailureCount++;
            }
        }

        private bool TryApplyMaterialUsingParameter(FamilyInstance familyInstance, ElementMaterialInfo changeInfo, ElementId newMaterialId)
        {
            try
            {
                // Parse part index from MaterialLocation (e.g., "Part 3" -> 3)
                var parts = changeInfo.MaterialLocation?.Split(' ');
                // The location must be exactly two space-separated parts, "Part" and an integer;
                // "Part 3" gives index 3, while "Part_3" or "Solid 0" return false and send the
                // caller to family editing.
                if (parts == null || parts.Length != 2 || parts[0] != "Part" || !int.TryParse(parts[1], out int partIndex))
                {
                    return false;
                }

                // Look for Part_{index}_Material parameter
                var parameterName = $"Part_{partIndex}_Material";
                // Looked up on the instance only, by the same naming scheme
                // CollectMaterialParameters probes.
                var materialParam = familyInstance.LookupParameter(parameterName);

                if (materialParam == null)
                {
                    return false;
                }

                // Check if it's an ElementId type parameter (Reference.Material)
                if (materialParam.StorageType != StorageType.ElementId)
                {
                    Log.Warning($"[TryApplyMaterialUsingParameter] Parameter '{parameterName}' found but is not ElementId type (is {materialParam.StorageType})");
                    return false;
                }

                // Check if read-only
                if (materialParam.IsReadOnly)
                {
                    Log.Warning($"[TryApplyMaterialUsingParameter] Parameter '{parameterName}' is read-only");
                    return false;
                }

                var oldMatId = materialParam.AsElementId();
                var oldMatName = oldMatId != ElementId.InvalidElementId ? _document.GetElement(oldMatId)?.Name : "(None)";
                var newMatName = newMaterialId != ElementId.InvalidElementId ? _document.GetElement(newMaterialId)?.Name : "(None)";

                // Apply the material
                materialParam.Set(newMaterialId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("[TryApplyMaterialUsingParameter] Failed to apply material using parameter", ex);
                // Any exception returns false and the caller moves on to editing the family
                // geometry.
                return false;
            }
        }
    }
}
