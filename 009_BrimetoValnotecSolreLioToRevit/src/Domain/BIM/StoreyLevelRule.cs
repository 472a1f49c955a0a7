namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// The result of resolving a wall stack against the import's storeys and the project's levels.
/// </summary>
public readonly record struct StoreyLevelDecision(
    StoreyLevelOutcome Outcome,
    LevelCandidate? Level = null,
    StoreyHeight? Storey = null,
    LevelCandidate? LevelAbove = null);

/// <summary>
/// Maps a wall stack onto the project's levels, via the import's storeys.
/// </summary>
public static class StoreyLevelRule
{
    private const double MillimetresPerFoot = 304.8;

    /// <summary>One millimetre, in feet.</summary>
    private const double MoveEpsilonFeet = 1.0 / MillimetresPerFoot;

    /// <summary>
    /// Keeps a level at the import level's own elevation, give or take rounding, from counting as a
    /// level above it.
    /// </summary>
    private const double LevelEpsilonFeet = 1e-6;

    /// <summary>
    /// Resolves a wall stack onto a project level, from the import's storeys and the
    /// building's levels.
    /// </summary>
    /// <param name="storeys">The import's storeys, as <see cref="StoreyScan.Find"/> read them.</param>
    /// <param name="buildingStoryLevels">The project's levels, in any order.</param>
    /// <param name="importLevel">The level the import itself is placed on.</param>
    /// <param name="toleranceMm">How far above the import level a storey must stand to count.</param>
    public static StoreyLevelDecision Decide(IReadOnlyList<StoreyHeight> storeys, IEnumerable<LevelCandidate> buildingStoryLevels, LevelCandidate importLevel, int toleranceMm)
    {
        // With no storeys there is nothing to compare against, so the project's levels are not
        // even looked at.
        if (storeys.Count == 0)
        {
            return new StoreyLevelDecision(StoreyLevelOutcome.NoStorey);
        }

        // Elevation order, identifier as the tie-break — a level stood at exactly the import's own
        // elevation is not a level *above* it, so the bar is the epsilon, not an exact comparison.
        List<LevelCandidate> levels = [.. buildingStoryLevels
            .Where(level => level.ElevationFeet > importLevel.ElevationFeet + LevelEpsilonFeet)
            .OrderBy(level => level.ElevationFeet)
            .ThenBy(level => level.Id)];

        if (levels.Count == 0)
        {
            return new StoreyLevelDecision(StoreyLevelOutcome.NoSecondLevel);
        }

        LevelCandidate first = levels[0];

        // The tolerance goes through LevelAssignment.ClampToleranceMm before conversion, so a
        // tolerance out of range is not used as given.
        double toleranceFeet = LevelAssignment.ClampToleranceMm(toleranceMm) / MillimetresPerFoot;

        // The lowest storey standing more than the tolerance above the import level is the one the
        // stack is placed against; storeys at or below that bar are ignored.
        StoreyHeight? storey = storeys
            .Where(s => s.ElevationFeet > importLevel.ElevationFeet + toleranceFeet)
            .OrderBy(s => s.ElevationFeet)
            .FirstOrDefault();

        if (storey is null)
        {
            return new StoreyLevelDecision(StoreyLevelOutcome.NoStoreyAboveFirstLevel, Level: first);
        }

        // A storey within a millimetre of the first level needs no move.
        if (Math.Abs(storey.ElevationFeet - first.ElevationFeet) < MoveEpsilonFeet)
        {
            return new StoreyLevelDecision(StoreyLevelOutcome.AlreadyAtStorey, Level: first, Storey: storey);
        }

        // A storey standing at or past the next level, within the tolerance, belongs to that level.
        LevelCandidate? next = levels.Skip(1).FirstOrDefault();

        // A storey at or above the next level minus the tolerance belongs to that level; with a
        // 100 mm tolerance and a next level at 20 ft, a storey at 19.7 ft qualifies.
        if (next is not null && storey.ElevationFeet >= next.ElevationFeet - toleranceFeet)
        {
            return new StoreyLevelDecision(StoreyLevelOutcome.BelongsToLevelAbove, Level: first, Storey: storey, LevelAbove: next);
        }

        // Otherwise the storey lies between the first and next levels, or above the first with no
        // next level, and the stack moves; LevelAbove is null when there is no next level.
        return new StoreyLevelDecision(StoreyLevelOutcome.Move, Level: first, Storey: storey, LevelAbove: next);
    }
}
