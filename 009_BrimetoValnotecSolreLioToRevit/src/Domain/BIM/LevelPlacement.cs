namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Where an element goes: the Building Story level, the element's vertical <see cref="OffsetFeet"/> above that level's elevation,
/// and whether the element lies below every level and was put on the fallback level.
/// </summary>
public readonly record struct LevelPlacement( LevelCandidate Level, Double OffsetFeet, Boolean BelowEveryLevel );

/// <summary>
/// Assigns each element of an import to a Building Story level.
/// <para>In the by-elevation mode the <see cref="LevelAssignment"/> rule is run on every element's reference elevation; in any other mode every
/// element goes on the import level.</para>
/// </summary>
/// <remarks>
/// The import level is the fallback the assignment lands on when no level sits at or below an element.
/// </remarks>
public sealed class LevelPlacer
{
    /// <param name="mode">How elements are assigned; <see cref="LevelAssignmentMode.ByElevation"/> uses the other parameters.</param>
    /// <param name="toleranceMm">How far below a level an element's lowest point may sit and still count as lying on that level, in millimetres; clamped to the accepted range.</param>
    /// <param name="buildingStoryLevels">The host model's Building Story levels; need not be sorted.</param>
    /// <param name="importLevel">The Building Story level the imported model goes on; used in single-level mode and as the assignment fallback.</param>
    public LevelPlacer( LevelAssignmentMode mode, Int32 toleranceMm, IEnumerable<LevelCandidate> buildingStoryLevels, LevelCandidate importLevel )
    {
        Mode = mode;
        ToleranceMm = LevelAssignment.ClampToleranceMm( toleranceMm );
        ImportLevel = importLevel;
        // Copied into a list so that a one-shot sequence is not consumed by the first rule before
        // the second one reads it.
        var levels = new List<LevelCandidate>( buildingStoryLevels ); // Materialised once: both rules below enumerate it.
        _rule = mode == LevelAssignmentMode.ByElevation ? new LevelAssignment( levels, importLevel, ToleranceMm ) : null;
        // A second rule over the same levels with tolerance 0. It backs ChooseAtOrBelow, so that
        // method ignores the configured tolerance.
        _atOrBelowRule = mode == LevelAssignmentMode.ByElevation ? new LevelAssignment( levels, importLevel, 0 ) : null;
    }

    private readonly LevelAssignment? _rule; // Built once for ByElevation, reused for every element; null in the other modes.
    private readonly LevelAssignment? _atOrBelowRule; // The same candidate set under the strict tolerance 0.

    /// <remarks>
    /// Per-level bookkeeping for <see cref="Describe"/>, keyed by the level's id.
    /// </remarks>
    private readonly Dictionary<Int64, ( LevelCandidate Level, Int32 Count )> _assigned = new();

    private Int32 _total;
    private Int32 _belowEveryLevel;

    /// <summary>The mode the assignments were made with; see <see cref="Describe"/>.</summary>
    public LevelAssignmentMode Mode { get; }

    /// <summary>The tolerance, clamped to its range; meaningful in <see cref="LevelAssignmentMode.ByElevation"/> only.</summary>
    public Int32 ToleranceMm { get; }

    /// <summary>The import level: the assignment fallback and the level of every element outside the by-elevation mode.</summary>
    public LevelCandidate ImportLevel { get; }

    /// <summary>
    /// Chooses the level an element belongs to: by the reference elevation in the by-elevation mode, otherwise the import level itself.
    /// </summary>
    /// <param name="referenceElevationFeet">The element's reference elevation in Revit feet.</param>
    /// <returns>The chosen level, the element's vertical offset above its elevation in Revit feet, and whether the fallback level was used.</returns>
    public LevelPlacement Choose( Double referenceElevationFeet )
    {
        // Outside ByElevation, _rule is null and Place returns the import level with
        // BelowEveryLevel false.
        return Place( _rule, referenceElevationFeet );
    }

    /// <summary>
    /// Chooses the level like <see cref="Choose"/>, but with the strict 'at or below' rule ( tolerance 0 ): the highest level at or below the reference elevation.
    /// </summary>
    public LevelPlacement ChooseAtOrBelow( Double referenceElevationFeet )
    {
        return Place( _atOrBelowRule, referenceElevationFeet );
    }

    private LevelPlacement Place( LevelAssignment? rule, Double referenceElevationFeet )
    {
        var level = ImportLevel;
        var usedFallback = false;

        if ( rule is not null )
        {
            // A non-finite reference comes back as the fallback. The offset computed below then
            // stays non-finite as well.
            var choice = rule.Choose( referenceElevationFeet );
            level = choice.Level;
            usedFallback = choice.UsedFallback;
        }

        // The offset is referenced to the chosen level's own elevation.
        return new LevelPlacement( level, OffsetFeet: referenceElevationFeet - level.ElevationFeet, usedFallback );
    }

    /// <summary>Counts one element as assigned to its level ( for <see cref="Describe"/> ).</summary>
    public void Record( LevelPlacement placement )
    {
        var level = placement.Level;

        // GetValueOrDefault gives a zero count for a level seen for the first time. The level is
        // stored again on every call, so the last placement's candidate is kept for that id.
        _assigned[level.Id] = ( level, _assigned.GetValueOrDefault( level.Id ).Count + 1 );
        _total++;

        // Set only when the rule fell back to the import level. Those elements are also counted
        // under the import level in the breakdown.
        if ( placement.BelowEveryLevel )
        {
            _belowEveryLevel++;
        }
    }

    /// <summary>One diagnostic line: the settings and what they did.</summary>
    /// <returns>
    /// e.g. <c>[Level] Assignment: by elevation, tolerance 300 mm; 3 element(s) assigned: 'EG' 1, 'OG' 1, 'DG' 1</c>, with
    /// <c>; 1 below every level (on the import level 'EG')</c> appended when elements lay below every level.
    /// </returns>
    public String Describe()
    {
        // The tolerance is shown only in ByElevation, the one mode that uses it.
        var settings = Mode == LevelAssignmentMode.ByElevation ? $"by elevation, tolerance {ToleranceMm} mm" : "single level";

        // Describe can be called before any Record call; this gives a line without an empty
        // breakdown.
        if ( _total == 0 )
        {
            return "[Level] Assignment: " + settings + "; no element assigned";
        }

        // Elevation order, bottom to top, id as the deterministic tie-break.
        var breakdown = String.Join( ", ", _assigned.Values
            .OrderBy( a => a.Level.ElevationFeet ).ThenBy( a => a.Level.Id )
            .Select( a => $"'{a.Level.Name}' {a.Count}" ) );

        // Example: 3 elements with 1 below every level gives "3 element(s) assigned: ...; 1 below
        // every level (on the import level 'EG')".
        var below = _belowEveryLevel > 0 ? $"; {_belowEveryLevel} below every level (on the import level '{ImportLevel.Name}')" : String.Empty;

        return $"[Level] Assignment: {settings}; {_total} element(s) assigned: {breakdown}{below}";
    }
}
