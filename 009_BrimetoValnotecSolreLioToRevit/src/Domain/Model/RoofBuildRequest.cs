using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>Everything <see cref="RoofBuilder"/> needs to build one roof.</summary>
public sealed record RoofBuildRequest(
    string Name,
    RoofPlan Plan,
    Material Material,
    string Tag,
    EntityProductInformation Information)
{
    /// <summary>The pieces of the roof, each with its own plan.</summary>
    public IReadOnlyList<RoofPart> Parts { get; init; } = [];

    /// <summary>Substitute parts to try when the requested plan cannot be built.</summary>
    public IReadOnlyList<RoofPart> Fallback { get; init; } = [];

    /// <summary>Tells whether the build has been cancelled.</summary>
    public Func<bool>? IsCancelled { get; init; }
}

/// <summary>One part of a roof: its plan and its role.</summary>
public sealed record RoofPart(RoofPlan Plan, string Role);
