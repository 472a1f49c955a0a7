/*
 * Represents one row of a material-mapping grid and raises PropertyChanged so WPF bindings
 * refresh. Assigning SelectedRevitMaterial raises its change and then recomputes
 * RevitMaterialColor by finding a Revit material with that exact name in Document. Document must
 * therefore be set before the name; setting it afterwards does not refresh the colour. A neutral
 * grey (200, 200, 200) stands in whenever no colour can be resolved. The plain auto-properties
 * raise no notifications, so changing them after binding does not update the grid.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Data entry class representing material mapping information for the grid view.
/// </summary>
public class MaterialMappingInfo : INotifyPropertyChanged
{
    private string _selectedRevitMaterial = string.Empty;
    /// <summary>
    /// Neutral grey shown until a material colour is resolved.
    /// </summary>
    private SolidColorBrush _revitMaterialColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
    private bool _isSelected;
    /// <summary>
    /// Only UpdateRevitMaterialColor reads this; it stays null until the Document setter runs.
    /// </summary>
    private Document? _document;
    private string _parameterType = "Instance";
    private bool _isParameterTypeEnabled = true;
    private string _parameterTypeTooltip = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// This and the following auto-properties raise no PropertyChanged, so set them before the row
    /// is bound.
    /// </summary>
    public string ElementName { get; set; } = string.Empty;

    public string ElementCategory { get; set; } = string.Empty;

    public long ElementId { get; set; }

    public string MaterialLocation { get; set; } = string.Empty;

    public string MaterialLocationLabel { get; set; } = string.Empty;

    public string ValnoTecMaterialName { get; set; } = string.Empty;

    public SolidColorBrush ValnoTecMaterialColor { get; set; } = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));

    public bool IsNativeParameter { get; set; }

    public ElementId? OriginalMaterialId { get; set; }

    public Document? Document
    {
        get => _document;
        // Assigning the document does not recompute RevitMaterialColor; that only happens when
        // SelectedRevitMaterial is set.
        set => _document = value;
    }

    /// <summary>
    /// Friendly material name (no material ids — the dialog works only with names).
    /// </summary>
    public string SelectedRevitMaterial
    {
        get => _selectedRevitMaterial;
        set
        {
            _selectedRevitMaterial = value;
            OnPropertyChanged(nameof(SelectedRevitMaterial));
            // Runs after the name notification and raises its own RevitMaterialColor change
            // through that property's setter.
            UpdateRevitMaterialColor();
        }
    }

    public SolidColorBrush RevitMaterialColor
    {
        get => _revitMaterialColor;
        set
        {
            _revitMaterialColor = value;
            OnPropertyChanged(nameof(RevitMaterialColor));
        }
    }

    /// <summary>
    /// Current parameter type for this material ("Type" or "Instance").
    /// </summary>
    public string ParameterType
    {
        get => _parameterType;
        set
        {
            // The equality check skips the notification when the same value is assigned again.
            if (_parameterType != value)
            {
                _parameterType = value;
                OnPropertyChanged(nameof(ParameterType));
            }
        }
    }

    /// <summary>
    /// Whether the Parameter Type ComboBox is enabled.
    /// </summary>
    public bool IsParameterTypeEnabled
    {
        get => _isParameterTypeEnabled;
        set
        {
            if (_isParameterTypeEnabled != value)
            {
                _isParameterTypeEnabled = value;
                OnPropertyChanged(nameof(IsParameterTypeEnabled));
            }
        }
    }

    /// <summary>
    /// Tooltip for the Parameter Type ComboBox.
    /// </summary>
    public string ParameterTypeTooltip
    {
        get => _parameterTypeTooltip;
        set
        {
            if (_parameterTypeTooltip != value)
            {
                _parameterTypeTooltip = value;
                OnPropertyChanged(nameof(ParameterTypeTooltip));
            }
        }
    }

    /// <summary>
    /// Example: with a document set and a material named "Brick" whose colour is (150, 75, 0), the
    /// brush becomes (150, 75, 0). A null document, an empty name, NoMaterialName or a name with no
    /// match all give grey.
    /// </summary>
    private void UpdateRevitMaterialColor()
    {
        if (_document == null || string.IsNullOrEmpty(_selectedRevitMaterial))
        {
            RevitMaterialColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            return;
        }

        // Handle no-material option
        if (_selectedRevitMaterial == MaterialManagementDialog.NoMaterialName)
        {
            RevitMaterialColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            return;
        }

        // Scans every material in the document on each call, matching names exactly and
        // case-sensitively; if two materials share the name, the first one returned wins.
        var material = new FilteredElementCollector(_document)
            .OfClass(typeof(Autodesk.Revit.DB.Material))
            .Cast<Autodesk.Revit.DB.Material>()
            .FirstOrDefault(m => m.Name == _selectedRevitMaterial);

        if (material != null)
        {
            var color = material.Color;
            // Revit's colour channels are bytes, so they map directly onto the WPF RGB values.
            RevitMaterialColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue));
        }
        else
        {
            RevitMaterialColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
