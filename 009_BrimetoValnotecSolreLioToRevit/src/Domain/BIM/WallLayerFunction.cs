/*
 * Role of a wall layer: structure or finish.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum WallLayerFunction
{
  Structure,
  Finish,
}
