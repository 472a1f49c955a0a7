/*
 * Sentinel id of -1 meaning no material.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

public static class MaterialIds
{
  public const long None = -1L;
}
