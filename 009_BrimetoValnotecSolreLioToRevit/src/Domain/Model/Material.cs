using System.Drawing;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Appearance part of a material. <see cref="IsTranslucent"/> flags colors with alpha &lt; 255 or
/// any cutout-map texture.
/// </summary>
public record Material(
    int Id,
    string Name,
    Color Color,
    string? TexturePath,
    string? CutoutPath,
    double Roughness,
    double Metalness,
    TextureSize? TextureSize = null,
    TextureTransform? Transform = null)
{
    public const string DefaultName = "ValnoTec Default";

    /// <summary>
    /// Id -1 marks the fallback material.
    /// </summary>
    public static Material GetDefault()
        => new(-1, DefaultName, Color.FromArgb(255, 255, 255), null, null, 0.0, 0.0);

    /// <summary>
    /// Only alpha below 255 counts, so the default opaque white is never translucent unless a
    /// cutout path is set.
    /// </summary>
    public bool IsTranslucent => Color.A < 255 || CutoutPath != null;
}
