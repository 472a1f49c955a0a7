/*
 * Loads one door with a progress message and a by-reference status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadDoorUseCase
{
  void Run(DoorElement window, string progressMessage, ref Status status);
}
