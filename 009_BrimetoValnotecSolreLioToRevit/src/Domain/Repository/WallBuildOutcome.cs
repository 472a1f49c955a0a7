using System;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

/// <summary>
/// The walls built for one wall segment, and whether a slanted wall was refused.
/// </summary>
/// <param name="WallIds">The ids of the walls created; empty when none was.</param>
/// <param name="SlantRefused">True when the segment's slant could not be built.</param>
public sealed record WallBuildOutcome(IReadOnlyList<long> WallIds, bool SlantRefused)
{
    /// <summary>A slanted wall that was refused; nothing stands.</summary>
    public static WallBuildOutcome Refused { get; } = new(Array.Empty<long>(), true);

    /// <summary>Nothing was built, without a slant refusal.</summary>
    public static WallBuildOutcome NothingCreated { get; } = new(Array.Empty<long>(), false);

    public static WallBuildOutcome Created(IReadOnlyList<long> wallIds) => new(wallIds, false);
}
