using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Names the per-size Revit materials a textured ValnoTec material expands
/// into — either by placement (the shared mesh papers) or by size.
/// </summary>
public static class TextureMaterialNames
{
    private const double MillimetresPerFoot = 304.8;

    /// <summary>The per-size material name is the ValnoTec material name
    /// plus the size in whole millimetres, so textures shown at different
    /// sizes get different materials.</summary>
    public static string ForVariant(string baseName, TextureSize size) =>
        $"{baseName} ({Describe(size)})";

    /// <summary>Shared mesh-paper material for one placement. Size, offset,
    /// angle and mirroring are hashed into a short token, so the same
    /// placement always yields the same name.</summary>
    public static string ForPlacedVariant(string baseName, MeshTexturePatchPlacement placement)
    {
        // The "mesh-v1" prefix is part of the hashed text, so changing it or the field order
        // renames every placed material.
        var identity = string.Create(
            CultureInfo.InvariantCulture,
            $"mesh-v1|{Quanta(placement.Size.WidthFeet)}|{Quanta(placement.Size.HeightFeet)}|" +
            $"{Quanta(placement.Transform.OffsetXFeet)}|{Quanta(placement.Transform.OffsetYFeet)}|" +
            $"{Math.Round(placement.Transform.AngleDegrees * 10000.0, MidpointRounding.AwayFromZero)}|" +
            $"{placement.Mirrored}");
        // Only the first 4 digest bytes are kept, giving 8 hex characters; distinct placements can
        // share a token.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)), 0, 4)
            .ToLowerInvariant();
        // The visible size is the ValnoTec size, while the hash covers the placement size, so two
        // names may show the same size and differ only by token.
        return $"{baseName} ({Describe(placement.ValnoTecSize)}, {hash})";
    }

    /// <summary>Width x height in whole millimetres.</summary>
    public static string Describe(TextureSize size) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Millimetres(size.WidthFeet)} x {Millimetres(size.HeightFeet)} mm");

    /// <summary>ValnoTec textures arrive as bare bytes with no file name, so
    /// the name is taken from the first bytes of the content digest and is
    /// the same for equal images.</summary>
    public static string ForUnnamedTexture(byte[] image) =>
        "ValnoTec Texture " + Convert.ToHexString(SHA256.HashData(image), 0, 4).ToLowerInvariant();

    /// <summary>Color proxies are named by their ARGB value, so equal colors
    /// reuse one material.</summary>
    public static string ForUnnamedColor(System.Drawing.Color color) =>
        string.Create(CultureInfo.InvariantCulture,
            $"ValnoTec Color {color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");

    /// <summary>
    /// Away-from-zero rounding: 0.5 mm becomes 1 and -0.5 mm becomes -1. One foot gives 305 (304.8
    /// rounded).
    /// </summary>
    internal static long Millimetres(double feet) =>
        (long)Math.Round(feet * MillimetresPerFoot, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Example: 1.000004 feet and 1.0000041 feet both become 100000.
    /// </summary>
    private static long Quanta(double feet) =>
        // Hundred-thousandths of a foot, so equal values land on equal tokens
        // despite floating-point noise.
        (long)Math.Round(feet * 100_000.0, MidpointRounding.AwayFromZero);
}

/// <summary>Displayed sketch size of a texture variant, in decimal feet.</summary>
public readonly record struct TextureSize(double WidthFeet, double HeightFeet)
{
    /// <summary>True when width and height each differ by no more than the
    /// given fraction of the larger value.</summary>
    public bool IsWithin(TextureSize other, double relativeTolerance) =>
        Math.Abs(WidthFeet - other.WidthFeet) <= relativeTolerance * Math.Max(Math.Abs(WidthFeet), Math.Abs(other.WidthFeet)) &&
        Math.Abs(HeightFeet - other.HeightFeet) <= relativeTolerance * Math.Max(Math.Abs(HeightFeet), Math.Abs(other.HeightFeet));
}

/// <summary>
/// Offset, in decimal feet, and rotation, in degrees, of a texture placement.
/// </summary>
public readonly record struct TextureTransform(
    double OffsetXFeet,
    double OffsetYFeet,
    double AngleDegrees);
