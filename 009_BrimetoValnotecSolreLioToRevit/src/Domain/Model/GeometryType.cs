/*
 * Kinds of imported geometry, from walls and openings to generic solids.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum GeometryType
{
  Wall,
  Floor,
  CurtainWall,
  Ceiling,
  Window,
  Door,
  FacetedBRep,
  FacetedBRepWithTexture,
  GraphicsContainer,
  SweptDiskSolid,
}
