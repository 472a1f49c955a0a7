using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents a wall hole with one or two boundary polygons and the wall normal direction.
/// Both polygons should have identical shape (same number of vertices and same edge lengths) 
/// but different winding order, positioned on opposite planes of the wall.
/// </summary>
/// <param name="FrontBoundary">Boundary polygon vertices on the front plane</param>
/// <param name="Normal">Perpendicular wall direction</param>
/// <param name="FrontCentroid">Centroid of the front plane boundary</param>
/// <param name="BackBoundary">Boundary polygon vertices on the back plane (optional)</param>
/// <param name="BackCentroid">Centroid of the back plane boundary (optional)</param>
public record WallHole(List<Vector3> FrontBoundary,
    Vector3 Normal,
    Vector3 FrontCentroid,
    List<Vector3>? BackBoundary = null,
    Vector3? BackCentroid = null);
