/*
 * Loads one entity into a family document, with progress text and a by-reference status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;

public interface ILoadEntityUseCase
{
  void Run(IFamilyDocument familyDoc, Entity entity, string progressMessage, ref Status status);
}
