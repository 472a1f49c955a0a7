using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

// Value truth derived from a validated, normalized triangle shell; no
// native geometry types. The signed-volume (divergence) sign fixes
// orientation and ownership; the tolerance-limited surface-area residual
// is the seal / repairability signal.
internal sealed record RoofShellFacts(
    int FaceCount,
    int DegenerateFaces,
    int OpenEdges,
    int NonManifoldEdges,
    int InconsistentEdges,
    int Components,
    double SignedVolume,
    double AreaResidual,
    double TotalArea)
{
    /// <summary>
    /// Seal tolerance is 0.1% of total area, floored at 0.001; e.g. area 50 allows residual 0.05,
    /// area 0.2 still allows 0.001. Open edges are not checked here.
    /// </summary>
    public bool IsSealed =>
        FaceCount > 0 &&
        NonManifoldEdges == 0 &&
        InconsistentEdges == 0 &&
        AreaResidual <= Math.Max(0.001, 0.001 * TotalArea);

    /// <summary>
    /// Unlike IsSealed, this needs zero open edges and ignores the area residual.
    /// </summary>
    public bool IsClosed =>
        FaceCount > 0 && OpenEdges == 0 && NonManifoldEdges == 0 && InconsistentEdges == 0;

    // +1 outward (divergence volume positive), −1 inward, for a sealed shell.
    public int Outward => IsSealed && SignedVolume < 0 ? -1 : 1;
}
