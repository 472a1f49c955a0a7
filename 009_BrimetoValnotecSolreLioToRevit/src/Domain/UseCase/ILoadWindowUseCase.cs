/*
 * Loads one window with a progress message and a by-reference status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadWindowUseCase
{
  void Run(WindowElement window, string progressMessage, ref Status status);
}
