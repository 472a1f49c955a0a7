/*
 * Builds a curtain wall in the target model one piece at a time: each segment of every geometry
 * becomes its own wall, and each mullion post, empty cell and glass cell goes to the segment
 * nearest it in plan. All pieces share one deduplicated set of transoms. A wall with no fallback
 * is built through ElementLoad.Run under the caller's status. A wall with a fallback is built
 * under a local status; on failure the pieces already made are removed and NotBuilt is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Tekla.Common.Geometry;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

using Log = Brimeto.Valnotec.SolreLioToRevit.Domain.Log;

namespace Brimeto.Valnotec.SolreLioToRevit.Application
{
    public class LoadCurtainWallUseCase : ILoadCurtainWallUseCase
    {
        private readonly ITargetRepository targetRepository;

        public LoadCurtainWallUseCase(ITargetRepository targetRepository)
        {
            this.targetRepository = targetRepository;
        }

        public CurtainWallLoadResult Run(CurtainWall curtainWall, AffineTransform3 globalPlacement, ref Status status)
        {
            // Without a fallback, any failure is reported only through the caller's status, and
            // the result is still Built.
            if (curtainWall.Fallback == null)
            {
                ElementLoad.Run(
                    curtainWall.Id,
                    curtainWall.Name,
                    ref status,
                    Act);
                return CurtainWallLoadResult.Built;
            }

            // A local status keeps the caller's status untouched in the fallback path, so a failed
            // build only shows up as NotBuilt.
            Status buildStatus = Status.Succeeded;
            List<long> builtWalls = new List<long>();
            // Passing a list makes LoadSegments record each created id and stop at the first piece
            // that fails.
            LoadSegments(curtainWall, globalPlacement, ref buildStatus, builtWalls);

            if (buildStatus == Status.Succeeded)
            {
                return CurtainWallLoadResult.Built;
            }

            // Deletes the pieces made before the failure, so no partial native wall stays in the
            // model.
            if (builtWalls.Count > 0)
            {
                this.targetRepository.RemoveCurtainWalls(builtWalls);
            }

            string discarded = builtWalls.Count > 0
                ? $" The {builtWalls.Count} piece(s) built before it are removed."
                : string.Empty;
            Log.Warning(
                $"[CURTAIN] The native curtain wall of '{curtainWall.Name}' was not built; " +
                $"its parts are imported as generic objects instead." + discarded);
            ImportDiagnostics.Current?.RecordCurtainWallFallback();
            ImportDiagnostics.Current?.RecordGeometryFallbacks(1);
            return CurtainWallLoadResult.NotBuilt;

            // Passes no list, so LoadSegments builds every piece even after one fails and does not
            // treat a missing id as an error.
            void Act(ref Status curtainWallStatus)
            {
                LoadSegments(curtainWall, globalPlacement, ref curtainWallStatus, null);
            }
        }

        private void LoadSegments(CurtainWall curtainWall, AffineTransform3 globalPlacement,
            ref Status status, List<long> builtWalls)
        {
            // The order of this list sets the build order, and on equal distances the earlier
            // segment wins the nearest-piece assignment.
            List<(CurtainWallGeometry Geometry, CurtainWallSegment Segment)> segments = curtainWall.Geometries
                .SelectMany(
                    geometry => geometry.CurtainWallSegments.Select(segment => (Geometry: geometry, Segment: segment)))
                .ToList();
            // With no segments nothing is built or logged and the status is left as it was. This
            // also guards AssignToNearestSegment, which reads segments[0].
            if (segments.Count == 0)
            {
                return;
            }

            // Geometries whose post, cell, glass or transom lists are null count as having none.
            List<(CurtainWallGeometry Geometry, CurtainWallMullionPost Post)> postItems = curtainWall.Geometries
                .SelectMany(
                    geometry => (geometry.MullionPosts ?? new List<CurtainWallMullionPost>())
                        .Select(post => (Geometry: geometry, Post: post)))
                .ToList();

            Dictionary<CurtainWallSegment, List<(CurtainWallGeometry Geometry, CurtainWallMullionPost Post)>> postsBySegment =
                AssignToNearestSegment(segments, postItems, item => item.Post.Position);

            List<CurtainWallEmptyCell> cells = curtainWall.Geometries
                .SelectMany(geometry => geometry.EmptyCells ?? new List<CurtainWallEmptyCell>())
                .ToList();
            Dictionary<CurtainWallSegment, List<CurtainWallEmptyCell>> cellsBySegment =
                AssignToNearestSegment(segments, cells, cell => cell.Centre);

            List<CurtainWallGlassCell> glassCells = curtainWall.Geometries
                .SelectMany(geometry => geometry.GlassCells ?? new List<CurtainWallGlassCell>())
                .ToList();
            Dictionary<CurtainWallSegment, List<CurtainWallGlassCell>> glassBySegment =
                AssignToNearestSegment(segments, glassCells, cell => cell.Centre);

            // Every piece gets its own grid, but there is only one rail band — shared by all of them.
            List<CurtainWallTransom> transoms = curtainWall.Geometries
                .SelectMany(geometry => geometry.Transoms ?? new List<CurtainWallTransom>())
                .GroupBy(transom => Math.Round(transom.ElevationFt, 3))
                .Select(group => group.First())
                .ToList();
            // The first geometry that has transoms supplies the transom material when there is no
            // frame and the piece has no posts.
            CurtainWallGeometry withTransom = curtainWall.Geometries
                .FirstOrDefault(geometry => geometry.Transoms is { Count: > 0 });
            CurtainWallFrame transomFrame = curtainWall.Geometries
                .Select(geometry => geometry.Frame)
                .FirstOrDefault(candidate => candidate != null);

            int assignedPosts = 0;
            string sourceTypeName = WallTypeNaming.SourceNameFor(curtainWall);
            foreach ((CurtainWallGeometry geometry, CurtainWallSegment segment) in segments)
            {
                // Every segment has a bucket, because AssignToNearestSegment creates one for each
                // segment up front.
                List<(CurtainWallGeometry Geometry, CurtainWallMullionPost Post)> posts = postsBySegment.TryGetValue(segment, out List<(CurtainWallGeometry Geometry, CurtainWallMullionPost Post)> bucket)
                    ? bucket
                    : new List<(CurtainWallGeometry Geometry, CurtainWallMullionPost Post)>();
                assignedPosts += posts.Count;

                // A null material name counts as its own distinct value, so posts with and without
                // a material also trigger the warning.
                List<string> postMaterials = posts
                    .Select(p => p.Geometry.Material?.Name)
                    .Distinct()
                    .ToList();
                if (postMaterials.Count > 1)
                {
                    Log.Warning(
                        $"[CURTAIN] entity '{curtainWall.Name}': a segment's posts come from more than one source " +
                        $"material ({string.Join(", ", postMaterials)}); using the first found.");
                }

                // The transom material is the frame's material first, then the material of the
                // first post's geometry, then the first transom-bearing geometry's material, and
                // it can end up null.
                Material curtainWallTransomMaterial = transomFrame?.Material
                    ?? (posts.Count > 0 ? posts[0].Geometry.Material : withTransom?.Material);
                // Empty cell and glass lists are passed as null, so the grid gets either null or a
                // non-empty list.
                CurtainWallPieceGrid grid = new CurtainWallPieceGrid(
                    posts.Select(p => p.Post).ToList(),
                    transoms,
                    transomFrame,
                    cellsBySegment.TryGetValue(segment, out List<CurtainWallEmptyCell> emptyCells) && emptyCells.Count > 0
                        ? emptyCells
                        : null,
                    glassBySegment.TryGetValue(segment, out List<CurtainWallGlassCell> cellGlasses) && cellGlasses.Count > 0
                        ? cellGlasses
                        : null);

                // The piece uses its own geometry's material, or the default material when that is
                // null.
                long? wallId = this.targetRepository.CreateCurtainWallGeometry(
                    segment,
                    geometry.Material ?? Material.GetDefault(),
                    curtainWallTransomMaterial,
                    grid,
                    globalPlacement,
                    curtainWall.EntityInformation,
                    sourceTypeName,
                    ref status);
                // A returned id counts as created only if the element actually exists in the
                // model.
                if (wallId.HasValue && this.targetRepository.ElementExists(wallId.Value))
                {
                    ObjectLoadScope.Current?.NoteCreated(wallId.Value);
                }

                if (builtWalls != null)
                {
                    if (wallId.HasValue)
                    {
                        builtWalls.Add(wallId.Value);
                    }

                    // In fallback mode a missing id is a failure even when the repository left the
                    // status as Succeeded.
                    if (!wallId.HasValue && status == Status.Succeeded)
                    {
                        status = Status.ErrorOccurred;
                    }

                    if (status != Status.Succeeded)
                    {
                        // Stops before the remaining pieces, though the summary below is still
                        // logged with the full counts.
                        break;
                    }
                }
            }

            // For example, two merged elevations give "transom=2 elevations".
            string transomSummary = transoms.Count switch
            {
                0 => "absent",
                1 => "present",
                _ => $"{transoms.Count} elevations"
            };
            string glassSummary = glassCells.Count > 0
                ? $", glass of another material in {glassCells.Count} bay(s)"
                : string.Empty;
            Log.Info(
                $"[CURTAIN] entity '{curtainWall.Name}': pieces={segments.Count}, posts assigned={assignedPosts}/{postItems.Count}, transom={transomSummary}{glassSummary}");
        }

        /// <summary>
        /// Assigns each item to the piece lying nearest it in plan.
        /// Returns an entry for every piece, with an empty list when it owns no item.
        /// </summary>
        private static Dictionary<CurtainWallSegment, List<T>> AssignToNearestSegment<T>(
            List<(CurtainWallGeometry Geometry, CurtainWallSegment Segment)> segments, List<T> items,
            Func<T, Vector3> positionOf)
        {
            // Segments must be distinct keys, or ToDictionary throws.
            Dictionary<CurtainWallSegment, List<T>> grouped = segments.ToDictionary(
                s => s.Segment,
                _ => new List<T>());

            foreach (T item in items)
            {
                // Because the comparison is strict, the first segment wins ties, and it also keeps
                // any item whose distance is never below MaxValue.
                CurtainWallSegment nearest = segments[0].Segment;
                double nearestDistanceFt = double.MaxValue;
                foreach ((_, CurtainWallSegment candidate) in segments)
                {
                    double distanceFt = CurtainWallProcessor.DistanceToXY(candidate, positionOf(item));
                    if (distanceFt < nearestDistanceFt)
                    {
                        nearestDistanceFt = distanceFt;
                        nearest = candidate;
                    }
                }

                grouped[nearest].Add(item);
            }

            return grouped;
        }
    }
}
