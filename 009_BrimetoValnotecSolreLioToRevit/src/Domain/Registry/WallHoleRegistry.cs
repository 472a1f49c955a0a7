using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;

/// <summary>
/// Registry specifically for wall window holes (WallSegment.Holes)
/// Tracks window holes declared on wall segments and their consumption status
/// </summary>
public class WallHoleRegistry : HoleRegistryBase
{
    /// <summary>
    /// The name shows up only as the prefix of this registry's summary log lines.
    /// </summary>
    protected override string RegistryName => "WallHoleRegistry";

    /// <summary>
    /// Only window holes are tracked here, because door holes come from DoorHoles and are kept in a
    /// separate registry.
    /// </summary>
    protected override IEnumerable<WallHole> GetHolesFromSegment(WallSegment wallSegment)
        => wallSegment.Holes;

    // Alias methods for backward compatibility
    public void RegisterWindowHoleBoundaries(WallSegment wallSegment, AffineTransform3 placement)
        => RegisterHoleBoundaries(wallSegment, placement);
}
