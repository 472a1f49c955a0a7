using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// A ValnoTec wall as the test for a grown one sees it: where it runs, how thick it is, and the span it encloses.
/// </summary>
/// <param name="Id">The platform's id for the group.</param>
/// <param name="ZMin">The level the enclosed span starts at.</param>
/// <param name="ZMax">The level the enclosed span ends at.</param>
/// <param name="HasImporterProvenance">Whether the group is marked as a Revit wall at all.</param>
public sealed record WallCandidate(
    long Id,
    Vector3 Start,
    Vector3 End,
    double Thickness,
    double ZMin,
    double ZMax,
    bool HasImporterProvenance)
{
    /// <summary>
    /// The wall as a segment at its bottom level, with its thickness and the height of its span.
    /// </summary>
    public WallSegment ToWallSegment()
        => new(new Vector3(Start.X, Start.Y, ZMin), new Vector3(End.X, End.Y, ZMin),
               Thickness, ZMax - ZMin, 0);
}
