/*
 * Tries to build a roof natively through the repository and tells the caller whether it was built,
 * not built, or cancelled. Cancellation is checked before the attempt, polled through a callback
 * during it, and checked again after a failed attempt. Exceptions other than OutOfMemoryException
 * become a NotBuilt result whose reason holds the exception type and message. Built roofs and
 * fallbacks are recorded in ImportDiagnostics when one is current.
 */
using System;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

public class LoadRoofUseCase : ILoadRoofUseCase {
	private readonly ITargetRepository targetRepository;
	private readonly IProgressReporter progressReporter;

	public LoadRoofUseCase(ITargetRepository targetRepository, IProgressReporter progressReporter) {
		this.targetRepository = targetRepository;
		this.progressReporter = progressReporter;
	}

	public RoofLoadResult Run(Roof roof, ref Status status) {
		if (progressReporter.IsCancelled) {
			status = Status.Cancelled;
			return RoofLoadResult.Cancelled;
		}
		// The current count is reported back unchanged, so progress is refreshed without
		// advancing.
		progressReporter.SetProgress(progressReporter.Count);

		RoofGeometry geometry = roof.Geometry;
		RoofBuildResult result;
		try {
			result = targetRepository.TryCreateRoof(new RoofBuildRequest(roof.Name, geometry.Plan, geometry.Material, geometry.Layer, roof.EntityInformation) {
				Parts = geometry.Parts,
				Fallback = geometry.Fallback,
				IsCancelled = PumpAndAskCancelled
			});
		}
		catch (Exception e) when (!(e is OutOfMemoryException)) {
			// One unexpected native roof must not fail the import: fall through to the fallback with a reason.
			Log.Warning($"[ROOF] The native roof of '{RoofDiagnostics.NameOnce(roof.Name)}' failed unexpectedly: {e.GetType().Name}: {e.Message}");
			result = RoofBuildResult.NotBuilt(e.GetType().Name + ": " + e.Message);
		}
		// Only a successful build records the created roofs and returns Built; the status is not
		// touched.
		if (result.Built) {
			ImportDiagnostics.Current?.RecordNativeRoof(result.Roofs);
			return RoofLoadResult.Built;
		}
		// Checking again after a failure makes a cancelled attempt return Cancelled instead of
		// being logged as a fallback.
		if (progressReporter.IsCancelled) {
			status = Status.Cancelled;
			return RoofLoadResult.Cancelled;
		}

		Log.Info($"[ROOF] fallback '{RoofDiagnostics.NameOnce(roof.Name)}' (entity {roof.Id}) tier=revit reason={result.Reason}");
		ImportDiagnostics.Current?.RecordRoofFallback();
		// NotBuilt leaves the status unchanged and leaves the roof for the caller to handle
		// another way.
		return RoofLoadResult.NotBuilt;
	}

	/// <summary>
	/// Given to the repository as IsCancelled. Each poll during the build re-reports the progress
	/// count and then reads the cancel flag.
	/// </summary>
	private bool PumpAndAskCancelled() {
		progressReporter.SetProgress(progressReporter.Count);
		return progressReporter.IsCancelled;
	}
}
