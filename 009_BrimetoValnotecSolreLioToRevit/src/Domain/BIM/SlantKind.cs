/*
 * Kind of slant: none, slab, curved, or unsupported.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum SlantKind
{
  None,
  Slab,
  Curved,
  Unsupported,
}
