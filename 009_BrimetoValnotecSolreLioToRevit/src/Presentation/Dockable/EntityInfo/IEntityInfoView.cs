/*
 * View-model types for the entity info panel. FamilyTypeItemViewModel wraps a family type item and
 * decodes its preview bytes into a thumbnail. LengthParameterModel is a plain record of one length
 * parameter. LengthParamRowViewModel holds one editable length in millimetres, with a slider range
 * fixed around its starting value and a callback that commits the value. SelectionResolution
 * carries the category, the element ids and the info resolved from the current selection.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo;

public sealed class FamilyTypeItemViewModel : Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm.ViewModelBase
{
    public FamilyTypeItem Item { get; }
    public long SymbolId => Item.SymbolId;
    public string FamilyName => Item.FamilyName;
    public string TypeName => Item.TypeName;
    public System.Windows.Media.ImageSource? ThumbnailImage { get; }
    public bool HasThumbnail => ThumbnailImage != null;

    public FamilyTypeItemViewModel(FamilyTypeItem item)
    {
        Item = item;
        // A thumbnail is decoded only from non-empty preview bytes. If decoding throws, the
        // exception is swallowed, ThumbnailImage stays null and HasThumbnail reports false.
        var bytes = item.PreviewBytes;
        if (bytes != null && bytes.Length > 0)
        {
            try
            {
                using var ms = new System.IO.MemoryStream(bytes);
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.StreamSource = ms;
                // OnLoad makes EndInit read the whole stream, so the image stays valid after the
                // using statement disposes the MemoryStream.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.EndInit();
                // Freezing makes the bitmap immutable, so WPF can use it from threads other than
                // the one that created it.
                img.Freeze();
                ThumbnailImage = img;
            }
            catch (System.Exception) { }
        }
    }
}

public sealed class LengthParameterModel
{
    public long ParameterId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string DisplayValue { get; init; } = string.Empty;
    public double ValueMm { get; init; }
    public bool IsReadOnly { get; init; }
}

public class LengthParamRowViewModel : Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm.ViewModelBase {
    private readonly System.Action _commitCallback;
    private double _rawValue;      // current value (mm); may go outside the slider range
    private readonly double _initialValueMm;

    public string ParamName { get; }
    public bool IsReadOnly { get; }
    /// <summary>Inverse of <see cref="IsReadOnly"/> for simple visibility bindings.</summary>
    public bool NotIsReadOnly => !IsReadOnly;
    // Slider range: value ± 5000 mm.
    public double SliderMin { get; }
    public double SliderMax { get; }
    public long ParameterId { get; }

    /// <summary>
    /// Slider drag value — clamped to the slider range.
    /// Drives the Slider Value and the second (monitor) line.
    /// </summary>
    public double SliderValue {
        // The raw value can sit outside the range while the slider is pinned to its edge. For
        // example, a start of 1000 gives a range of -4000 to 6000; typing 8000 makes the slider
        // show 6000, while DisplayValue still shows 8000 mm.
        get => System.Math.Clamp(_rawValue, SliderMin, SliderMax);
        set {
            // Changes of 0.001 mm or less raise no notifications. Dragging never calls the commit
            // callback, so the caller must commit through CommitValue.
            if (System.Math.Abs(_rawValue - value) > 0.001) {
                _rawValue = value;
                OnPropertyChanged(nameof(SliderValue));
                OnPropertyChanged(nameof(DisplayValue));
                OnPropertyChanged(nameof(SliderValueText));
            }
        }
    }

    public string DisplayValue => Brimeto.Valnotec.SolreLioToRevit.Domain.Localization.UiFormat.Number(_rawValue, "F0") + " mm";

    public string SliderValueText {
        get => Brimeto.Valnotec.SolreLioToRevit.Domain.Localization.UiFormat.Number(_rawValue, "F0");
        set {
            // Text that does not parse leaves the value unchanged and skips the commit. Parsed
            // text is stored without clamping and is committed at once.
            if (Brimeto.Valnotec.SolreLioToRevit.Domain.Localization.UiFormat.TryParseDouble(value, out var val)) {
                _rawValue = val;
                OnPropertyChanged(nameof(SliderValue));
                OnPropertyChanged(nameof(DisplayValue));
                OnPropertyChanged(nameof(SliderValueText));
                _commitCallback();
            }
        }
    }

    public LengthParamRowViewModel(string paramName, long parameterId, double valueMm, bool isReadOnly, System.Action commitCallback) {
        ParamName = paramName;
        ParameterId = parameterId;
        IsReadOnly = isReadOnly;
        _commitCallback = commitCallback;
        _rawValue = valueMm;
        _initialValueMm = valueMm;

        // The range is set once from the starting value and does not follow later edits.
        SliderMin = valueMm - 5000;
        SliderMax = valueMm + 5000;
    }

    /// <summary>The actual current value in mm (may exceed the displayed range).</summary>
    public double RawValue => _rawValue;
    /// <summary>
    /// Uses the same 0.001 mm tolerance as the slider setter, measured against the value given to
    /// the constructor.
    /// </summary>
    public bool IsDirty => System.Math.Abs(_rawValue - _initialValueMm) > 0.001;

    /// <summary>Invokes the commit callback for the current value.</summary>
    public void CommitValue() => _commitCallback();
}

/// <summary>
/// Immutable result of resolving the current Revit selection.
/// </summary>
public readonly struct SelectionResolution
{
    public long? CategoryId { get; init; }
    /// <summary>
    /// In a default instance this list and Info are null.
    /// </summary>
    public List<long> SelectedElementIds { get; init; }
    public ElementInfoModel Info { get; init; }
}
