/*
 * Loads one floor, with its outcome in a by-reference status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadFloorUseCase
{
  void Run(Floor floor, ref Status status);
}
