using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;

/// <summary>
/// Registry specifically for wall door holes (WallSegment.DoorHoles)
/// Tracks door holes declared on wall segments and their consumption status
/// </summary>
public class DoorHoleRegistry : HoleRegistryBase
{
    /// <summary>
    /// The name shows up only as the prefix of this registry's summary log lines.
    /// </summary>
    protected override string RegistryName => "DoorHoleRegistry";

    /// <summary>
    /// Door holes come from DoorHoles, so a wall with both windows and doors is registered in both
    /// registries under the same hash.
    /// </summary>
    protected override IEnumerable<WallHole> GetHolesFromSegment(WallSegment wallSegment)
        => wallSegment.DoorHoles;

    // Alias methods for backward compatibility
    public void RegisterDoorHoleBoundaries(WallSegment wallSegment, AffineTransform3 placement)
        => RegisterHoleBoundaries(wallSegment, placement);

    /// <summary>
    /// This returns the same value as HoleCount, which counts every door hole including consumed
    /// ones.
    /// </summary>
    public int DoorHoleCount => HoleCount;
}
