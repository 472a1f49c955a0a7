/*
 * Abstraction that returns a MemorySnapshot each time Read is called.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Application;

public interface ISystemMemoryReader
{
  MemorySnapshot Read();
}
