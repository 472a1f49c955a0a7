namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A candidate Building Story level in the host Revit model.
/// <para>
/// Plain data, free of the Revit API: <see cref="ElevationFeet"/> is read at the call site from the level's elevation, so this type never has to convert units.
/// </para>
/// <para>
/// The id keeps its primitive Revit shape (<see cref="long"/>); the rule only uses it as a tie-break and never dereferences it.
/// </para>
/// </summary>
public sealed record LevelCandidate( long Id, string Name, double ElevationFeet );

/// <summary>
/// The outcome of choosing the host Building Story level for one imported object.
/// <para>
/// <see cref="UsedFallback"/> is set when no candidate sits at or below the reference elevation and the explicitly supplied fallback level was taken.
/// </para>
/// </summary>
public readonly record struct LevelChoice( LevelCandidate Level, bool UsedFallback );

/// <summary>
/// The pure 'nearest level' rule: given a reference elevation, the level the imported object's lowest point belongs to.
/// <para>
/// <b>Rule:</b> walking the candidates from the highest down, the first one whose elevation minus its allowance lies at or below the reference
/// elevation wins. An object whose bottom lies a little below its level's elevation is thereby assigned to that level, not to the one below.
/// When no candidate qualifies, the explicitly supplied fallback level is taken.
/// </para>
/// <para>
/// Each level's allowance is the tolerance, capped at half the gap to the next lower level, so a level never reaches past the middle of the storey below it.
/// </para>
/// </summary>
/// <remarks>
/// The candidate elevations are Revit feet and the tolerance is given in millimetres, so the tolerance is converted to feet once at construction;
/// <see cref="Choose"/> compares raw feet.
/// </remarks>
public sealed class LevelAssignment
{
    /// <summary>The tolerance applied when none is configured, in millimetres.</summary>
    public const int DefaultToleranceMm = 300;

    /// <summary>The lowest accepted tolerance: 0 mm is the strict 'at or below' rule.</summary>
    public const int MinToleranceMm = 0;

    /// <summary>The highest accepted tolerance, in millimetres.</summary>
    public const int MaxToleranceMm = 1000;

    /// <remarks>The single conversion factor the tolerance needs.</remarks>
    private const Double MillimetresPerFoot = 304.8;

    /// <remarks>
    /// The floating-point error the 'at or below' comparison tolerates, in Revit feet, so that a reference sitting on a level's elevation
    /// up to rounding noise still counts as lying on that level.
    /// </remarks>
    private const Double EpsilonFeet = 1e-6;

    /// <summary>
    /// Sorted highest elevation first, each level paired with its own allowance; Choose relies on
    /// this order to return the highest qualifying level.
    /// </summary>
    private readonly List<( LevelCandidate Level, Double AllowanceFeet )> _levelsHighestFirst;
    private readonly LevelCandidate _fallback;

    /// <summary>
    /// Builds the rule for a candidate set, and gives every level its own allowance.
    /// </summary>
    /// <param name="candidates">The building's Building Story levels; need not be sorted and may be empty ( the fallback is then used for every reference ).</param>
    /// <param name="fallback">The level used when no candidate sits at or below a reference elevation.</param>
    /// <param name="toleranceMm">How far below a level an object's lowest point may sit and still count as lying on that level, in millimetres;
    ///     clamped to the accepted range.</param>
    public LevelAssignment( IEnumerable<LevelCandidate> candidates, LevelCandidate fallback, Int32 toleranceMm )
    {
        _fallback = fallback;

        // Example: the default 300 mm is 300 / 304.8, about 0.984 ft; a tolerance outside 0 to
        // 1000 mm is clamped before converting.
        var toleranceFeet = ClampToleranceMm( toleranceMm ) / MillimetresPerFoot;
        var levelsHighestFirst = candidates
            .OrderByDescending( candidate => candidate.ElevationFeet )
            .ThenBy( candidate => candidate.Id ) // A total order: equal elevations are tie-broken by id.
            .ToList();

        _levelsHighestFirst = new List<( LevelCandidate, Double )>( levelsHighestFirst.Count );

        for ( var index = 0; index < levelsHighestFirst.Count; index++ )
        {
            var level = levelsHighestFirst[index];
            // The next strictly lower level, skipping any level at the same elevation within
            // EpsilonFeet, so equal levels do not shrink each other's allowance to zero.
            var below = levelsHighestFirst
                .Skip( index + 1 )
                .FirstOrDefault( candidate => candidate.ElevationFeet < ( level.ElevationFeet - EpsilonFeet ) );
            // The lowest level has no level below it, so it gets the full tolerance. Example:
            // levels 10 ft apart cap the allowance at 5 ft, far above 0.984 ft, so the tolerance
            // applies.
            var allowanceFeet = below is null
                ? toleranceFeet
                : Math.Min( toleranceFeet, ( level.ElevationFeet - below.ElevationFeet ) / 2d );

            _levelsHighestFirst.Add( new ValueTuple<LevelCandidate, Double>( level, allowanceFeet ) );
        }
    }

    /// <summary>Clamps a stored tolerance to its accepted range.</summary>
    public static Int32 ClampToleranceMm( Int32 toleranceMm )
    {
        return Math.Clamp( toleranceMm, MinToleranceMm, MaxToleranceMm );
    }

    /// <summary>Reports whether a tolerance lies inside the accepted range, without clamping it.</summary>
    public static Boolean IsValidToleranceMm( Int32 toleranceMm )
    {
        return toleranceMm is >= MinToleranceMm and <= MaxToleranceMm;
    }

    /// <summary>
    /// Chooses the level the object belongs to: the highest level whose elevation minus its allowance lies at or below the reference elevation,
    /// or the fallback level when none does.
    /// </summary>
    /// <param name="referenceElevationFeet">The object's reference elevation in Revit feet.</param>
    /// <returns>The level the object belongs to and whether the fallback level had to be taken.</returns>
    public LevelChoice Choose( Double referenceElevationFeet )
    {
        // A non-finite reference never matches a level, so it gets the explicit fallback.
        if ( !Double.IsFinite( referenceElevationFeet ) )
        {
            return new LevelChoice( _fallback, UsedFallback: true );
        }

        foreach ( var ( level, allowanceFeet ) in _levelsHighestFirst )
        {
            // Both sides carry slack: the allowance lets the reference sit below the level, and
            // EpsilonFeet absorbs rounding when it sits exactly on the level.
            if ( level.ElevationFeet - allowanceFeet <= referenceElevationFeet + EpsilonFeet )
            {
                return new LevelChoice( level, UsedFallback: false );
            }
        }

        // Reached when the reference lies below the lowest level minus its allowance, or when
        // there are no candidates at all.
        return new LevelChoice( _fallback, UsedFallback: true );
    }
}
