using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Inspects neutral meshes for topology faults and reports one number for each kind of them. Two points
/// close enough to stand for the same corner are treated as one.
/// </summary>
public static class GeometryDefects
{
    private const double MinGridSize = 1e-9;

    /// <summary>
    /// Counts the defects over one mesh. <paramref name="tolerance"/> is the distance inside which two
    /// points are taken to be the same one.
    /// </summary>
    public static GeometryDefectCounts Inspect(IReadOnlyList<Face> faces, double tolerance) {
        // Floors the grid so a zero or negative tolerance never divides by zero when snapping.
        double grid = Math.Max(tolerance, MinGridSize);
        var edgeUses = new Dictionary<Edge, int>();
        var faceEdges = new HashSet<Edge>();
        int sliverLoops = 0;
        int degenerateFaces = 0;

        foreach (Face face in faces) {
            // An edge is counted at most once per face, so a face whose outer loop and hole share
            // an edge, or that walks an edge twice, still adds one use.
            faceEdges.Clear();
            int outerVertices;
            // Snapping merges near corners, so duplicates and the edge set describe the merged
            // loop; outerVertices comes only from the outer loop, holes do not rescue a face from
            // counting as degenerate.
            sliverLoops += ScanLoop(face.Vertices, grid, faceEdges, out outerVertices);
            foreach (FaceHole hole in face.Holes) {
                int unused;
                sliverLoops += ScanLoop(hole.Vertices, grid, faceEdges, out unused);
            }
            // Area uses the raw points, not the snapped cells; with grid 0.001 a face under 1e-6
            // square units counts as degenerate.
            if (outerVertices < 3 || NewellArea(face.Vertices) < grid * grid) {
                degenerateFaces++;
            }
            foreach (Edge edge in faceEdges) {
                int current;
                edgeUses.TryGetValue(edge, out current);
                edgeUses[edge] = current + 1;
            }
        }

        int boundaryEdges = 0;
        int manifoldEdges = 0;
        // Two uses is the closed-surface case; more than two means non-manifold, one means an open
        // boundary.
        foreach (int uses in edgeUses.Values) {
            if (uses > 2) {
                manifoldEdges++;
            }
            else if (uses == 1) {
                boundaryEdges++;
            }
        }

        return new GeometryDefectCounts(manifoldEdges, boundaryEdges, sliverLoops, degenerateFaces);
    }

    /// <summary>
    /// Snaps one loop to the grid, counts the repeated corners in it, and records its edges in
    /// <paramref name="edges"/>. <paramref name="distinctVertices"/> is how many corners it really had once
    /// the near-identical ones are merged.
    /// </summary>
    private static int ScanLoop(IReadOnlyList<Vector3> loop, double grid, HashSet<Edge> edges,
                                out int distinctVertices) {
        var cells = new Cell[loop.Count];
        var distinct = new HashSet<Cell>();
        for (int i = 0; i < cells.Length; i++) {
            cells[i] = Snap(loop[i], grid);
            distinct.Add(cells[i]);
        }
        for (int i = 0; i < cells.Length; i++) {
            Cell start = cells[i];
            Cell end = cells[(i + 1) % cells.Length];
            // Consecutive corners in one cell give a zero-length edge, which is skipped rather
            // than recorded.
            if (start != end) {
                edges.Add(Edge.Between(start, end));
            }
        }
        distinctVertices = distinct.Count;
        // Counts every extra visit to a cell, e.g. five corners landing in four cells gives 1.
        return cells.Length - distinct.Count;
    }

    private static Cell Snap(Vector3 point, double grid) {
        return new Cell(
            (long)Math.Round(point.X / grid),
            (long)Math.Round(point.Y / grid),
            (long)Math.Round(point.Z / grid));
    }

    /// <summary>
    /// Half the magnitude of the loop's Newell vector, which is the area the loop encloses.
    /// </summary>
    private static double NewellArea(IReadOnlyList<Vector3> loop) {
        if (loop.Count < 3) {
            return 0.0;
        }

        Vector3 origin = loop[0];
        double nx = 0.0;
        double ny = 0.0;
        double nz = 0.0;
        for (int i = 0; i < loop.Count; i++) {
            Vector3 current = loop[i];
            Vector3 next = loop[(i + 1) % loop.Count];
            double cx = current.X - origin.X;
            double cy = current.Y - origin.Y;
            double cz = current.Z - origin.Z;
            double nextX = next.X - origin.X;
            double nextY = next.Y - origin.Y;
            double nextZ = next.Z - origin.Z;
            // Points are shifted to loop[0] first to cut rounding error for meshes far from the
            // origin.
            nx += (cy - nextY) * (cz + nextZ);
            ny += (cz - nextZ) * (cx + nextX);
            nz += (cx - nextX) * (cy + nextY);
        }
        return 0.5 * Math.Sqrt(nx * nx + ny * ny + nz * nz);
    }

    private readonly record struct Cell(long X, long Y, long Z) {
        public bool IsBefore(Cell other) {
            if (X != other.X) {
                return X < other.X;
            }
            if (Y != other.Y) {
                return Y < other.Y;
            }
            return Z < other.Z;
        }
    }

    private readonly record struct Edge(Cell Low, Cell High) {
        /// <summary>
        /// <paramref name="start"/> to <paramref name="end"/> and the same edge walked the other way give
        /// back the same value.
        /// </summary>
        public static Edge Between(Cell start, Cell end) {
            // Ordering the two cells makes A-B and B-A equal keys, so neighbouring faces walking
            // an edge oppositely share one count.
            return start.IsBefore(end) ? new Edge(start, end) : new Edge(end, start);
        }
    }
}
