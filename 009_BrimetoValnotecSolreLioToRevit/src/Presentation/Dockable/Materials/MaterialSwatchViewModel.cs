using System.Windows;
using System.Windows.Media;

using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;


namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;
/// <summary>
/// View model for one material tile; holds a flat colour fill and, when one loads, a texture brush
/// that takes precedence over it.
/// </summary>
public sealed class MaterialSwatchViewModel : ViewModelBase
{
    private string _name = string.Empty;

    private Color  _swatchColor;
    private Brush  _swatchBrush = Brushes.Transparent;
    private Brush? _textureBrush;
    private bool   _isSelected;
    private int    _transparency;
    private int    _textureLoadVersion;


    private string _materialClass = string.Empty;
    private int    _shininess;
    private int    _smoothness;

    public long     MaterialId { get; set; }





    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }





    public Color SwatchColor
    {
        get => _swatchColor;
        set { if (SetProperty(ref _swatchColor, value)) RefreshFlatBrush(); }
    }

    /// <summary>
    /// The brush actually drawn by the view — either the flat colour fill (set
    /// by <see cref="RefreshFlatBrush"/>) or a loaded texture image (set by
    /// <see cref="BeginLoadTexture"/>).
    /// </summary>
    public Brush SwatchBrush
    {
        get => _swatchBrush;
        private set => SetProperty(ref _swatchBrush, value);
    }

    /// <summary>
    /// (Re)builds the flat-colour fallback shown when this material has no
    /// usable texture. Only applies while no texture is loaded.
    /// </summary>
    private void RefreshFlatBrush()
    {
        // A loaded texture always wins, so colour changes are ignored until the texture is
        // cleared.
        if (_textureBrush != null) return;

        var brush = new SolidColorBrush(_swatchColor);
        // Frozen so the brush can be shared and read from any thread.
        brush.Freeze();
        SwatchBrush = brush;
    }

    /// <summary>
    /// Resolves this material's texture off the UI thread and swaps
    /// <see cref="SwatchBrush"/> in place once it lands. Safe to call
    /// repeatedly (e.g. on rebind); an empty path falls back to the flat colour.
    /// </summary>
    public void BeginLoadTexture(string? imagePath)
    {
        _textureLoadVersion++;
        if (string.IsNullOrEmpty(imagePath))
        {
            ClearTexture();
            return;
        }

        // Fire-and-forget: any failure is caught and logged inside LoadTextureAsync, so nothing
        // surfaces here.
        _ = LoadTextureAsync(imagePath);
    }

    private void ClearTexture()
    {
        if (_textureBrush == null) return;

        _textureBrush = null;
        RefreshFlatBrush();
    }

    private async Task LoadTextureAsync(string imagePath)
    {
        var version = _textureLoadVersion;
        try
        {
            // Runs the disk search and decode on the thread pool; the continuation resumes on the
            // calling context.
            var source = await TextureImageCache.GetOrLoadAsync(imagePath);
            if (version != _textureLoadVersion) return;
            if (source == null)
            {
                ClearTexture();
                return;
            }

            // Crop toward the image's centre so the texture fills the swatch.
            var brush = new ImageBrush(source)
            {
                Stretch = Stretch.UniformToFill,
                Viewbox = new System.Windows.Rect(0.35, 0.35, 0.3, 0.3)
            };
            brush.Freeze();

            // Recorded before swapping so a later SwatchColor change does not overwrite the
            // texture with the flat fill.
            _textureBrush = brush;
            SwatchBrush = brush;
        }
        catch (Exception ex)
        {
            Domain.Log.Error($"[MaterialSwatchViewModel] '{imagePath}'", ex);
        }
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

    public string MaterialClass
    {
        get => _materialClass;
        set => SetProperty(ref _materialClass, value);
    }


    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
                OnPropertyChanged(nameof(BorderColor));
        }
    }

    /// <summary>
    /// Highlight colour for the selected tile; unselected tiles draw an invisible border.
    /// </summary>
    public Color BorderColor => _isSelected ? Color.FromRgb(0, 154, 217) : Colors.Transparent;

    /// <summary>
    /// Clears selection on <paramref name="previous"/> and selects
    /// <paramref name="current"/> in one step, so only one swatch is
    /// selected at a time.
    /// </summary>
    public static void UpdateSelection(MaterialSwatchViewModel? previous, MaterialSwatchViewModel? current)
    {
        // Deselect first so previous and current may be the same swatch and still end selected.
        if (previous != null) previous.IsSelected = false;
        if (current  != null) current.IsSelected  = true;
    }
}
