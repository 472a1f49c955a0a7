/*
 * Whether an element moves to a storey level, or which reason keeps it in place.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum StoreyLevelOutcome
{
  Move,
  NoStorey,
  NoSecondLevel,
  NoStoreyAboveFirstLevel,
  AlreadyAtStorey,
  BelongsToLevelAbove,
}
