/*
 * Kinds of curtain wall pieces: panel, bar or opening.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum CurtainWallPartKind
{
  Panel,
  Bar,
  Opening,
}
