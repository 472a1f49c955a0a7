/*
 * Loads one roof, returning built, not built or cancelled, plus status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadRoofUseCase
{
  RoofLoadResult Run(Roof roof, ref Status status);
}
