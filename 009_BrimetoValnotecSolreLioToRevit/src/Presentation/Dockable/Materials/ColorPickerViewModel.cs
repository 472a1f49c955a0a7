/*
 * Holds a color picker's state as HSV plus the RGB bytes, hex text, pure-hue color and selected
 * color derived from it, and keeps them in step. RGB and hex edits convert to HSV and go through
 * SetHsv. SetHsv clamps, rebuilds the RGB side in UpdateFromHsv and raises HsvChanged. Setting
 * SelectedColor directly recomputes RGB and HSV from the color instead. Preset swatches are read
 * from a JSON file on construction and saved after each add or clear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.Persistence;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public class PresetColorViewModel
{
    public Color Color { get; set; }
    public System.Windows.Input.ICommand? SelectCommand { get; set; }
}

public class ColorPickerViewModel : Mvvm.ViewModelBase
{
    private double _hue;
    private double _saturation = 1.0;
    private double _value = 1.0;

    private Color _selectedColor;
    private Color _originalColor;
    private Color _svHueColor = Color.FromRgb(255, 0, 0);

    private byte _r;
    private byte _g;
    private byte _b;
    private string _hexText = "FFFFFF";
    /// <summary>
    /// Set while the code writes R, G, B and HexText itself; the setters then only store the value
    /// and don't convert back, so one edit doesn't loop through the other fields.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// Shared by every instance; presets are stored as a JSON array of six-digit hex strings.
    /// </summary>
    internal static string PresetsPath { get; set; } = ProductFolders.UserDataFile("ColorPresets.json");

    private const int MaxPresets = 24;

    public ObservableCollection<PresetColorViewModel> Presets { get; } = [];

    public Color SelectedColor
    {
        get => _selectedColor;
        set
        {
            // This path bypasses SetHsv and derives hue with RgbToHsv, so a gray color resets hue
            // to 0.
            if (SetProperty(ref _selectedColor, value))
            {
                UpdateRgbFromInternal();
                UpdateHsvFromInternal();
            }
        }
    }

    public Color OriginalColor
    {
        get => _originalColor;
        set => SetProperty(ref _originalColor, value);
    }

    public Color SvHueColor
    {
        get => _svHueColor;
        set => SetProperty(ref _svHueColor, value);
    }

    public byte R
    {
        get => _r;
        set
        {
            if (SetProperty(ref _r, value) && !_isUpdating)
            {
                UpdateFromRgb();
            }
        }
    }

    public byte G
    {
        get => _g;
        set
        {
            if (SetProperty(ref _g, value) && !_isUpdating)
            {
                UpdateFromRgb();
            }
        }
    }

    public byte B
    {
        get => _b;
        set
        {
            if (SetProperty(ref _b, value) && !_isUpdating)
            {
                UpdateFromRgb();
            }
        }
    }

    public string HexText
    {
        get => _hexText;
        set
        {
            if (SetProperty(ref _hexText, value) && !_isUpdating)
            {
                // Only exactly six characters are parsed, so partial typing is stored with no
                // effect. For example, "ff8000" gives 255, 128, 0, passes through HSV (hue about
                // 30.1°) and is rewritten as "FF8000". Bad digits are logged and the text is left
                // as typed.
                if (value.Length == 6)
                {
                    try
                    {
                        byte r = Convert.ToByte(value.Substring(0, 2), 16);
                        byte g = Convert.ToByte(value.Substring(2, 2), 16);
                        byte b = Convert.ToByte(value.Substring(4, 2), 16);
                        SetColorFromRgb(r, g, b);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[ColorPicker] Parsing hex color '{value}'", ex);
                    }
                }
            }
        }
    }

    public Mvvm.RelayCommand AddPresetCommand { get; }
    public Mvvm.RelayCommand ClearPresetsCommand { get; }

    public event Action<double, double, double>? HsvChanged;

    internal (double h, double s, double v) CurrentHsv => (_hue, _saturation, _value);

    public ColorPickerViewModel(Color initialColor)
    {
        AddPresetCommand = new Mvvm.RelayCommand(_ => AddPreset());
        ClearPresetsCommand = new Mvvm.RelayCommand(_ => ClearPresets());

        OriginalColor = initialColor;
        SelectedColor = initialColor;

        LoadPresets();

        // Initialize HSV from initial color
        var (h, s, v) = RgbToHsv(initialColor.R, initialColor.G, initialColor.B);
        // Runs even when the SelectedColor setter above saw no change, such as an initial color
        // equal to default(Color), so every field ends up consistent.
        SetHsv(h, s, v);
    }

    public void SetHsv(double h, double s, double v)
    {
        // Hue is stored as given even at zero saturation, so dragging saturation to 0 keeps the
        // hue strip where it was.
        _hue = Math.Clamp(h, 0.0, 360.0);
        _saturation = Math.Clamp(s, 0.0, 1.0);
        _value = Math.Clamp(v, 0.0, 1.0);

        UpdateFromHsv();
        // Raised only after RGB, hex, SvHueColor and SelectedColor are rebuilt, so handlers see
        // the new state.
        HsvChanged?.Invoke(_hue, _saturation, _value);
    }

    public void SetColorFromRgb(byte r, byte g, byte b)
    {
        var (h, s, v) = RgbToHsv(r, g, b);
        SetHsv(h, s, v);
    }

    private void UpdateFromRgb()
    {
        SetColorFromRgb(_r, _g, _b);
    }

    private void UpdateFromHsv()
    {
        var (r, g, b) = HsvToRgb(_hue, _saturation, _value);

        _isUpdating = true;
        _r = r;
        OnPropertyChanged(nameof(R));
        _g = g;
        OnPropertyChanged(nameof(G));
        _b = b;
        OnPropertyChanged(nameof(B));
        // The hex text is rewritten in uppercase two-digit form, and the result is built with
        // FromRgb, so it is opaque.
        _hexText = $"{r:X2}{g:X2}{b:X2}";
        OnPropertyChanged(nameof(HexText));

        // This is the pure hue at full saturation and value: hue 200 gives 0, 170, 255.
        var (rh, gh, bh) = HsvToRgb(_hue, 1.0, 1.0);
        SvHueColor = Color.FromRgb(rh, gh, bh);

        _selectedColor = Color.FromRgb(r, g, b);
        OnPropertyChanged(nameof(SelectedColor));
        _isUpdating = false;
    }

    private void UpdateRgbFromInternal()
    {
        _isUpdating = true;
        _r = _selectedColor.R;
        OnPropertyChanged(nameof(R));
        _g = _selectedColor.G;
        OnPropertyChanged(nameof(G));
        _b = _selectedColor.B;
        OnPropertyChanged(nameof(B));
        _hexText = $"{_r:X2}{_g:X2}{_b:X2}";
        OnPropertyChanged(nameof(HexText));
        _isUpdating = false;
    }

    private void UpdateHsvFromInternal()
    {
        var (h, s, v) = RgbToHsv(_selectedColor.R, _selectedColor.G, _selectedColor.B);
        _hue = h;
        _saturation = s;
        _value = v;

        var (rh, gh, bh) = HsvToRgb(_hue, 1.0, 1.0);
        SvHueColor = Color.FromRgb(rh, gh, bh);

        HsvChanged?.Invoke(_hue, _saturation, _value);
    }

    private PresetColorViewModel CreatePreset(Color color)
    {
        // Each swatch's command captures its own color and applies only its RGB through
        // SetColorFromRgb.
        return new PresetColorViewModel
        {
            Color = color,
            SelectCommand = new Mvvm.RelayCommand(_ => SetColorFromRgb(color.R, color.G, color.B))
        };
    }

    private void LoadPresets()
    {
        try
        {
            if (File.Exists(PresetsPath))
            {
                string json = File.ReadAllText(PresetsPath);
                var list = JsonSerializer.Deserialize<List<string>>(json);

                if (list != null)
                {
                    foreach (var hex in list)
                    {
                        try
                        {
                            // Null or wrong-length entries are skipped silently, and bad hex
                            // digits are logged and skipped, so one bad entry doesn't drop the
                            // rest. A missing file leaves the list empty.
                            if (hex == null || hex.Length != 6) continue;

                            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                            byte b = Convert.ToByte(hex.Substring(4, 2), 16);

                            Color color = Color.FromRgb(r, g, b);
                            Presets.Add(CreatePreset(color));
                        }
                        catch (Exception)
                        {
                            Log.Warning($"[ColorPicker] Skipping malformed preset entry '{hex}'");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("[ColorPicker] Loading color presets", ex);
        }
    }

    private void SavePresets()
    {
        try
        {
            // The folder is created first so the first save works when it doesn't exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(PresetsPath)!);
            var list = Presets.Select(p => $"{p.Color.R:X2}{p.Color.G:X2}{p.Color.B:X2}").ToList();
            string json = JsonSerializer.Serialize(list);

            // AtomicFile so a crash mid-write can't corrupt the preset file.
            AtomicFile.WriteAllText(PresetsPath, json);
        }
        catch (Exception ex)
        {
            Log.Error("[ColorPicker] Saving color presets", ex);
        }
    }

    private void AddPreset()
    {
        var color = SelectedColor;

        // No duplicates
        if (Presets.Any(p => p.Color == color))
            return;

        Presets.Add(CreatePreset(color));

        // Limit to max presets
        if (Presets.Count > MaxPresets)
        {
            // Adding a 25th color drops the oldest one at index 0, so only the newest 24 remain.
            Presets.RemoveAt(0);
        }

        SavePresets();
    }

    private void ClearPresets()
    {
        Presets.Clear();
        // A failed save is only logged, and the in-memory list stays as changed.
        SavePresets();
    }

    #region Conversion Helpers

    /// <summary>
    /// Returns hue in [0, 360) degrees and saturation and value in [0, 1]. A spread below 0.0001
    /// counts as gray with hue 0, and black gets saturation 0.
    /// </summary>
    private static (double h, double s, double v) RgbToHsv(byte r, byte g, byte b)
    {
        double rf = r / 255.0;
        double gf = g / 255.0;
        double bf = b / 255.0;

        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double delta = max - min;

        double h = 0;
        double s = max == 0 ? 0 : delta / max;
        double v = max;

        if (delta > 0.0001)
        {
            if (max == rf)
            {
                // The % 6 can leave a negative value when blue exceeds green: (255, 0, 128) gives
                // about -30.1, which the step below turns into 329.9.
                h = 60.0 * (((gf - bf) / delta) % 6.0);
            }
            else if (max == gf)
            {
                h = 60.0 * (((bf - rf) / delta) + 2.0);
            }
            else
            {
                h = 60.0 * (((rf - gf) / delta) + 4.0);
            }

            if (h < 0) h += 360.0;
        }

        return (h, s, v);
    }

    private static (byte r, byte g, byte b) HsvToRgb(double h, double s, double v)
    {
        if (s < 0.0001)
        {
            // Near-zero saturation is treated as gray, using value alone.
            byte gray = (byte)Math.Round(v * 255.0);
            return (gray, gray, gray);
        }

        // Wrapping makes hue 360, the bottom of the hue strip, the same as 0.
        h %= 360.0;
        h /= 60.0;
        // i picks one of six 60° sectors. For example, h = 200, s = 0.5, v = 0.8 gives i = 3, f ≈
        // 0.333, p = 0.4 and q ≈ 0.667, which yields (102, 170, 204).
        int i = (int)Math.Floor(h);
        double f = h - i;

        double p = v * (1.0 - s);
        double q = v * (1.0 - (s * f));
        double t = v * (1.0 - (s * (1.0 - f)));

        (double rf, double gf, double bf) = i switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q)
        };

        // Channels are rounded to the nearest whole number before the cast.
        return ((byte)Math.Round(rf * 255.0), (byte)Math.Round(gf * 255.0), (byte)Math.Round(bf * 255.0));
    }

    #endregion
}
