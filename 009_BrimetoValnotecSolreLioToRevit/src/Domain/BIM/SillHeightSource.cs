/*
 * Whether a sill height came from geometry or from a property.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum SillHeightSource
{
  Geometry,
  Property,
}
