/*
 * Keeps wall segments in a thread-safe dictionary keyed by geometry type, definition id and
 * placement; AddWallGeometry fills it, GetWallGeometry reads it back, and Clear empties it between
 * uses.
 */
using System.Collections.Concurrent;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using SolreLioGeometryType = Brimeto.Technology.SolreLio.GeometryType;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;

/// <summary>
/// Caches geometries to fetch them only once
/// </summary>
public class GeometryCache
{
    /// <summary>
    /// Placement is part of the key, so one definition placed at two different positions gets two
    /// separate entries.
    /// </summary>
    private ConcurrentDictionary<(SolreLioGeometryType type, uint definitionId, PlacementKey placement), List<WallSegment>> WallCache { get; } = new();

    public void AddWallGeometry(SolreLioGeometryType type, uint definitionId, Tekla.Common.Geometry.AffineTransform3 localPlacement, List<WallSegment> wallSegments)
    {
        // Indexer assignment replaces any earlier entry with the same key instead of throwing.
        WallCache[(type, definitionId, PlacementKey.Of(localPlacement))] = wallSegments;
    }

    public List<WallSegment> GetWallGeometry(SolreLioGeometryType type, uint definitionId, Tekla.Common.Geometry.AffineTransform3 localPlacement)
    {
        if (WallCache.TryGetValue((type, definitionId, PlacementKey.Of(localPlacement)), out var segments))
        {
            return segments;
        }

        // A miss gives a new empty list, so callers can't tell it from a cached empty result.
        return new List<WallSegment>();
    }

    public void Clear()
    {
        WallCache.Clear();
    }

    // A value-equal key for a placement.
    private readonly record struct PlacementKey(
        double OriginX, double OriginY, double OriginZ,
        double AxisXx, double AxisXy, double AxisXz,
        double AxisYx, double AxisYy, double AxisYz,
        double AxisZx, double AxisZy, double AxisZz,
        double Scale)
    {
        /// <summary>
        /// Record equality compares all thirteen doubles exactly, so placements differing by
        /// rounding make different keys.
        /// </summary>
        public static PlacementKey Of(Tekla.Common.Geometry.AffineTransform3 placement) =>
            new(
                placement.Origin.X, placement.Origin.Y, placement.Origin.Z,
                placement.AxisX.X, placement.AxisX.Y, placement.AxisX.Z,
                placement.AxisY.X, placement.AxisY.Y, placement.AxisY.Z,
                placement.AxisZ.X, placement.AxisZ.Y, placement.AxisZ.Z,
                placement.Scale);
    }
}
