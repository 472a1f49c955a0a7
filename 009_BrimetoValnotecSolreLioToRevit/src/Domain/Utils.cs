using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tekla.Common.Geometry.Shapes;
using Tekla.Common.Geometry.Topology;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  /// <summary>
  /// Helpers shared by the import: names, folders, timings, the short-curve scale factor and the
  /// texture files.
  /// </summary>
  public static class Utils
  {
    /// <summary>Characters Revit refuses in element and type names.</summary>
    private static readonly char[] s_forbiddenNameCharacters = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

    /// <summary>The image format textures are stored in.</summary>
    public static string StoredTextureExtension => ".png";

    /// <summary>
    /// A name Revit accepts: forbidden characters and control characters removed, surrounding
    /// white space trimmed. Null gives the empty string.
    /// </summary>
    public static string SanitizeName(string? name)
    {
      if (string.IsNullOrEmpty(name)) return string.Empty;
      var kept = name.Where(c => !char.IsControl(c) && Array.IndexOf(s_forbiddenNameCharacters, c) < 0).ToArray();
      return new string(kept).Trim();
    }

    /// <summary>The folder for logs and intermediate files; created when missing.</summary>
    public static string GetTempPath()
    {
      Directory.CreateDirectory(ProductFolders.UserDataFolder);
      return ProductFolders.UserDataFolder;
    }

    /// <summary>Elapsed time as h:mm:ss.fff for the log.</summary>
    public static string FormatTime(this Stopwatch stopwatch) =>
      stopwatch.Elapsed.ToString(@"h\:mm\:ss\.fff", CultureInfo.InvariantCulture);

    /// <summary>The assembly's informational version, or its version when it has none.</summary>
    public static string GetBuildNumber()
    {
      var assembly = typeof(Utils).Assembly;
      return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? assembly.GetName().Version?.ToString()
        ?? string.Empty;
    }

    /// <summary>
    /// The factor geometry is built at so that its shortest distance is longer than Revit's short
    /// curve tolerance; 1 when it already is (or when there is no distance to measure).
    /// </summary>
    public static double FindScaleFactor(double smallestDistance, double shortCurveTolerance)
    {
      if (!(smallestDistance > 0) || double.IsInfinity(smallestDistance) || smallestDistance > shortCurveTolerance) return 1.0;
      return Math.Floor(shortCurveTolerance / smallestDistance) + 1;
    }

    /// <summary>Shortest edge of the faces' outlines and holes; infinity when there is none.</summary>
    public static double FindSmallestDistance(List<Face> faces)
    {
      var smallest = double.PositiveInfinity;
      foreach (var face in faces)
      {
        smallest = Math.Min(smallest, ShortestEdge(face.Vertices));
        foreach (var hole in face.Holes) smallest = Math.Min(smallest, ShortestEdge(hole.Vertices));
      }
      return smallest;
    }

    /// <summary>Shortest edge of the disks' paths, or the smallest radius when shorter.</summary>
    public static double FindSmallestDistance(List<SweptDiskSolid> sweptDisks)
    {
      var smallest = double.PositiveInfinity;
      foreach (var disk in sweptDisks)
      {
        if (disk.Radius > 0) smallest = Math.Min(smallest, disk.Radius);
        foreach (var edge in disk.Wire.Edges)
        {
          var length = edge switch
          {
            EdgeLineSegment3 line => line.Segment.Extent,
            EdgeArc3 arc => Math.Abs(arc.Arc.GetLength()),
            EdgePolyLineSegment3 polyline => ShortestEdge(polyline.Vertices, closed: false),
            _ => double.PositiveInfinity,
          };
          if (length > 0) smallest = Math.Min(smallest, length);
        }
      }
      return smallest;
    }

    /// <summary>Revit transparency (0 opaque to 100 clear) for a colour's alpha.</summary>
    public static int CalculateTransparency(byte alpha) => (int)Math.Round((255 - alpha) * 100.0 / 255.0);

    /// <summary>
    /// Saves the image as <paramref name="basePath"/> plus <see cref="StoredTextureExtension"/>
    /// and, when it has transparent pixels, its cutout (white opaque, black clear) beside it with
    /// the suffix "_cutout". The cutout path is null for an opaque image.
    /// </summary>
    public static (string savedColorFile, string savedTextureFile) SaveSeparatelyColorAndTransparency(byte[] imageBytes, string basePath)
    {
      BitmapSource image;
      using (var stream = new MemoryStream(imageBytes))
      {
        image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
      }
      string colorFile = basePath + StoredTextureExtension;
      SavePng(image, colorFile);

      var pixels = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
      int width = pixels.PixelWidth, height = pixels.PixelHeight;
      var bgra = new byte[width * height * 4];
      pixels.CopyPixels(bgra, width * 4, 0);
      var alpha = new byte[width * height];
      for (int i = 0; i < alpha.Length; i++) alpha[i] = bgra[i * 4 + 3];
      if (alpha.All(a => a == 255)) return (colorFile, null);

      string cutoutFile = basePath + "_cutout" + StoredTextureExtension;
      SavePng(BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, alpha, width), cutoutFile);
      return (colorFile, cutoutFile);
    }

    /// <summary>
    /// Saves a copy of the image mirrored left to right beside it (suffix "_mirrored") and returns
    /// its path.
    /// </summary>
    public static string SaveMirroredCopy(string path)
    {
      string mirrored = Path.Combine(
        Path.GetDirectoryName(path) ?? string.Empty,
        Path.GetFileNameWithoutExtension(path) + "_mirrored" + StoredTextureExtension);
      BitmapSource image;
      using (var stream = File.OpenRead(path))
      {
        image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
      }
      SavePng(new TransformedBitmap(image, new ScaleTransform(-1, 1)), mirrored);
      return mirrored;
    }

    private static void SavePng(BitmapSource image, string path)
    {
      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(image));
      using var file = File.Create(path);
      encoder.Save(file);
    }

    private static double ShortestEdge(IReadOnlyList<Tekla.Common.Geometry.Vector3> points, bool closed = true)
    {
      var smallest = double.PositiveInfinity;
      int count = closed ? points.Count : points.Count - 1;
      for (int i = 0; i < count; i++)
      {
        var length = points[i].DistanceTo(points[(i + 1) % points.Count]);
        if (length > 0) smallest = Math.Min(smallest, length);
      }
      return smallest;
    }
  }
}
