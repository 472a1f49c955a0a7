using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// How a wall leans off vertical, as read from its geometry.
    /// </summary>
    /// <param name="AngleDegrees">Off-vertical lean angle in degrees.</param>
    /// <param name="LeanDirection">Direction along the lean.</param>
    /// <param name="Pivot">Lean-anchor point on the base height.</param>
    /// <param name="BaseZ">Base height of the wall.</param>
    public sealed record SlantedWallReading(
        SlantKind Kind,
        string? Reason = null,
        double AngleDegrees = 0,
        Vector3 LeanDirection = default,
        Vector3 RunDirection = default,
        Vector3 Pivot = default,
        double BaseZ = 0,
        double TopZ = 0,
        double Thickness = 0,
        IReadOnlyList<Face>? Band = null,
        IReadOnlyList<Face>? LeaningFaces = null)
    {
        /// <summary>
        /// Shared reading for a wall that does not lean. Every other member keeps its default: no
        /// reason, zero angle and heights, default vectors and null face lists. Since positional
        /// record members are init-only, one instance serves every caller.
        /// </summary>
        public static SlantedWallReading None { get; } = new(SlantKind.None);
    }
}
