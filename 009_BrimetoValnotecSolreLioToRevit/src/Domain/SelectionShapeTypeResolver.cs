using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

/// <summary>
/// Maps the user-selected per-object shape type to a Revit import mode.
/// Falls back to the routing policy's default for anything not in the selection.
/// </summary>
public sealed class SelectionShapeTypeResolver : IShapeTypeResolver
{
    private readonly ImportSelectionResult _selection;

    public SelectionShapeTypeResolver(ImportSelectionResult selection)
    {
        _selection = selection;
    }

    public GeometryImportMode ShapeTypeFor(int elementId, string ifcClassName)
    {
        // Only elements the user overrode use the selection; all others take the IFC-class
        // default.
        if (_selection.TryGetOverride(elementId, out var selection))
        {
            // Native roof elements are always imported as a direct shape,
            // whatever shape type the override asks for.
            if (_selection.IsNativeRoof(elementId))
                return GeometryImportMode.DirectShape;

            // Any shape type other than Mesh or MeshFamily, including values added later, maps to
            // Freeform.
            return selection.ShapeType switch
            {
                ImportShapeType.Mesh => GeometryImportMode.DirectShape,
                ImportShapeType.MeshFamily => GeometryImportMode.SmoothEdges,
                _ => GeometryImportMode.Freeform
            };
        }

        return GeometryRoutingPolicy.DefaultImportModeFor(ifcClassName);
    }
}
