/*
 * Whether elements go on a single level or by their elevation.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

public enum LevelAssignmentMode
{
  SingleLevel,
  ByElevation,
}
