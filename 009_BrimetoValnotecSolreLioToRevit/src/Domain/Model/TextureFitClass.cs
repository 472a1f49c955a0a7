/*
 * How well a texture fits: exact, sheared, distorted, or inherited.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum TextureFitClass
{
  Exact,
  Sheared,
  Distorted,
  Inherited,
}
