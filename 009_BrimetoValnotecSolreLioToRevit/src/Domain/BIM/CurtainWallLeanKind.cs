/*
 * Whether a curtain wall has no lean, leans, or had its lean refused.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum CurtainWallLeanKind
{
  None,
  Lean,
  Refused,
}
