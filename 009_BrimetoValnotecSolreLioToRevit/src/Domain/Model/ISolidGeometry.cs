/*
 * Solid that returns a copy scaled by a given factor.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public interface ISolidGeometry
{
  ISolidGeometry ScaledCopy(double scaleFactor);
}
