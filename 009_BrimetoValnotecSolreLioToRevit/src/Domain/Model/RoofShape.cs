/*
 * Roof forms: flat, shed, gable, hip, or extrusion.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum RoofShape
{
  Flat,
  Shed,
  Gable,
  Hip,
  Extrusion,
}
