using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;

/// <summary>
/// A wall segment registered with its placement and holes; the Revit wall made from it is linked
/// in a later pass.
/// </summary>
public sealed class WallRegistryEntry
{
    public WallRegistryEntry(string wallSegmentHash, WallSegment segment, AffineTransform3 affineTransform3)
    {
        WallSegmentHash = wallSegmentHash;
        Segment = segment;
        AffineTransform3 = affineTransform3;
    }

    public string WallSegmentHash { get; }
    public WallSegment Segment { get; }
    public AffineTransform3 AffineTransform3 { get; }
    public List<HoleEntry> Holes { get; } = new();

    /// <summary>The Revit wall, kept as object so the registry needs no Revit types.</summary>
    public object? RevitWallElement { get; set; }
    public long? RevitWallElementId { get; set; }
}
