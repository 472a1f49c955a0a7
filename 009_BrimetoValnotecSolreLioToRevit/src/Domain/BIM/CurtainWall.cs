using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum CurtainWallPartKind
{
    /// <summary>
    /// Zero is the default for an unset enum value, so a part whose kind was never assigned reads
    /// as Unknown.
    /// </summary>
    Unknown = 0,
    Panel = 1,
    Frame = 2,
    Mullion = 3,
}

/// <summary>
/// Each face is an outline given as a list of points.
/// </summary>
public sealed record CurtainWallPart(
    int Id,
    CurtainWallPartKind Kind,
    IReadOnlyList<IReadOnlyList<Vector3>> Faces,
    Material? Material = null);
