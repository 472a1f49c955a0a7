/*
 * Loads PNG icon exports stored as WPF resources and caches them by artwork name, pixel size and
 * theme. TryGet maps a PanelIcon to a file base name, then looks up or loads the bitmap. Icons
 * with no mapping, and exports that fail to load, both yield null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Globalization;
using System.Resources;
using System.Windows.Media.Imaging;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Icons;

internal static class IconCatalog
{
    /// <summary>
    /// Reads the assembly's compiled WPF resource set (the ".g" resources), where icons are looked
    /// up by path.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        typeof(IconCatalog).Assembly.GetName().Name + ".g",
        typeof(IconCatalog).Assembly);

    /// <summary>
    /// Null results are cached too, so a missing export is not retried for the same key. EyeHidden
    /// and HideElement share the "hide-element" entries.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Artwork, int Pixels, UiTheme Theme), BitmapSource?> Cache = new();

    public static string? FileBaseName(PanelIcon icon)
        => icon switch
        {
            PanelIcon.Eye => "eye",
            PanelIcon.EyeHidden => "hide-element",
            PanelIcon.IsolateCategory => "isolate",
            PanelIcon.HideCategory => "hide-category",
            PanelIcon.IsolateElements => "isolate-elements",
            PanelIcon.HideElement => "hide-element",
            PanelIcon.Reset => "reset",
            _ => null,
        };

    public static BitmapSource? TryGet(PanelIcon icon, int pixels, UiTheme theme)
    {
        string? artwork = FileBaseName(icon);
        if (artwork is null) return null;
        return Cache.GetOrAdd((artwork, pixels, theme), key => Load(key.Artwork, key.Pixels, key.Theme));
    }

    /// <summary>
    /// For example, the Reset icon at 24 pixels in the Dark theme resolves to
    /// presentation/resources/icons/dark/reset_24.png. Every other theme uses the base folder.
    /// </summary>
    private static string ResourcePath(string artwork, int pixels, UiTheme theme)
        => theme == UiTheme.Dark
            ? $"presentation/resources/icons/dark/{artwork}_{pixels}.png"
            : $"presentation/resources/icons/{artwork}_{pixels}.png";

    private static BitmapSource? Load(string artwork, int pixels, UiTheme theme)
    {
        try
        {
            using Stream stream = Resources.GetStream(ResourcePath(artwork, pixels, theme), CultureInfo.InvariantCulture)
                ?? throw new MissingManifestResourceException("The export is not embedded in the assembly.");
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            // OnLoad decodes the whole stream during EndInit, so the stream can be disposed when
            // the using block ends.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            // The bitmap is frozen so the shared cached instance can be used from any thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Warning($"[ScaledIcon] Could not load the {theme} {artwork} icon at {pixels}px: {ex.Message}");
            return null;
        }
    }
}
