/*
 * Reasons a hole is rejected as a doorway, from degenerate shape to position.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum DoorwayRejection
{
  Degenerate,
  NotDoorwayWidth,
  TooLow,
  NotAtTheBase,
  OutsideWallLength,
}
