/*
 * Analytics labels for a slanted wall: created, not native, or refused by Revit.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public enum SlantedWallOutcome
{
  Created,
  NotNative,
  RevitRefused,
}
