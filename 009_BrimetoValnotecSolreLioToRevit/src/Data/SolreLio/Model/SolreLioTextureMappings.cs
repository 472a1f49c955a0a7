namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;

using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Valnotec.SolreLioToRevit.Data.Converters;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using FacetedBRep = Tekla.Common.Geometry.Shapes.FacetedBRep;

/// <summary>
/// Derives planar texture-to-face mappings from SolreLio texture coordinates.
/// </summary>
/// <remarks>
/// SolreLio records texture coordinates per vertex reference. A face whose coordinates are missing or
/// incomplete receives no mapping of its own; where textures are placed exactly, such a face may
/// inherit the mapping of a neighbouring face across a shared edge.
/// </remarks>
internal static class SolreLioTextureMappings {
	/// <summary>Coordinate resolution, in Revit feet, used to match vertices of neighbouring faces.</summary>
	private const double EdgeKeyResolution = 1e6;

	/// <summary>
	/// A quantized vertex position, compared exactly so that neighbouring faces always produce the
	/// same key for a shared corner.
	/// </summary>
	private readonly record struct VertexKey(long X, long Y, long Z) : IComparable<VertexKey>
	{
		/// <summary>
		/// Rounding to 1e-6 ft lets two faces that write the same corner with tiny float
		/// differences, for example 1.0000000004 and 0.9999999996, produce the same key.
		/// </summary>
		public static VertexKey Of(Vector3 point) => new(
			(long)Math.Round(point.X * EdgeKeyResolution),
			(long)Math.Round(point.Y * EdgeKeyResolution),
			(long)Math.Round(point.Z * EdgeKeyResolution));

		/// <summary>
		/// Orders lexicographically by X, then Y, then Z, which EdgesOf needs to put each edge in
		/// canonical form.
		/// </summary>
		public int CompareTo(VertexKey other) {
			if (X != other.X) {
				return X.CompareTo(other.X);
			}

			return Y != other.Y ? Y.CompareTo(other.Y) : Z.CompareTo(other.Z);
		}
	}

	/// <summary>
	/// Returns one mapping per face. Faces whose coordinates cannot be reconciled, are missing, or are
	/// incomplete receive <c>null</c> unless they inherit a neighbour's mapping.
	/// </summary>
	public static IReadOnlyList<TextureMapping?> Fit(FacetedBRep brep, IReadOnlyList<Vector2> textureCoordinates) {
		// Mappings, normals and faces share one index per face; the inheritance step relies on
		// that alignment.
		var faces = brep.Faces.ToList();
		var mappings = new List<TextureMapping?>();
		// The surface normal of every face, carried to Revit units. Inheritance compares these
		// normals to choose the best neighbouring source.
		var normals = new List<Vector3>();

		foreach (var face in faces) {
			var points = new List<Vector3>();
			var uvs = new List<Vector2>();
			// A face's mapping is fitted only when every contour, outline and holes alike,
			// supplies a valid coordinate for each vertex; one bad contour leaves the whole face
			// null.
			var complete = Collect(face.Vertices, face.VerticeIndexes, textureCoordinates, points, uvs);

			// Hole contours contribute their coordinates to the face's fit as well.
			foreach (var hole in face.Holes ?? [])
				complete &= Collect(hole.Vertices, hole.VerticeIndexes, textureCoordinates, points, uvs);

			// Computed for every face, mapped or not, because unmapped faces need a normal to rank
			// their neighbours.
			normals.Add(Geometry3D.ComputePolygonNormal(face.Vertices.Select(v => v.ToRevitLength()).ToList()));
			mappings.Add(complete
				? TextureMappingFitter.Fit(points, uvs, normals[^1])
				: null);
		}

		// Inheritance runs only when the policy places textures exactly for this face count;
		// otherwise unmapped faces stay null.
		if (GeometryRoutingPolicy.PlacesTextureExactly(faces.Count)) {
			InheritAcrossSharedEdges(faces, normals, mappings);
		}

		return mappings;
	}

