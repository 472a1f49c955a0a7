using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Reads a curtain wall drawn as a plain solid: its segments are the centre lines of the solid's
/// plan, read the way a wall's are. Such a solid carries no posts or transoms of its own; the
/// curtain wall type lays out the grid.
/// </summary>
public static class CurtainWallProcessor
{
    /// <summary>The segments, posts and transoms read from the faces.</summary>
    public sealed record CurtainWallExtractionResult(
        List<CurtainWallSegment> Segments,
        List<CurtainWallMullionPost> MullionPosts,
        List<CurtainWallTransom> Transoms);

    public static CurtainWallExtractionResult ExtractCurtainWallProperties(List<Face> faces)
    {
        var segments = WallProcessor.ExtractWallSegments(faces)
            .Select(wall => new CurtainWallSegment(wall.Start, wall.End, wall.Height, wall.LevelOffset, wall.ArcMidPoint))
            .ToList();
        return new CurtainWallExtractionResult(segments, new List<CurtainWallMullionPost>(), new List<CurtainWallTransom>());
    }

    /// <summary>Plan distance from the point to the segment, along its arc when it has one.</summary>
    public static double DistanceToXY(CurtainWallSegment segment, Vector3 point) =>
        ArcMath.PlanDistance(point.As2D(), segment.Start.As2D(), segment.ArcMidPoint?.As2D(), segment.End.As2D());
}
