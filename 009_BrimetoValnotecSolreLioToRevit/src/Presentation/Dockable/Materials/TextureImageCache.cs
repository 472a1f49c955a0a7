using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public static class TextureImageCache
{
    /// <summary>
    /// Budget for decoded pixels, not file size: 256 MiB holds roughly 16 RGBA images of 2048×2048.
    /// </summary>
    private const long MaxDecodedBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Brightened copies get a smaller 64 MiB budget, since each is a derived duplicate.
    /// </summary>
    private const long MaxBrightenedBytes = 64L * 1024 * 1024;

    private static readonly BoundedLruCache<string, BitmapImage> s_cache =
        new(MaxDecodedBytes, DecodedBytes, StringComparer.OrdinalIgnoreCase);

    private static readonly BoundedLruCache<string, BitmapSource> s_brightenedCache =
        new(MaxBrightenedBytes, DecodedBytes, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Memoises the case-insensitive search of the shared texture library per
    /// texture file name, including misses, for the lifetime of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> s_resolvedFileNamePaths =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Computed once per process; folders created later are not picked up.
    /// </summary>
    private static readonly string[] s_sharedTextureRoots = BuildSharedTextureRoots();

    /// <summary>
    /// Decoded pixel area × bytes per pixel, not the file's on-disk size —
    /// this is what the decoded bitmap actually retains.
    /// </summary>
    private static long DecodedBytes(BitmapSource bitmap)
        => (long)bitmap.PixelWidth * bitmap.PixelHeight * Math.Max(1, bitmap.Format.BitsPerPixel / 8);

    /// <summary>
    /// True when the path (or one of its |-joined candidates) resolves to an existing file.
    /// </summary>
    public static bool IsLoadableTexturePath(string? path)
        => !string.IsNullOrEmpty(path) && ResolveActualPath(path) != null;

    /// <summary>
    /// Returns a decoded, frozen BitmapImage for this DiffuseTexture path value
    /// (which may be a |-joined candidate list), or null if none of its candidates resolves
    /// to an existing file. Memoised process-wide — call repeatedly across rebinds.
    /// </summary>
    public static BitmapImage? GetOrLoad(string? path)
    {
        // Only successes are cached, so a path that fails to load is resolved and retried on every
        // call.
        if (path == null)
            return null;

        if (s_cache.TryGet(path, out var cached))
            return cached;

        var actualPath = ResolveActualPath(path);
        if (actualPath == null)
            return null;

        try
        {
            using var stream = new FileStream(actualPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads all pixels before the stream is disposed at the end of the using block.
            image.CacheOption   = BitmapCacheOption.OnLoad;
            image.StreamSource  = stream;
            image.EndInit();
            // Frozen so the image can be created on a worker thread and used on the UI thread.
            image.Freeze();

            s_cache.Set(path, image);
            return image;
        }
        catch (Exception ex)
        {
            Log.Error($"[TextureImageCache] {path}", ex);
            return null;
        }
    }

    /// <summary>
    /// <see cref="GetOrLoad"/> off the UI thread.
    /// </summary>
    public static Task<BitmapImage?> GetOrLoadAsync(string? path)
        => Task.Run(() => GetOrLoad(path));

    /// <summary>
    /// Brightened variant of the texture, memoised per (path, factor).
    /// </summary>
    public static BitmapSource? GetOrLoadBrightened(string? path, double factor)
    {
        // The factor is rounded to two decimals in the key, so 1.504 and 1.5 share one entry.
        string cacheKey = $"{path}|{factor:F2}";
        if (s_brightenedCache.TryGet(cacheKey, out var hit)) return hit;

        var source = GetOrLoad(path);   // also memoised already
        if (source == null) return null;

        try
        {
            var brightened = BrightenBitmap(source, factor);
            s_brightenedCache.Set(cacheKey, brightened);
            return brightened;
        }
        catch (Exception ex)
        {
            Log.Error($"[TextureImageCache] {path}", ex);
            return null;
        }
    }

    /// <summary>
    /// Pulls every colour channel toward white: <c>255 - (255 - x) / factor</c>.
    /// Alpha is left untouched.
    /// </summary>
    private static BitmapSource BrightenBitmap(BitmapSource source, double factor)
    {
        // Converting to Bgra32 first guarantees 4 bytes per pixel for the loop below.
        var fcb = new FormatConvertedBitmap(
            source,
            PixelFormats.Bgra32,
            destinationPalette: null,
            alphaThreshold: 0);

        int width  = fcb.PixelWidth;
        int height = fcb.PixelHeight;
        int stride = width * 4;

        byte[] pixels = new byte[height * stride];
        fcb.CopyPixels(pixels, stride, 0);

        // Only B, G and R are changed; byte i+3 (alpha) is skipped. With factor 2, 55 becomes 255
        // - 200/2 = 155; a factor of 1 leaves pixels unchanged.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i]     = (byte)Math.Min(255, 255 - (255 - pixels[i])     / factor);
            pixels[i + 1] = (byte)Math.Min(255, 255 - (255 - pixels[i + 1]) / factor);
            pixels[i + 2] = (byte)Math.Min(255, 255 - (255 - pixels[i + 2]) / factor);
        }

        var result = new WriteableBitmap(
            width, height,
            source.DpiX, source.DpiY,
            PixelFormats.Bgra32,
            palette: null);

        result.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        result.Freeze();

        return result;
    }

    // ---------------------------------------------------------------
    // Path resolution — each |-joined candidate is tried as-is, then by
    // file name in the shared texture library; the first existing one wins.
    // ---------------------------------------------------------------
    private static string? ResolveActualPath(string? path)
    {
        // Candidates are trimmed and empty entries dropped, so "a.png | |b.png" yields two
        // candidates.
        var candidates = path!.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var raw in candidates)
        {
            if (File.Exists(raw))
                return raw;

            var resolvedByName = TryResolveByFileNameSearch(raw);
            if (resolvedByName != null)
                return resolvedByName;
        }

        return null;
    }

    private static string? TryResolveByFileNameSearch(string rawPath)
    {
        var fileName = Path.GetFileName(rawPath);
        if (string.IsNullOrEmpty(fileName))
            return null;

        // A cached null records a miss, so an absent name never triggers another recursive
        // directory scan.
        if (s_resolvedFileNamePaths.TryGetValue(fileName, out string? cachedResolution))
            return cachedResolution;

        string? resolved = null;
        foreach (var root in s_sharedTextureRoots)
        {
            try
            {
                // Searches all subfolders; the first match wins, so duplicate names in different
                // folders resolve to whichever is found first.
                resolved = Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // An unreadable root is logged and skipped, and the next root is tried.
                Log.Error($"[TextureImageCache] {root}", ex);
            }

            if (resolved != null)
                break;
        }

        s_resolvedFileNamePaths[fileName] = resolved;
        return resolved;
    }

    private static string[] BuildSharedTextureRoots()
    {
        var roots = new List<string>();

        // Both the x86 and native common program files folders are tried; on a 32-bit system they
        // may be the same folder, which adds it twice.
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles
        })
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(folder),
                "Autodesk Shared", "Materials", "Textures");

            if (Directory.Exists(dir))
                roots.Add(dir);
        }

        return roots.ToArray();
    }
}
