/*
 * Family document handle with a name, an active flag, and Close.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public interface IFamilyDocument
{
  string Name { get; }

  bool IsActive { get; }

  void Close(bool saveModified);
}
