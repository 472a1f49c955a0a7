/*
 * Reasons a candidate host is rejected, from degenerate shape to no vertical overlap.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum HostRejection
{
  Degenerate,
  TooThick,
  OutsideBand,
  OutsideSpan,
  NoVerticalOverlap,
}
