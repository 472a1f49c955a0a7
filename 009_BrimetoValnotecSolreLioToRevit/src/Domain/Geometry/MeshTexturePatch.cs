/*
 * Groups faces, given as integers, with an optional placement, an optional rejection and a
 * smoothing flag.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public sealed record MeshTexturePatch(
    IReadOnlyList<int> Faces,
    MeshTexturePatchPlacement? Placement,
    MeshTexturePatchRejection? Rejection,
    bool Smooth);
