/*
 * Immutable data for one curtain wall part; Faces holds each face as its own list of points, and
 * Material defaults to null.
 */
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public sealed record CurtainWallPart(
    int Id,
    CurtainWallPartKind Kind,
    IReadOnlyList<IReadOnlyList<Vector3>> Faces,
    Material? Material = null);
