/*
 * Processes all entities, sending errors to a reporter and status by reference, and exposes the
 * processed element count and whether the run was incomplete.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface IProcessAllEntitiesUseCase
{
  void Run(ImportErrorReporter reporter, ref Status status);

  int ProcessedElementCount { get; }

  bool RunIncomplete { get; }
}
