/*
 * Builds a window's geometry by handing it, with the progress reporter and message, to the
 * repository inside ElementLoad.Run under the window's id and name.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

public class LoadWindowUseCase : ILoadWindowUseCase {
	private readonly ITargetRepository targetRepository;
	private readonly IProgressReporter progressReporter;

	/// <summary>Initializes with the repository and progress reporter.</summary>
	public LoadWindowUseCase(ITargetRepository targetRepository, IProgressReporter progressReporter) {
		this.targetRepository = targetRepository;
		this.progressReporter = progressReporter;
	}

	/// <summary>Creates the geometry of the window.</summary>
	public void Run(WindowElement window, string progressMessage, ref Status status) {
		// The repository receives the progress reporter itself, so it can report progress while it
		// builds the window's geometry.
		ElementLoad.Run(window.Id, window.Name, ref status,
			(ref Status windowStatus) => targetRepository.CreateWindowGeometry(window, progressReporter, progressMessage, ref windowStatus));
	}
}
