using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// One mesh of a curtain wall entity in the wall's own frame: its faces, each an outline given as
/// a list of points, and the material it carries. A <see cref="CurtainWallPart"/> without the
/// part's id and kind.
/// </summary>
public sealed record CurtainWallMesh(
    IReadOnlyList<IReadOnlyList<Vector3>> Faces,
    Material Material);
