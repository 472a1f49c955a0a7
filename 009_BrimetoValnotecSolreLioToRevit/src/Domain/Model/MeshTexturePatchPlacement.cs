namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Placement derived for one imported mesh patch relative to its shared ValnoTec material texture.
/// </summary>
public readonly record struct MeshTexturePatchPlacement(
    TextureSize Size,
    TextureTransform Transform,
    bool Mirrored,
    TextureSize ValnoTecSize,
    double Deviation);
