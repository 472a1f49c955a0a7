/*
 * Creates the floors of a Floor segment by segment, then repairs and retries the segments that
 * were refused. A segment counts as refused only when it ended with ErrorOccurred and the current
 * ObjectLoadScope gained no element during its creation. Every other outcome is merged into the
 * floor status. Refused indices go with all segments of the same geometry to FloorLoops.Repair,
 * and each repaired piece is created with the original segment's type name and material.
 */
using System;
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

public class LoadFloorUseCase : ILoadFloorUseCase {
	private readonly ITargetRepository targetRepository;

	/// <summary>Initializes with the repository used to create floors.</summary>
	public LoadFloorUseCase(ITargetRepository targetRepository) {
		this.targetRepository = targetRepository;
	}

	/// <summary>Creates the Revit floors of the Floor, repairing the segments Revit refused.</summary>
	public void Run(Floor floor, ref Status status) {
		// The source name is computed once and shared by every segment's type name.
		string sourceName = FloorTypeNaming.SourceNameFor(floor);
		ElementLoad.Run(floor.Id, floor.Name, ref status,
			(ref Status floorStatus) => {
				foreach (FloorGeometry geometry in floor.Geometries) {
					IReadOnlyList<FloorSegment> segments = geometry.FloorSegments;
					List<int> refused = new List<int>();
					for (int k = 0; k < segments.Count; k++) {
						// A fresh status for each segment means the refused check judges only this
						// segment's outcome.
						Status segmentStatus = Status.Succeeded;
						// The element count of the current load scope tells whether the segment built anything.
						int createdBefore = ObjectLoadScope.Current?.ElementIds.Count ?? 0;
						CreateSegment(segments[k], floor, sourceName, ref segmentStatus);
						// Without a current scope both counts are 0, so built is false and every
						// segment ending in ErrorOccurred is treated as refused.
						bool built = (ObjectLoadScope.Current?.ElementIds.Count ?? 0) > createdBefore;
						if (segmentStatus == Status.ErrorOccurred && !built) {
							// Revit refused the segment: it is repaired and retried below.
							refused.Add(k);
						}
						else if (segmentStatus > floorStatus) {
							floorStatus = segmentStatus;
						}
					}

					if (refused.Count > 0) {
						// Repair runs once per geometry, and only when that geometry has refused
						// segments.
						RepairRefused(segments, refused, floor, sourceName, ref floorStatus);
					}
				}
			});
	}

	private void CreateSegment(FloorSegment segment, Floor floor, string sourceName, ref Status status) {
		string name = FloorTypeNaming.TypeNameFor(sourceName, segment.SurfaceMaterial);
		targetRepository.CreateFloorGeometry(segment, segment.SurfaceMaterial ?? Material.GetDefault(), floor.GlobalPlacement, floor.EntityInformation, name, ref status);
	}

	private void RepairRefused(IReadOnlyList<FloorSegment> segments, List<int> refused, Floor floor, string sourceName, ref Status floorStatus) {
		FloorLoopsResult result = FloorLoops.Repair(segments, refused);
		LogLoopRepair(result);
		foreach (int k in refused) {
			// The repair result is looked up by the segment's original index.
			RefusedSegmentRepair repair = result.Refused[k];
			// An unchanged segment raises the floor status to ErrorOccurred unless it is already
			// higher.
			if (repair.Unchanged) {
				// Refused and kept as it was: the original error stays.
				if (floorStatus < Status.ErrorOccurred) {
					floorStatus = Status.ErrorOccurred;
				}
				continue;
			}

			string name = FloorTypeNaming.TypeNameFor(sourceName, segments[k].SurfaceMaterial);
			foreach (FloorSegment piece in repair.Pieces) {
				Material material = segments[k].SurfaceMaterial ?? Material.GetDefault();
				// Pieces write straight into the floor status, so a failing piece is reflected
				// there.
				targetRepository.CreateFloorGeometry(piece, material, floor.GlobalPlacement, floor.EntityInformation, name, ref floorStatus);
			}
		}
	}

	/// <summary>
	/// Logs how many pieces the loop repair left out and how many loops it repaired or could not repair.
	/// </summary>
	private static void LogLoopRepair(FloorLoopsResult result) {
		// Nothing is logged when the repair dropped or fixed nothing.
		if (result.NeedlePieces == 0 && result.RepairedLoops == 0 && result.CoincidentPieces.Count == 0 && result.NotRepairedLoops == 0) {
			return;
		}

		// One foot is 0.3048 m, so one square foot is about 0.0929 m2; a 100 ft2 piece logs as
		// 9.29 m2.
		double squareMetresPerSquareFoot = Math.Pow(0.3048, 2);
		foreach (CoincidentPiece piece in result.CoincidentPieces) {
			// The invariant culture keeps a dot as the decimal separator in the log.
			Log.Info(FormattableString.Invariant(
				$"[FLOOR-LOOPS] A piece of {piece.Points} points and {piece.AreaSquareFeet * squareMetresPerSquareFoot:0.##} m2 lies on another piece of the slab ({piece.ContainerPoints} points) and was left out."));
		}

		Log.Info($"[FLOOR-LOOPS] {result.NeedlePieces} needle piece(s) left out, {result.RepairedLoops} loop(s) repaired, {result.NotRepairedLoops} loop(s) not repaired, {result.CoincidentPieces.Count} coincident piece(s) left out.");
	}
}
