/*
 * Analytics labels for how a curved wall ended, including read-back mismatch and chord fallback.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public enum CurvedWallOutcome
{
  Created,
  CreatedWithReadBackMismatch,
  FellBackToChords,
  Skipped,
  KeptStraight,
}
