/*
 * Conversion factor: one foot is exactly 304.8 millimetres.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

public static class UnitConversion
{
  public const double MillimetresPerFoot = 304.8;
}
