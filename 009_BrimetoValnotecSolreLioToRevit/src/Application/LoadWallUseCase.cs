using System.Collections.Generic;
using System.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>
/// Builds walls natively. A wall with a Fallback is only kept when every segment builds cleanly,
/// and otherwise it is handed back as not built.
/// </summary>
public class LoadWallUseCase : ILoadWallUseCase {
	private readonly ITargetRepository targetRepository;

	/// <summary>Initializes with the repository used to create walls.</summary>
	public LoadWallUseCase(ITargetRepository targetRepository) {
		this.targetRepository = targetRepository;
	}

	/// <summary>Creates the Wall as Revit walls; a refused slanted wall is reported as not built.</summary>
	public WallLoadResult Run(Wall wall, Tekla.Common.Geometry.AffineTransform3 globalPlacement, ref Status status) {
		// Telemetry first: how many collinear joints were filled or left open across this wall.
		IEnumerable<WallSegment> wallSegments = wall.Geometries.SelectMany(geometry => geometry.WallSegments);
		// wallSegments is a lazy query, so each Sum enumerates all geometries again.
		int gapsFilled = wallSegments.Sum(segment => segment.GapsFilled);
		int gapsLeftOpen = wallSegments.Sum(segment => segment.GapsLeftOpen);
		if (gapsFilled > 0 || gapsLeftOpen > 0) {
			ImportDiagnostics.Current?.RecordCollinearWallGaps(gapsFilled, gapsLeftOpen);
		}

		string sourceName = WallTypeNaming.SourceNameFor(wall);
		// A Fallback being present marks the wall as one that may be rejected, so its attempt runs
		// outside ElementLoad to allow a rollback.
		bool preferNative = wall.Fallback != null;
		List<long> createdIds = new List<long>();
		bool slantRefused = false;

		ElementLoadAction attemptTier = (ref Status wallStatus) => {
			foreach (WallGeometry geometry in wall.Geometries) {
				foreach (WallSegment segment in geometry.WallSegments) {
					WallBuildOutcome outcome = targetRepository.CreateWallGeometry(
						segment, geometry.Material ?? Material.GetDefault(),
						globalPlacement, geometry.IsSeparateLayer ? null : segment.ExteriorFinishMaterial, geometry.IsSeparateLayer ? null : segment.InteriorFinishMaterial, geometry.IsSeparateLayer,
						wall.Geometries.Count > 1 && geometry.IsSingleFace, geometry.SingleFaceOuterBoundary,
						wall.EntityInformation, sourceName, ref wallStatus);
					createdIds.AddRange(outcome.WallIds);
					// Only ids that still exist are noted in the load scope, while all returned
					// ids are kept for removal.
					foreach (long built in outcome.WallIds.Where(targetRepository.ElementExists)) {
						ObjectLoadScope.Current?.NoteCreated(built);
					}
					slantRefused |= outcome.SlantRefused;
				}
			}
		};

		if (!preferNative) {
			ElementLoad.Run(wall.Id, wall.Name, ref status, attemptTier);
			return WallLoadResult.Built;
		}

		// The native slanted wall is attempted first; if it fails, its partial walls are removed
		// and the wall is imported as a generic object instead.
		Status attemptStatus = Status.Succeeded;
		attemptTier(ref attemptStatus);
		// Any refusal, any non-success status, or no walls at all counts as failure. The walls
		// already made are removed so the fallback does not duplicate them.
		if (slantRefused || attemptStatus != Status.Succeeded || createdIds.Count == 0) {
			targetRepository.RemoveWalls(createdIds);
			Log.Info($"[WALL] The native slanted wall of '{wall.Name}' was not built; it is imported as a generic object instead.");
			ImportDiagnostics.Current?.RecordSlantedWall(SlantedWallOutcome.RevitRefused);
			return WallLoadResult.NotBuilt;
		}

		ImportDiagnostics.Current?.RecordSlantedWall(SlantedWallOutcome.Created);
		return WallLoadResult.Built;
	}
}
