/*
 * Picks a geometry import mode for an element from its id and IFC class name.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

public interface IShapeTypeResolver
{
  GeometryImportMode ShapeTypeFor(int elementId, string ifcClassName);
}
