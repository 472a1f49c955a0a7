/*
 * Holds one textured face: an outer point loop, a list of hole loops (possibly empty) and its
 * texture mapping.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public sealed record MeshTextureFace(
    IReadOnlyList<Vector3> Outer,
    IReadOnlyList<IReadOnlyList<Vector3>> Holes,
    TextureMapping Mapping);
