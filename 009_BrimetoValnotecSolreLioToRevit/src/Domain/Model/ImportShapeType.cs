/*
 * How a shape is imported: native, solid family, mesh, or mesh family.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum ImportShapeType
{
  Native,
  SolidFamily,
  Mesh,
  MeshFamily,
}
