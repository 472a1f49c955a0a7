using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;

/// <summary>
/// Base class for hole registries. Provides shared registration, lookup, and logging logic
/// for both wall windows and wall doors.
/// </summary>
public abstract class HoleRegistryBase
{
    /// <summary>
    /// Centroids closer than this are treated as the same hole, both for duplicate checks and as
    /// the default when matching openings.
    /// </summary>
    protected const double CentroidMatchTolerance = 0.1;

    /// <summary>
    /// The key is the geometry hash, so the same segment with the same placement always resolves to
    /// a single entry.
    /// </summary>
    protected readonly Dictionary<string, WallRegistryEntry> _wallMap = new();

    /// <summary>
    /// Display name for log messages (e.g., "WallHoleRegistry" or "DoorHoleRegistry")
    /// </summary>
    protected abstract string RegistryName { get; }

    /// <summary>
    /// Extract holes from a wall segment. Override to return the concrete holes collection.
    /// </summary>
    protected abstract IEnumerable<WallHole> GetHolesFromSegment(WallSegment wallSegment);

    /// <summary>
    /// Number of wall segments stored in the registry
    /// </summary>
    public int WallCount => _wallMap.Count;

    /// <summary>
    /// Total number of holes across all walls
    /// </summary>
    public int HoleCount => _wallMap.Values.Sum(entry => entry.Holes.Count);

    /// <summary>
    /// Number of holes that haven't been matched by openings
    /// </summary>
    public int UnconsumedHoleCount => _wallMap.Values.Sum(entry => entry.Holes.Count(h => !h.IsConsumed));

    /// <summary>
    /// Compute SHA256 hash from wall segment geometry (start/end points + arc midpoint if applicable + placement matrix)
    /// </summary>
    public static string ComputeWallSegmentHash(WallSegment wallSegment, AffineTransform3 placement)
    {
        // Start and end come first and the arc midpoint last, so a straight wall and an arc wall
        // over the same endpoints hash differently.
        var points = new List<Vector3>
        {
            wallSegment.Start,
            wallSegment.End
        };

        if (wallSegment.ArcMidPoint.HasValue)
        {
            points.Add(wallSegment.ArcMidPoint.Value);
        }

        // The placement matrix is part of the hash, so one segment placed twice produces two
        // separate entries.
        return Geometry3D.ComputeBoundaryHash(points, placement);
    }

    /// <summary>
    /// Register holes (window or door) from a wall segment, extracting front/back boundaries and centroids
    /// </summary>
    public void RegisterHoleBoundaries(WallSegment wallSegment, AffineTransform3 placement)
    {
        // A segment without holes never gets an entry, and a later RegisterRevitWall call for it
        // returns false.
        var holes = GetHolesFromSegment(wallSegment);
        if (holes == null || !holes.Any())
            return;

        // Compute hash from wall segment geometry (stable) + placement matrix
        var hash = ComputeWallSegmentHash(wallSegment, placement);

        // Get or create wall entry (without Revit element yet - will be associated in second pass)
        if (!_wallMap.TryGetValue(hash, out var wallEntry))
        {
            // The Revit element stays null until RegisterRevitWall links it in a later pass.
            wallEntry = new WallRegistryEntry(hash, wallSegment, placement);
            _wallMap[hash] = wallEntry;
        }

        // Add holes from the wall segment
        foreach (var hole in holes)
        {
            // Holes missing a back boundary or back centroid are skipped without any record, so
            // they never count toward the totals.
            if (hole.BackBoundary == null) continue;

            // Transform and calculate front centroid
            List<Vector3> transformedFrontHole;
            if (hole.BackCentroid == null) continue;
            
            // Both boundaries are moved into world coordinates before centroids are taken, so
            // matching against openings happens in a single space.
            transformedFrontHole = Geometry3D.Transform(hole.FrontBoundary, placement);
            var frontCentroid = Geometry3D.CalculateCentroid(transformedFrontHole);

            // Transform and calculate back centroid
            var transformedBackHole = Geometry3D.Transform(hole.BackBoundary, placement);
            var transformedBackCentroid = Geometry3D.CalculateCentroid(transformedBackHole);

            // Check if this hole already exists (avoid duplicates)
            var isDuplicate = wallEntry.Holes.Any(h =>
                Geometry3D.AreWithinTolerance(h.FrontCentroid, frontCentroid, CentroidMatchTolerance) &&
                Geometry3D.AreWithinTolerance(h.BackCentroid, transformedBackCentroid, CentroidMatchTolerance));

            // A hole counts as a duplicate only when both its front and back centroids fall within
            // tolerance of an existing hole, which keeps re-registration idempotent.
            if (isDuplicate) continue;
            var holeEntry = new HoleEntry(frontCentroid, transformedBackCentroid, transformedFrontHole, transformedBackHole);
            wallEntry.Holes.Add(holeEntry);
        }
    }

