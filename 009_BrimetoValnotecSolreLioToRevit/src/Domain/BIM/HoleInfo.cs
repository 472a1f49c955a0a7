using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Describes a hole (profile-based void) to cut into a floor or ceiling.
    /// Pure data — no Revit API calls.
    /// </summary>
    /// <param name="Footprint2D">XY vertices of the hole footprint (closed profile).</param>
    /// <param name="HoleZ">Z elevation of the top of the penetrated surface.</param>
    /// <param name="ParentFloorZ">Z elevation of the floor element that contains this hole.</param>
    /// <param name="MinX">Minimum X of the footprint polygon.</param>
    /// <param name="MaxX">Maximum X of the footprint polygon.</param>
    /// <param name="MinY">Minimum Y of the footprint polygon.</param>
    /// <param name="MaxY">Maximum Y of the footprint polygon.</param>
    public record HoleInfo(
        List<Vector2> Footprint2D,
        double HoleZ,
        double ParentFloorZ,
        double MinX,
        double MaxX,
        double MinY,
        double MaxY);
}
