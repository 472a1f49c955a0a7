/*
 * Loads one ceiling, with its outcome in a by-reference status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadCeilingUseCase
{
  void Run(Ceiling ceiling, ref Status status);
}
