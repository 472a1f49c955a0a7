/*
 * Bundles a derivation result: a Geometry that may be null, a list of part ids, and a summary
 * string.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public sealed record CurtainWallDerivation(
    CurtainWallGeometry? Geometry,
    IReadOnlyList<int> UsedPartIds,
    string Summary);
