using System;
using System.Collections.Generic;
using System.Linq;
using Tm = Tekla.Common.Geometry;
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// One candidate wall an opening could be an aperture in: the wall, where the
/// opening sits against it, and how far the jamb falls past that line.
/// The apex-square test works from the jamb line; the chamfer centre is
/// <paramref name="Anchor"/>, the jamb centre pushed out by half a chamfer.
/// </summary>
public sealed record HostWallMatch(WallCandidate Wall, Tm.Vector3 Anchor, double Lateral);


/// <summary>
/// A door opening an earlier sibling already carved into a wall — held as the
/// row's own centreline, not the wall centre, so a door carved off-centre still
/// claims overlap with a later door set the normal way. Natural lengths.
/// </summary>
public sealed record SiblingCut(WallCandidate Wall, Tm.Vector3 From, Tm.Vector3 To)
{
    // Slack allowed past the cut's ends and heights when testing coverage.
    private const double CoverTolerance = 0.05;

    /// <summary>True when the point sits under the centreline between its ends and at their height.</summary>
    public bool Covers(Tm.Vector3 point)
    {
        var span = Wall.End - Wall.Start;
        var length = span.Length;

        // A wall whose ends coincide has no direction to project onto, so dividing by its length
        // would give NaN; such a wall covers nothing.
        if (length < 1e-9)
        {
            return false;
        }

        var direction = span / length;
        // Positions are projected onto the wall axis from Wall.Start, so From and To may come in
        // either order.
        var along = (point - Wall.Start).Dot(direction);
        var fromAlong = (From - Wall.Start).Dot(direction);
        var toAlong = (To - Wall.Start).Dot(direction);

        // Coverage is a box in wall-local terms: position along the wall axis between the cut's
        // two ends, and height between their Z values, each widened by 0.05. Distance off the wall
        // line is never tested.
        return along >= Math.Min(fromAlong, toAlong) - CoverTolerance
            && along <= Math.Max(fromAlong, toAlong) + CoverTolerance
            && point.Z >= Math.Min(From.Z, To.Z) - CoverTolerance
            && point.Z <= Math.Max(From.Z, To.Z) + CoverTolerance;
    }

    /// <summary>
    /// True when the cut's centreline lies inside a candidate host wall's
    /// boundary. A different-height host is still a hit — bosses after the
    /// apex join so the region passes; a door higher than the wall pokes out
    /// and overlaps nothing.
    /// </summary>
    public bool IsWithin(IReadOnlyList<Tm.Vector3> holeBoundary)
    {
        var span = Wall.End - Wall.Start;
        var length = span.Length;

        // An empty boundary has no Min or Max, and LINQ would throw on it, so it counts as no hit.
        if (length < 1e-9 || holeBoundary.Count == 0)
        {
            return false;
        }

        var direction = span / length;
        var alongs = holeBoundary.Select(p => (p - Wall.Start).Dot(direction)).ToList();
        var fromAlong = (From - Wall.Start).Dot(direction);
        var toAlong = (To - Wall.Start).Dot(direction);

        // Containment needs the whole cut, both ends and both heights, to fall inside the
        // boundary's extent along the wall and in Z, with 0.05 slack; one end outside fails the
        // test.
        return Math.Min(fromAlong, toAlong) >= alongs.Min() - CoverTolerance
            && Math.Max(fromAlong, toAlong) <= alongs.Max() + CoverTolerance
            && Math.Min(From.Z, To.Z) >= holeBoundary.Min(p => p.Z) - CoverTolerance
            && Math.Max(From.Z, To.Z) <= holeBoundary.Max(p => p.Z) + CoverTolerance;
    }
}
