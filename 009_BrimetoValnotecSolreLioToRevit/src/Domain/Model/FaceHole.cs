using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents a single face hole (opening) with its vertex coordinates.
/// The polygon is defined in the parent face's plane coordinate system.
/// </summary>
public record FaceHole(List<Vector3> Vertices);