	/// <summary>
	/// Extends a mapping across faces that share a boundary edge.
	///
	/// A face without a mapping takes the mapping of the neighbour whose normal is best aligned with
	/// its own, marked as inherited. Passes repeat until no further face can inherit.
	/// </summary>
	private static void InheritAcrossSharedEdges(
		List<FacetedBRepFace> faces,
		List<Vector3> normals,
		List<TextureMapping?> mappings) {
		// Nothing to inherit into, or nothing to inherit from.
		if (mappings.All(mapping => mapping is not null) || mappings.All(mapping => mapping is null)) {
			return;
		}

		// The faces that own each undirected edge.
		var edgeOwners = new Dictionary<(VertexKey, VertexKey), List<int>>();
		for (var faceId = 0; faceId < faces.Count; ++faceId) {
			foreach (var edge in EdgesOf(faces[faceId])) {
				if (!edgeOwners.TryGetValue(edge, out var owners)) {
					owners = new List<int>();
					edgeOwners[edge] = owners;
				}

				owners.Add(faceId);
			}
		}

		// Each pass copies mappings into faces adjacent to mapped faces; mappings inherited in one
		// pass can serve as sources in the next.
		while (true) {
			var copies = new List<(int FaceId, TextureMapping Mapping)>();
			for (var faceId = 0; faceId < faces.Count; ++faceId) {
				if (mappings[faceId] is not null) {
					continue;
				}

				var bestSource = -1;
				var bestAlignment = double.NegativeInfinity;
				foreach (var edge in EdgesOf(faces[faceId])) {
					// Every edge of this face was registered in edgeOwners, so the lookup cannot
					// miss.
					foreach (var candidate in edgeOwners[edge]) {
						if (candidate == faceId || mappings[candidate] is null) {
							continue;
						}

						var alignment = Alignment(normals[faceId], normals[candidate]);
						// Ties go to the lower face index, which keeps the choice deterministic.
						if (alignment > bestAlignment || (alignment == bestAlignment && candidate < bestSource)) {
							bestSource = candidate;
							bestAlignment = alignment;
						}
					}
				}

				if (bestSource >= 0) {
					// The copy is marked Inherited so it can be told apart from a fitted mapping;
					// any inherited mapping is a copy of a fitted one, never built anew.
					copies.Add((faceId, mappings[bestSource]! with { FitClass = TextureFitClass.Inherited }));
				}
			}

			if (copies.Count == 0) {
				return;
			}

			foreach (var (faceId, mapping) in copies) {
				mappings[faceId] = mapping;
			}
		}
	}

	/// <summary>The undirected boundary edges of a face, outline then holes.</summary>
	private static IEnumerable<(VertexKey, VertexKey)> EdgesOf(FacetedBRepFace face) {
		foreach (var loop in new[] { face.Vertices }.Concat(face.Holes?.Select(hole => hole.Vertices) ?? [])) {
			for (var index = 0; index < loop.Count; ++index) {
				var start = VertexKey.Of(loop[index]);
				// The modulo closes the loop by joining the last vertex back to the first.
				var end = VertexKey.Of(loop[(index + 1) % loop.Count]);

				// Orientation is opposite on the two sides of a shared edge, so it is not a
				// property of the edge.
				yield return start.CompareTo(end) <= 0 ? (start, end) : (end, start);
			}
		}
	}

	/// <summary>
	/// Signed alignment of two surface normals, -1 for reversed and 1 for coincident; -1 when either
	/// normal has no length.
	/// </summary>
	private static double Alignment(Vector3 first, Vector3 second) {
		// A degenerate face scores the lowest alignment, so any neighbour with a valid normal is
		// preferred over it.
		if (first.Length <= 0 || second.Length <= 0) {
			return -1;
		}

		return first.Dot(second) / (first.Length * second.Length);
	}

	/// <summary>
	/// Gathers one contour's world coordinates together with their texture coordinates.
	///
	/// <c>VerticeIndexes</c> address the global coordinate table as loaded, not this contour alone.
	/// </summary>
	private static bool Collect(
		IList<Vector3> vertices,
		IList<int> indexes,
		IReadOnlyList<Vector2> textureCoordinates,
		List<Vector3> points,
		List<Vector2> uvs) {
		// A contour whose index list is shorter or longer than its vertex list cannot be paired,
		// so the face gets no fitted mapping.
		if (vertices.Count != indexes.Count) {
			return false;
		}

		// On failure, points already appended stay in the shared lists; the caller then drops the
		// whole face, so they are never used.
		for (var vertexId = 0; vertexId < vertices.Count; ++vertexId) {
			var coordinateId = indexes[vertexId];
			if (coordinateId < 0 || coordinateId >= textureCoordinates.Count) {
				return false;
			}

			points.Add(vertices[vertexId].ToRevitLength());
			uvs.Add(textureCoordinates[coordinateId]);
		}

		return true;
	}
}
