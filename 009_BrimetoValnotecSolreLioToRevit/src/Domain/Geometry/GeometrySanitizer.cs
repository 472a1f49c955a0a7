/*
 * Cleans imported geometry records so they can be passed on to Revit. SanitizeGeometry picks a
 * cleanup path by runtime type, and each path rebuilds the record through with-expressions. Vertex
 * loops are cut at the first repeated point, thinned of near-coincident and spike or collinear
 * points, then rejected as too small, non-planar or self-intersecting. Line graphics are merged
 * into longer chords. Faces and holes that are lost are counted, and the counts and warnings go to
 * the log and ImportDiagnostics.Current at once, or, while DeferLoss runs on the current thread,
 * into a buffer that Report replays later.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry
{
    /// <summary>
    /// Holds no state except the thread-static loss buffer, so the same input and tolerance always
    /// take the same path through the cleanup steps.
    /// </summary>
    public static class GeometrySanitizer
    {
        /// <summary>
        /// Make geometries valid. The shortCurveTolerance is used to remove vertexes that are too close
        /// together, leading to too short curves. Revit could not handle too short curves.
        /// The shortCurveTolerance is also used to scale the geometry to avoid too small dimensions.
        /// Everything should be in decimeter scale before this method is called.
        /// </summary>
        public static List<IGeometry> SanitizeGeometries(List<IGeometry> geometries, double shortCurveTolerance, int entityId, bool keepRawFaces = false)
        {
            // The output has one entry per input, in the same order; nothing is dropped at this
            // level, and unhandled geometry types come back as the same instance.
            var sanitizedGeometries = new List<IGeometry>();
            foreach (var geometry in geometries)
            {
                var sanitized = SanitizeGeometry(geometry, shortCurveTolerance, entityId, keepRawFaces);
                sanitizedGeometries.Add(sanitized);
            }
            return sanitizedGeometries;
        }

        // ---- SanitizeGeometries loss-warning buffering ----------------------------------------------------
        // When a caller wraps the geometry build in DeferLoss, per-face / per-hole loss warnings and
        // counters are collected here instead of being logged and reported immediately. The caller
        // passes the returned DeferredGeometryLoss to Report on a thread that may log and report.
        // Thread-static: each thread has its own.
        [ThreadStatic]
        private static DeferredGeometryLoss? _deferred;

        /// <summary>
        /// Runs the geometry build while buffering this thread's SanitizeGeometries loss warnings instead
        /// of logging them, and returns them with the built value so the caller can report them later.
        /// </summary>
        public static (T Value, DeferredGeometryLoss Loss) DeferLoss<T>(Func<T> build)
        {
            // Setting the field before build runs means every Warn and RecordLostGeometry call
            // made on this thread during build lands in this buffer; work that build hands to
            // other threads is not captured, because each thread sees its own field.
            var loss = new DeferredGeometryLoss();
            _deferred = loss;
            try
            {
                return (build(), loss);
            }
            finally
            {
                // Cleared in finally so an exception from build does not leave buffering switched
                // on for later, unrelated calls on this thread; because it resets to null rather
                // than to a previous value, an inner DeferLoss ends buffering for the rest of an
                // outer one.
                _deferred = null;
            }
        }

        /// <summary>
        /// Emits buffered loss warnings to the log and replays the import-report counters (these were
        /// skipped while _deferred was set). Call on the thread that may log and report.
        /// </summary>
        public static void Report(DeferredGeometryLoss loss)
        {
            // Warnings are logged first and the counters replayed afterwards; if Report itself
            // runs inside a DeferLoss on the same thread, the counters go into that buffer rather
            // than to diagnostics.
            foreach (var warning in loss.Warnings)
            {
                Log.Warning(warning);
            }
            RecordLostGeometry(loss.RemovedFaces, loss.FilledOpenings);
        }

        // Routes loss warnings through the deferred buffer when DeferLoss is active,
        // otherwise logs immediately.
        private static void Warn(string message)
        {
            // Reads the thread-static field once so the check and the add use the same buffer.
            var d = _deferred;
            if (d != null) { d.Warnings.Add(message); return; }
            Log.Warning(message);
        }

        public static IGeometry SanitizeGeometry(IGeometry geometry, double shortCurveTolerance, int entityId, bool keepRawFaces = false)
        {
            // keepRawFaces only affects the two faceted BRep cases; door and window faces are
            // always de-triangulated, and walls, floors and line graphics have their own cleanup.
            switch (geometry)
            {
                case FacetedBRep bRep:
                    return SanitizeFacetedBRep(bRep, shortCurveTolerance, entityId, keepRawFaces);
                case FacetedBRepWithTexture bRepWithTexture:
                    return SanitizeFacetedBRepWithTexture(bRepWithTexture, shortCurveTolerance, entityId, keepRawFaces);
                case GraphicsContainer graphicsContainer:
                    return SanitizeGraphicsContainer(graphicsContainer, shortCurveTolerance, entityId);
                case WallGeometry wallGeometry:
                    return SanitizeWallGeometry(wallGeometry, shortCurveTolerance, entityId);
                case FloorGeometry floorGeometry:
                    return SanitizeFloorGeometry(floorGeometry, shortCurveTolerance, entityId);
                case DoorGeometry doorGeometry:
                    return SanitizeDoorGeometry(doorGeometry, shortCurveTolerance, entityId);
                case WindowGeometry windowGeometry:
                    return SanitizeWindowGeometry(windowGeometry, shortCurveTolerance, entityId);
                default:
                    return geometry;
            }
        }

        /// <summary>
        /// Both branches return a new face list together with a scale factor recomputed from the
        /// cleaned faces, and that factor replaces the BRep's stored ScaleFactor.
        /// </summary>
        private static FacetedBRep SanitizeFacetedBRep(FacetedBRep bRep, double shortCurveTolerance, int entityId, bool keepRawFaces)
        {
            List<Domain.Model.Face> cleanedFaces;
            double scaleFactor;
            if (!keepRawFaces)
            {
                (cleanedFaces, scaleFactor) = SanitizeAndDeTriangulateFaces(bRep.Faces, bRep.LocalPlacement, bRep.ScaleFactor, shortCurveTolerance, entityId);
            }
            else
            {
                (cleanedFaces, scaleFactor) = SanitizeFacesKeepingRaw(bRep.Faces, bRep.LocalPlacement, bRep.ScaleFactor, shortCurveTolerance, entityId);
            }
            return bRep with { Faces = cleanedFaces, ScaleFactor = scaleFactor };
        }

        private static FacetedBRepWithTexture SanitizeFacetedBRepWithTexture(FacetedBRepWithTexture bRep, double shortCurveTolerance, int entityId, bool keepRawFaces)
        {
            List<Domain.Model.Face> cleanedFaces;
            double scaleFactor;
            if (!keepRawFaces)
            {
                (cleanedFaces, scaleFactor) = SanitizeAndDeTriangulateFaces(bRep.Faces, bRep.LocalPlacement, bRep.ScaleFactor, shortCurveTolerance, entityId);
            }
            else
            {
                (cleanedFaces, scaleFactor) = SanitizeFacesKeepingRaw(bRep.Faces, bRep.LocalPlacement, bRep.ScaleFactor, shortCurveTolerance, entityId);
            }
            return bRep with { Faces = cleanedFaces, ScaleFactor = scaleFactor };
        }

        /// <summary>
        /// Only the line list is rewritten; SanitizeLineSegments may merge, extend or drop lines,
        /// so the result can have fewer lines than the input.
        /// </summary>
        private static GraphicsContainer SanitizeGraphicsContainer(GraphicsContainer graphics, double shortCurveTolerance, int entityId)
        {
            var cleanedLines = SanitizeLineSegments(entityId, graphics.Lines, shortCurveTolerance);
            return graphics with { Lines = cleanedLines };
        }

        /// <summary>
        /// The faces live on the door's Segment, so the Segment is rebuilt with the cleaned faces
        /// while the recomputed scale factor is stored on the door itself.
        /// </summary>
        private static DoorGeometry SanitizeDoorGeometry(DoorGeometry doorGeometry, double shortCurveTolerance, int entityId)
        {
            (var cleanedFaces, var scaleFactor) = SanitizeAndDeTriangulateFaces(doorGeometry.Segment.Faces, doorGeometry.LocalPlacement, doorGeometry.ScaleFactor, shortCurveTolerance, entityId);
            var cleanedSegment = doorGeometry.Segment with { Faces = cleanedFaces };
            return doorGeometry with
            {
                Segment = cleanedSegment,
                ScaleFactor = scaleFactor
            };
        }

        /// <summary>
        /// Same shape as the door path: the cleaned faces go back into Segment and the recomputed
        /// scale factor onto the window.
        /// </summary>
        private static WindowGeometry SanitizeWindowGeometry(WindowGeometry windowGeometry, double shortCurveTolerance, int entityId)
        {
            (var cleanedFaces, var scaleFactor) = SanitizeAndDeTriangulateFaces(windowGeometry.Segment.Faces, windowGeometry.LocalPlacement, windowGeometry.ScaleFactor, shortCurveTolerance, entityId);
            var cleanedSegment = windowGeometry.Segment with { Faces = cleanedFaces };
            return windowGeometry with
            {
                Segment = cleanedSegment,
                ScaleFactor = scaleFactor
            };
        }

        /// <summary>
        /// Unlike the BRep paths, no new scale factor is computed here: the wall keeps its
        /// ScaleFactor and LocalPlacement, and only segments and their hole loops are filtered.
        /// </summary>
        private static WallGeometry SanitizeWallGeometry(WallGeometry wallGeometry, double shortCurveTolerance, int entityId)
        {
            // Build the transform once — identical for every wall segment
            var scaledPlacement  = wallGeometry.LocalPlacement;
            var sanitizeScale = wallGeometry.ScaleFactor;
            var localPlacementScaled = Geometry3D.Scale(scaledPlacement, sanitizeScale);

            var cleanedSegments = new List<WallSegment>();
            foreach (var segment in wallGeometry.WallSegments)
            {
                // Skip wall segments whose transformed centerline is shorter than shortCurveTolerance.
                var startScaled = localPlacementScaled.Transform(segment.Start);
                var endScaled = localPlacementScaled.Transform(segment.End);
                // Example: with tolerance 0.1, identity placement and scale 1, a centerline from
                // (0,0,0) to (0.05,0,0) measures 0.05 and is skipped together with its holes, and
                // that loss is neither warned about nor counted.
                if (startScaled.DistanceTo(endScaled) < shortCurveTolerance)
                {
                    continue;
                }

                // The unscaled placement and the scale are passed separately because
                // SanitizeVertices builds the scaled transform itself; null or empty hole lists
                // pass through unchanged.
                var sanitizedHoles = SanitizeWallHoleBoundaries(segment.Holes, scaledPlacement, sanitizeScale, shortCurveTolerance);
                var sanitizedDoorHoles = SanitizeWallHoleBoundaries(segment.DoorHoles, scaledPlacement, sanitizeScale, shortCurveTolerance);

                cleanedSegments.Add(segment with
                {
                    Holes = sanitizedHoles,
                    DoorHoles = sanitizedDoorHoles,
                    ExteriorFinishMaterial = segment.ExteriorFinishMaterial,
                    InteriorFinishMaterial = segment.InteriorFinishMaterial
                });
            }

            // The wall's placement and scale factor are carried over unchanged; only the segment
            // list is replaced.
            return wallGeometry with
            {
                WallSegments = cleanedSegments,
                IsSeparateLayer = wallGeometry.IsSeparateLayer
            };
        }

        /// <summary>
        /// Like walls, floors keep their ScaleFactor; a segment whose boundary fails validation is
        /// dropped whole, its holes included, and no loss is recorded for it.
        /// </summary>
        private static FloorGeometry SanitizeFloorGeometry(FloorGeometry floorGeometry, double shortCurveTolerance, int entityId)
        {
            var scaledPlacement = floorGeometry.LocalPlacement;
            var sanitizeScale = floorGeometry.ScaleFactor;

            var cleanedSegments = new List<FloorSegment>();
            foreach (var segment in floorGeometry.FloorSegments)
            {
                // The returned boundary holds the surviving points in their original,
                // untransformed coordinates, and the hole test below compares loops in those same
                // coordinates.
                var (boundary, boundaryOk) = SanitizeVertices(segment.Boundary, scaledPlacement, sanitizeScale, shortCurveTolerance);
                if (!boundaryOk) continue;

                var cleanedHoles = new List<List<Tekla.Common.Geometry.Vector3>>();
                foreach (var hole in segment.Holes)
                {
                    var (holeVerts, holeOk) = SanitizeVertices(hole, scaledPlacement, sanitizeScale, shortCurveTolerance);
                    if (!holeOk) continue;
                    // Skip holes that fall outside the floor boundary so we don't feed Revit a
                    // CurveLoop the host can't fully cover.
                    if (!Geometry3D.IsHoleInsidePolygon(boundary, holeVerts, rejectCornerOnOutlineEdge: false))
                        continue;
                    cleanedHoles.Add(holeVerts);
                }
                // A segment is kept with its cleaned boundary even when every one of its holes was
                // discarded.
                cleanedSegments.Add(segment with { Boundary = boundary, Holes = cleanedHoles });
            }
            return floorGeometry with { FloorSegments = cleanedSegments };
        }

        /// <summary>
        /// Returns the input as it is when it is null or empty, but returns null rather than an
        /// empty list when every hole in a non-empty input is discarded.
        /// </summary>
        private static List<WallHole>? SanitizeWallHoleBoundaries(List<WallHole>? wallHoles, AffineTransform3 localPlacement, double scaleFactor, double shortCurveTolerance)
        {
            if (wallHoles == null || wallHoles.Count == 0)
            {
                return wallHoles;
            }

            var cleaned = new List<WallHole>();
            foreach (var wh in wallHoles)
            {
                var (front, frontOk) = SanitizeVertices(wh.FrontBoundary, localPlacement, scaleFactor, shortCurveTolerance);
                // A failing front boundary drops the whole hole, while a failing back boundary
                // only clears BackBoundary and keeps the hole with its front loop.
                if (!frontOk) continue;

                List<Tekla.Common.Geometry.Vector3>? back = null;
                if (wh.BackBoundary != null && wh.BackBoundary.Count > 0)
                {
                    var (backVerts, backOk) = SanitizeVertices(wh.BackBoundary, localPlacement, scaleFactor, shortCurveTolerance);
                    if (backOk) back = backVerts;
                }
                cleaned.Add(wh with { FrontBoundary = front, BackBoundary = back });
            }
            return cleaned.Count == 0 ? null : cleaned;
        }

        /// <summary>
        /// Walks the lines in order and groups consecutive ones whose ends meet, then replaces each
        /// group by one chord from its first start to its last end; inner corner points are lost.
        /// Example with tolerance 2: (0,0)-&gt;(1,0)-&gt;(1,1) has a chord of about 1.41 after both
        /// lines, so it is never emitted in the loop and is dropped at the end.
        /// </summary>
        private static List<Tekla.Common.Geometry.Segment3> SanitizeLineSegments(int entityId, List<Tekla.Common.Geometry.Segment3> segments, double shortCurveTolerance)
        {
            if (segments.Count == 0)
            {
                return segments;
            }

            // An absolute tolerance that only decides whether one line continues the previous one;
            // it does not scale with shortCurveTolerance.
            const double MergeTolerance = 0.000001; // 1e-6 tolerance for connection points

            var sanitizedSegments = new List<Tekla.Common.Geometry.Segment3>();
            var currentGroup = new List<Tekla.Common.Geometry.Segment3>();
            double accumulatedLength = 0.0;

            foreach (var segment in segments)
            {
                // Check if start point of new segment connects to the last point of current group
                if (currentGroup.Count > 0)
                {
                    var lastPoint = currentGroup.Last().End();
                    var newStartPoint = segment.Start();

                    // If not connected, finalize current group and start new one
                    if (lastPoint.DistanceTo(newStartPoint) >= MergeTolerance)
                    {
                        if (currentGroup.Count > 0)
                        {
                            // A break in connectivity closes the pending group before the new line
                            // starts a fresh one, so chords never span a gap.
                            FinalizeSegmentGroup(currentGroup, accumulatedLength, shortCurveTolerance, sanitizedSegments, MergeTolerance);
                            currentGroup.Clear();
                            accumulatedLength = 0.0;
                        }
                    }
                }

                currentGroup.Add(segment);

                // Calculate accumulated length from first to last point of current group
                var firstPoint = currentGroup.First().Start();
                var lastPointInGroup = currentGroup.Last().End();
                // Straight-line distance between the group's ends, not the summed path length, so
                // a group that turns back toward its start can stay short however many lines it
                // contains.
                accumulatedLength = firstPoint.DistanceTo(lastPointInGroup);

                // If accumulated length exceeds shortCurveTolerance, finalize and start new group
                if (accumulatedLength > shortCurveTolerance)
                {
                    var mergedSegment = new Tekla.Common.Geometry.Segment3(
                        currentGroup.First().Start(),
                        currentGroup.Last().End()
                    );
                    sanitizedSegments.Add(mergedSegment);

                    // Start new group
                    currentGroup.Clear();
                    accumulatedLength = 0.0;
                }
            }

            // Finalize remaining segments in current group
            FinalizeSegmentGroup(currentGroup, accumulatedLength, shortCurveTolerance, sanitizedSegments, MergeTolerance);

            return sanitizedSegments;
        }

        /// <summary>
        /// A chord at least as long as the tolerance is appended; a shorter one extends the last
        /// result line if that line ends where the chord starts; otherwise the group is discarded
        /// without any warning.
        /// </summary>
        private static void FinalizeSegmentGroup(
            List<Tekla.Common.Geometry.Segment3> group,
            double accumulatedLength,
            double shortCurveTolerance,
            List<Tekla.Common.Geometry.Segment3> result,
            double connectionTolerance)
        {
            if (group.Count == 0) return;

            // Create merged segment from first start to last end
            var firstStart = group.First().Start();
            var lastEnd = group.Last().End();
            var mergedSegment = new Tekla.Common.Geometry.Segment3(firstStart, lastEnd);

            if (accumulatedLength >= shortCurveTolerance)
            {
                result.Add(mergedSegment);
            }
            else
            {
                // Merged length is too short; extend last added segment if connection is maintained
                if (result.Count > 0)
                {
                    var lastResultSegment = result.Last();
                    var lastPoint = lastResultSegment.End();
                    var mergedStartPoint = mergedSegment.Start();

                    // If merged segment still connects to last added segment, extend it
                    if (lastPoint.DistanceTo(mergedStartPoint) < connectionTolerance)
                    {
                        // The previous result line is replaced by one running from its own start
                        // to the short group's end, which moves that line's end point and can
                        // change its direction.
                        var extendedSegment = new Tekla.Common.Geometry.Segment3(
                            lastResultSegment.Start(),
                            mergedSegment.End()
                        );
                        result.RemoveAt(result.Count - 1);
                        result.Add(extendedSegment);
                    }
                }
            }
        }

        /// <summary>
        /// Runs two passes. Source faces are cleaned at the incoming scale and passed to
        /// DeTriangulateUtils.ExtractBoundry with CoplanarMerge.InPlane; the scale is recomputed
        /// from the smallest distance in that output; those faces are cleaned again at the new
        /// scale, and the returned scale is recomputed from the final faces.
        /// </summary>
        private static (List<Domain.Model.Face> cleanedFaces, double newScaleFactor) SanitizeAndDeTriangulateFaces(
            List<Domain.Model.Face> faces,
            AffineTransform3 localplacement,
            double scaleFactor,
            double shortCurveTolerance,
            int entityId)
        {
            var sw = Stopwatch.StartNew();
            var stats1 = new FaceDropStats();
            var cleanedFaces = DeTriangulateUtils.ExtractBoundry(SanitizeFaces(faces, localplacement, scaleFactor, shortCurveTolerance, stats1), CoplanarMerge.InPlane);
            scaleFactor = Utils.FindScaleFactor(Utils.FindSmallestDistance(cleanedFaces), shortCurveTolerance);
            var stats2 = new FaceDropStats();
            // The second cleaning pass is needed because the faces from ExtractBoundry can again
            // contain short edges, repeated points or invalid loops at the new scale.
            var sanitizedFaces = SanitizeFaces(cleanedFaces, localplacement, scaleFactor, shortCurveTolerance, stats2);
            scaleFactor = Utils.FindScaleFactor(Utils.FindSmallestDistance(sanitizedFaces), shortCurveTolerance);
            sw.Stop();
            var holesDropped = stats1.HolesDropped + stats2.HolesDropped;
            var holesOnDroppedFaces = stats1.HolesOnDroppedFaces + stats2.HolesOnDroppedFaces;
            // The warning appears only when something was lost; the counters are then recorded,
            // but holes lost with dropped faces appear only in the warning text, not in the
            // filled-openings counter.
            if ((stats1.TotalFaces + stats2.TotalFaces) > 0 || holesDropped > 0 || holesOnDroppedFaces > 0)
            {
                Warn($"SanitizeGeometries for entity:{entityId}: dropped {stats1.TotalFaces} source face(s) and {stats2.TotalFaces} merged face(s) " +
                    $"(tooFewVertices={stats1.TooFewVertices + stats2.TooFewVertices}, nonPlanar={stats1.NotPlanar + stats2.NotPlanar}, selfIntersecting={stats1.SelfIntersecting + stats2.SelfIntersecting}), " +
                    $"{holesDropped} hole(s), {holesOnDroppedFaces} hole(s) lost with dropped faces. " +
                    $"Holes dropped for a corner inside an outline edge: {stats1.HolesDroppedOnOutlineEdge + stats2.HolesDroppedOnOutlineEdge}.");
            }
            RecordLostGeometry(stats1.TotalFaces + stats2.TotalFaces, holesDropped);
            return (sanitizedFaces, scaleFactor);
        }

        /// <summary>
        /// A single cleaning pass without de-triangulation, so triangulated input faces stay
        /// separate; the scale factor is still recomputed from the cleaned faces.
        /// </summary>
        private static (List<Domain.Model.Face> cleanedFaces, double newScaleFactor) SanitizeFacesKeepingRaw(List<Domain.Model.Face> faces, AffineTransform3 localplacement, double scaleFactor, double shortCurveTolerance, int entityId)
        {
            var sw = Stopwatch.StartNew();
            var stats = new FaceDropStats();
            var sanitizedFaces = SanitizeFaces(faces, localplacement, scaleFactor, shortCurveTolerance, stats);
            scaleFactor = Utils.FindScaleFactor(Utils.FindSmallestDistance(sanitizedFaces), shortCurveTolerance);
            sw.Stop();
            if (stats.TotalFaces > 0 || stats.HolesDropped > 0 || stats.HolesOnDroppedFaces > 0)
            {
                Warn($"SanitizeGeometries (raw faces) for entity:{entityId}: dropped {stats.TotalFaces} face(s) " +
                    $"(tooFewVertices={stats.TooFewVertices}, nonPlanar={stats.NotPlanar}, selfIntersecting={stats.SelfIntersecting}), " +
                    $"{stats.HolesDropped} hole(s), {stats.HolesOnDroppedFaces} hole(s) lost with dropped faces. " +
                    $"Holes dropped for a corner inside an outline edge: {stats.HolesDroppedOnOutlineEdge}.");
            }
            RecordLostGeometry(stats.TotalFaces, stats.HolesDropped);
            return (sanitizedFaces, scaleFactor);
        }

        /// <summary>
        /// While buffering, counts are added even when they are zero; without a buffer, zero counts
        /// are not recorded, and nothing is recorded when no ImportDiagnostics is current.
        /// </summary>
        private static void RecordLostGeometry(int removedFaces, int filledOpenings)
        {
            var d = _deferred;
            if (d != null)
            {
                // Buffered for Report().
                d.RemovedFaces += removedFaces;
                d.FilledOpenings += filledOpenings;
                return;
            }
            var diag = ImportDiagnostics.Current;
            if (diag == null) return;
            if (removedFaces > 0) diag.RecordRemovedFaces(removedFaces);
            if (filledOpenings > 0) diag.RecordFilledOpenings(filledOpenings);
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method and the evaluation of their
        /// arguments are removed from builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private static void PrintSanitizedStatistics(List<Domain.Model.Face> faces, List<Domain.Model.Face> cleanedFaces, int entityId, Stopwatch sw)
        {
            var originalVertices = faces.CountVertices();
            var cleanedVertices = cleanedFaces.CountVertices();
            var removedVertices = originalVertices - cleanedVertices;
        }

        /// <summary>
        /// Counts outer-loop vertices plus the vertices of every hole of every face.
        /// </summary>
        public static int CountVertices(this List<Domain.Model.Face> faces) =>
            faces.Sum(f => f.Vertices.Count + f.Holes.Sum(h => h.Vertices.Count));

        /// <summary>
        /// Keeps faces in input order; a face whose outer loop fails is dropped and its reason
        /// counted, and all of its holes are counted as lost with it; passing null stats turns
        /// counting off.
        /// </summary>
        private static List<Domain.Model.Face> SanitizeFaces(
            List<Domain.Model.Face> faces,
            AffineTransform3 localplacement,
            double scaleFactor,
            double shortCurveTolerance,
            FaceDropStats? dropStats = null)
        {
            var cleanedFaces = new List<Domain.Model.Face>();
            foreach (var face in faces)
            {
                var cleanedVertices = SanitizeVerticesWithReason(face.Vertices, localplacement, scaleFactor, shortCurveTolerance);
                var verts = cleanedVertices.Vertices;
                var faceDrop = cleanedVertices.Drop;
                if (faceDrop == FaceDropReason.None)
                {
                    // Holes are tested against the cleaned outer loop, so a hole is judged against
                    // the outline that will actually be kept.
                    var cleanedHoles = SanitizeHoles(verts, face.Holes, localplacement, scaleFactor, shortCurveTolerance, dropStats);
                    cleanedFaces.Add(face with { Vertices = verts, Holes = cleanedHoles });
                }
                else
                {
                    dropStats?.Count(faceDrop);
                    if (dropStats != null) dropStats.HolesOnDroppedFaces += face.Holes.Count;
                }
            }
            return cleanedFaces;
        }

        /// <summary>
        /// Each hole must pass two containment tests. Example: a hole with a corner lying exactly
        /// on an outline edge passes the lenient test but fails the strict one, so it is dropped
        /// and counted both in HolesDropped and HolesDroppedOnOutlineEdge; a hole partly outside
        /// fails the lenient test and counts only in HolesDropped.
        /// </summary>
        private static List<FaceHole> SanitizeHoles(List<Vector3> faceVertices, List<FaceHole> holes, AffineTransform3 localplacement, double scaleFactor, double shortCurveTolerance, FaceDropStats? dropStats = null)
        {
            var cleanedHoles = new List<FaceHole>();
            foreach (var hole in holes)
            {
                var (holeVertices, holeOk) = SanitizeVertices(hole.Vertices, localplacement, scaleFactor, shortCurveTolerance);
                if (!holeOk)
                {
                    // Degenerate hole: count but don't fully diagnose; the parent face may be intact.
                    if (dropStats != null) dropStats.HolesDropped++;
                    continue;
                }
                // The inner loop must sit fully inside the outer face and must also pass the
                // boundary-corner test; otherwise the hole is dropped and counted.
                bool insideStrict = Geometry3D.IsHoleInsidePolygon(faceVertices, holeVertices, rejectCornerOnOutlineEdge: false);
                bool touchesOutline = insideStrict && !Geometry3D.IsHoleInsidePolygon(faceVertices, holeVertices, rejectCornerOnOutlineEdge: true);
                bool keep = insideStrict && !touchesOutline;
                if (keep)
                {
                    cleanedHoles.Add(hole with { Vertices = holeVertices });
                }
                else
                {
                    if (dropStats != null)
                    {
                        dropStats.HolesDropped++;
                        if (touchesOutline) dropStats.HolesDroppedOnOutlineEdge++;
                    }
                }
            }
            return cleanedHoles;
        }

        /// <summary>
        /// Reduces the drop reason to a yes or no; the vertices returned are a subset of the input
        /// in its original coordinates, never the transformed ones.
        /// </summary>
        public static (List<Vector3> Vertices, bool Ok) SanitizeVertices(List<Vector3> vertices, AffineTransform3 localplacement, double scaleFactor, double shortCurveTolerance)
        {
            var r = SanitizeVerticesWithReason(vertices, localplacement, scaleFactor, shortCurveTolerance);
            return (r.Vertices, r.Drop == FaceDropReason.None);
        }

        /// <summary>
        /// Same pipeline as <see cref="SanitizeVertices"/> but records WHY a face/hole was
        /// discarded so callers can diagnose geometry loss instead of skipping blindly
        /// (issue #133). Behavior of SanitizeVertices is unchanged — it delegates here.
        /// </summary>
        internal static (List<Vector3> Vertices, FaceDropReason Drop) SanitizeVerticesWithReason(
            List<Vector3> vertices, AffineTransform3 localplacement, double scaleFactor, double shortCurveTolerance)
        {
            // The steps run in a fixed order: cut the loop at the first repeated point, thin out
            // points that are close together in scaled-placement space, then remove spike and
            // collinear corners; each later step works on the output of the one before.
            var wrapped = SanitizeWraped(vertices);
            var zeroDist = RemoveZeroDistanceVertices(wrapped, localplacement, scaleFactor, shortCurveTolerance);
            var cleaned = RemoveSliverVertices(zeroDist);

            // Also catches the empty list that RemoveSliverVertices returns when fewer than three
            // points survive.
            if (cleaned.Count < 3)
            {
                return (cleaned, FaceDropReason.TooFewVertices);
            }
            // Only the first failing check is reported, so a loop that is both non-planar and
            // self-intersecting is counted as NotPlanar.
            if (!IsValidPolygon(cleaned, localplacement, scaleFactor))
            {
                // Not planar (within tolerance) or a mathematically degenerate polygon.
                return (cleaned, FaceDropReason.NotPlanar);
            }
            // Self-intersection is tested on the untransformed vertices, unlike the planarity
            // check, which uses the scaled placement.
            if (Geometry3D.AreVerticesSelfIntersecting(cleaned))
            {
                return (cleaned, FaceDropReason.SelfIntersecting);
            }
            return (cleaned, FaceDropReason.None);
        }

        /// <summary>
        /// Keeps index 0, then each vertex farther than the tolerance from the last kept one,
        /// measured after the scaled placement. Example, tolerance 0.1, scaled x = 0, 0.05, 0.2,
        /// 0.25, 0.4: it keeps 0, 0.2 and 0.4; the closing gap of 0.4 is long enough, so indices 0,
        /// 2 and 4 are returned.
        /// </summary>
        public static List<Vector3> RemoveZeroDistanceVertices(List<Vector3> vertices, AffineTransform3 localplacement, double scaleFactor, double shortCurveTolerance)
        {
            if (vertices.Count == 0)
            {
                return vertices;
            }

            var local = Geometry3D.Scale(localplacement, scaleFactor);
            var scaledVertices = Geometry3D.Transform(vertices, local);
            var indexList = new List<int> { 0 };

            // Index 0 is also visited, but its distance to itself is zero, so it is never added a
            // second time.
            foreach (var (_, i) in scaledVertices.Select((v, i) => (v, i)).ToList())
            {
                var currentVertex = scaledVertices[indexList.Last()];
                var nextVertex = scaledVertices[i];

                if (currentVertex.DistanceTo(nextVertex) > shortCurveTolerance)
                {
                    indexList.Add(i);
                }
            }

            var first = scaledVertices[indexList.First()];
            var last = scaledVertices[indexList.Last()];
            var distanceFirstLast = Tekla.Common.Geometry.DistanceVector3.DistanceTo(first, last);
            // The loop is treated as closed, so a last kept point within the tolerance of the
            // first is removed; only that one point is removed, even if the new last point is also
            // close.
            if (indexList.Count > 1 && distanceFirstLast < shortCurveTolerance)
            {
                indexList.RemoveAt(indexList.Count - 1);
            }

            // Maps the kept indices back to the original vertices, so callers get untransformed
            // coordinates.
            return indexList.Select(i => vertices[i]).ToList();

        }

        // Remove vertices whose edge angle is near 0° (spikes) or near 180° (collinear points).
        // Thresholds: < 0.1° and >= 179.8°.
        private static List<Vector3> RemoveSliverVertices(List<Vector3> vertices)
        {
            // After each removal the scan restarts from the start, because removing a corner
            // changes the angles at its neighbours. Example: (0,0),(1,0),(2,0),(2,1) loses the
            // straight corner (1,0) and leaves the triangle (0,0),(2,0),(2,1).
            var cleaned = new List<Vector3>(vertices);
            bool changed = true;

            while (changed && cleaned.Count >= 3)
            {
                int n = cleaned.Count;
                changed = false;

                // Indices wrap around, so the first and last vertices are judged against their
                // neighbours across the closing edge.
                for (int i = 0; i < n; i++)
                {
                    var prev = cleaned[(n + i - 1) % n];
                    var curr = cleaned[i];
                    var next = cleaned[(i + 1) % n];

                    double angleRad = Geometry3D.AngleBetweenEdges(prev, curr, next);
                    double angleDeg = angleRad * (180.0 / Math.PI);

                    if (angleDeg < 0.1 || angleDeg >= 179.8)
                    {
                        cleaned.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            // When fewer than three points remain, an empty list is returned instead of the
            // leftovers, which the caller then reports as TooFewVertices.
            return cleaned.Count >= 3 ? cleaned : new List<Vector3>();
        }

        /// <summary>
        /// Keeps vertices up to, but not including, the first one equal to an earlier vertex under
        /// Vector3 equality: A,B,C,A gives A,B,C, and A,B,A,C gives only A,B, because everything
        /// after the first repeat is discarded.
        /// </summary>
        private static List<Vector3> SanitizeWraped(List<Vector3> vertices)
        {
            var firstLast = new List<Vector3>();
            foreach (var vertex in vertices)
            {
                if (firstLast.Contains(vertex))
                {
                    break;
                }
                firstLast.Add(vertex);
            }
            return firstLast;
        }

        /// <summary>
        /// Planarity is judged on the scaled, placed vertices, and only the yes-or-no result is
        /// used; the reported maximum deviation is discarded.
        /// </summary>
        private static bool IsValidPolygon(List<Vector3> vertices, AffineTransform3 localplacement, double scaleFactor)
        {
            try
            {
                var local = Geometry3D.Scale(localplacement, scaleFactor);
                var scaledVertices = Geometry3D.Transform(vertices, local);
                (bool isVertexOnPlane, double maxVertexDeviationFromPlane) = Geometry3D.AreAllVerticesOnPolygon(scaledVertices);

                return isVertexOnPlane;
            }
            catch (Exception e)
            {
                // An exception counts as an invalid polygon, which the caller reports as
                // NotPlanar; this error goes straight to the log and is not buffered by DeferLoss.
                Log.Error("Unable to check vertices on plane", e);
                return false;
            }
        }

        /// <summary>
        /// A fresh instance is created for each sanitizing call, and the two passes of
        /// SanitizeAndDeTriangulateFaces keep separate instances whose fields are summed for the
        /// report.
        /// </summary>
        private sealed class FaceDropStats
        {
            public int TooFewVertices;
            public int NotPlanar;
            public int SelfIntersecting;
            public int HolesDropped;
            /// <summary>Holes dropped because a hole corner is ON the face outline.</summary>
            public int HolesDroppedOnOutlineEdge;
            /// <summary>Holes lost with a face the face-validity test dropped whole.</summary>
            public int HolesOnDroppedFaces;

            /// <summary>
            /// Counts only dropped faces; hole counters are kept apart and not included.
            /// </summary>
            public int TotalFaces => TooFewVertices + NotPlanar + SelfIntersecting;

            /// <summary>
            /// FaceDropReason.None falls through the switch, so passing it records nothing.
            /// </summary>
            public void Count(FaceDropReason reason)
            {
                switch (reason)
                {
                    case FaceDropReason.TooFewVertices: TooFewVertices++; break;
                    case FaceDropReason.NotPlanar: NotPlanar++; break;
                    case FaceDropReason.SelfIntersecting: SelfIntersecting++; break;
                }
            }
        }
    }

    // Why a source face didn't survive sanitization. None = kept. Removal-driven causes
    // (TooFewVertices/NotPlanar/SelfIntersecting) mean the face was silently deleted — counted
    // and aggregated so the import-report metrics explain the loss (issue #133).
    internal enum FaceDropReason
    {
        /// <summary>
        /// The only value that SanitizeVertices maps to Ok being true and that lets SanitizeFaces
        /// keep a face.
        /// </summary>
        None,
        TooFewVertices,
        NotPlanar,
        SelfIntersecting
    }
}
