/*
 * How a wall's door hole was produced, or that it was not a doorway.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum DoorHoleOutcome
{
  OpenedAtCreation,
  OpenedByAHostedFamily,
  CutWithADoor,
  CutWithNoDoor,
  NotADoorway,
}
