using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
/// <summary>
/// Roof geometry record: a roof plan together with its parts.
/// </summary>
public record RoofGeometry(RoofPlan Plan, Material Material, string Layer)
{
    /// <summary>
    /// Roof parts.
    /// </summary>
    public IReadOnlyList<RoofPart> Parts { get; init; } = System.Array.Empty<RoofPart>();

    /// <summary>
    /// Fallback roof parts.
    /// </summary>
    public IReadOnlyList<RoofPart> Fallback { get; init; } = System.Array.Empty<RoofPart>();
}