    /// <summary>
    /// Associate an existing wall segment in the registry with the Revit wall element created from it
    /// </summary>
    /// <returns>True if association was successful, false if wall segment not found in registry</returns>
    public bool RegisterRevitWall(
        WallSegment wallSegment, 
        object revitWallElement,
        AffineTransform3 placement,
        long? revitWallElementId = null)
    {
        // The segment and placement have to match the ones used at registration exactly, because
        // any change in the hash causes the lookup to miss.
        var hash = ComputeWallSegmentHash(wallSegment, placement);
        
        if (_wallMap.TryGetValue(hash, out var wallEntry))
        {
            wallEntry.RevitWallElement = revitWallElement;
            wallEntry.RevitWallElementId = revitWallElementId;
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Try to find a Revit wall element that owns a hole with the given front centroid
    /// Returns the first match found (searches all walls)
    /// </summary>
    /// <param name="queryCentroid">The front centroid to search for</param>
    /// <param name="revitWallElement">The Revit wall element if found</param>
    /// <param name="wallSegment">The original wall segment if found</param>
    /// <param name="tolerance">Optional position tolerance. If null, uses CentroidMatchTolerance (0.1)</param>
    /// <param name="isExcluded">Optional predicate to skip specific elements during search</param>
    /// <returns>True if element found</returns>
    public bool TryGetRevitWallByHoleCentroid(
        Vector3 queryCentroid,
        out object? revitWallElement,
        out WallSegment? wallSegment,
        out AffineTransform3? affineTransform3,
        out (List<Vector3>?, List<Vector3>?) holeBoundary,
        double? tolerance = null,
        Func<object, bool>? isExcluded = null)
    {
        revitWallElement = null;
        wallSegment = null;
        affineTransform3 = null;
        holeBoundary = (null, null);
        var matchTolerance = tolerance ?? CentroidMatchTolerance;
        // Search all walls for a hole with matching front centroid
        foreach (var wallEntry in _wallMap.Values)
        {
            foreach (var hole in wallEntry.Holes)
            {
                // A match means the query lies near the hole's segment, which is a looser test
                // than sitting on the front centroid.
                if (!hole.IsPointOnSegment(queryCentroid, matchTolerance)) continue;
                // If isExcluded returns true for this element, skip it and keep searching
                if (wallEntry.RevitWallElement != null && isExcluded != null && isExcluded(wallEntry.RevitWallElement))
                {
                    continue;
                }
                
                // The hole is marked consumed even when its wall has no Revit element, and in that
                // case the method returns false with the other outputs already filled.
                hole.IsConsumed = true; // Mark as consumed since we're using it
                revitWallElement = wallEntry.RevitWallElement;
                wallSegment = wallEntry.Segment;
                affineTransform3 = wallEntry.AffineTransform3;
                holeBoundary.Item1 = hole.FrontHole;
                holeBoundary.Item2 = hole.BackHole;
                // A second query close to this same hole can match it again, since the consumed
                // flag is never checked here.
                return revitWallElement != null;
            }
        }
        return false;
    }

    /// <summary>
    /// Get all unconsumed holes (holes that weren't matched by any opening)
    /// </summary>
    public IEnumerable<(object? RevitWallElement, long? RevitWallElementId, WallSegment? OriginalWall, AffineTransform3 AffineTransform3, HoleEntry Hole)> GetUnconsumedHoles()
    {
        // The results are produced lazily, so they reflect consumption state at enumeration time
        // rather than at call time.
        foreach (var wallEntry in _wallMap.Values)
        {
            foreach (var hole in wallEntry.Holes.Where(h => !h.IsConsumed))
            {
                yield return (wallEntry.RevitWallElement, wallEntry.RevitWallElementId, wallEntry.Segment, wallEntry.AffineTransform3, hole);
            }
        }
    }

    /// <summary>
    /// Find nearest holes by distance from the query centroid to each hole's segment,
    /// returned sorted by that distance.
    /// </summary>
    public IEnumerable<(double Distance, Vector3 FrontCentroid, Vector3 BackCentroid, bool IsConsumed, bool HasWallElement, string WallHash)> FindNearestHoles(
        Vector3 queryCentroid, int take)
    {
        // Consumed holes and holes on unlinked walls are included, since the flags are there for
        // diagnostics.
        return _wallMap.Values
            .SelectMany(entry => entry.Holes.Select(hole => (
                Distance: hole.DistanceToSegment(queryCentroid),
                FrontCentroid: hole.FrontCentroid,
                BackCentroid: hole.BackCentroid,
                IsConsumed: hole.IsConsumed,
                HasWallElement: entry.RevitWallElement != null,
                WallHash: entry.WallSegmentHash)))
            .OrderBy(candidate => candidate.Distance)
            .Take(take);
    }
    
    /// <summary>
    /// Clear all data from the registry
    /// </summary>
    public void Clear()
    {
        _wallMap.Clear();
    }

    /// <summary>
    /// Log summary statistics about the registry
    /// </summary>
    public void LogSummary(string phase)
    {
        // The matched count is the number of consumed holes, and a consumed hole may be on a wall
        // with no Revit element.
        var matchedHoles = HoleCount - UnconsumedHoleCount;
        Log.Info($"{RegistryName} [{phase}]: {WallCount} walls, {HoleCount} holes ({matchedHoles} matched, {UnconsumedHoleCount} unmatched)");
    }
    
    /// <summary>
    /// Reserved for diagnostic output of registered holes; currently produces no output.
    /// </summary>
    public void LogAllRegisteredHoles(string? contextMessage = null)
    {
    }
}
