/*
 * Lightweight summary of one material, with id, name, class, shading and appearance colors and an
 * area in square feet, built once through init-only setters; colors default to 128 gray and the id
 * to -1.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public sealed class MaterialInfoModel
{
    public long MaterialId { get; init; } = -1;
    public string Name { get; init; } = string.Empty;
    public byte ColorR { get; init; } = 128;
    public byte ColorG { get; init; } = 128;
    public byte ColorB { get; init; } = 128;
    public string MaterialClass { get; init; } = string.Empty;
    /// <summary>
    /// Zero unless set.
    /// </summary>
    public double AreaSqFt { get; init; }

    public bool UseRenderAppearance { get; init; }
    public int Transparency { get; init; }
    public int Shininess { get; init; }
    public int Smoothness { get; init; }

    public byte AppearGenericColorR { get; init; } = 128;
    public byte AppearGenericColorG { get; init; } = 128;
    public byte AppearGenericColorB { get; init; } = 128;
    public string AppearGenericImagePath { get; init; } = string.Empty;

}
