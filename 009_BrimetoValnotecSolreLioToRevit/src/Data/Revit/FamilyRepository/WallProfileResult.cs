namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Internal: result of capturing a wall element's "wall profile".
    /// </summary>
    /// <param name="Outcome">The capture classification — see <see cref="WallProfileOutcome"/>.</param>
    /// <param name="Reason">
    /// Human-readable explanation of the outcome (cause, not just classification).
    /// </param>
    /// <param name="Corners">Distinct corners found.</param>
    /// <param name="WorstDeviation">Max deviation observed in the profile.</param>
    internal sealed record WallProfileResult(
        WallProfileOutcome Outcome,
        string Reason,
        int Corners,
        double WorstDeviation);
}
