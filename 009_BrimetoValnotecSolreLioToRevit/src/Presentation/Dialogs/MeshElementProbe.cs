using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Spots elements whose geometry names materials per face rather than through
/// their material parameter.
/// </summary>
/// <remarks>
/// <para>
/// A DirectShape, or a family instance carrying a mesh in its geometry, names its
/// material per face. This collects the material ids those faces point at so the
/// caller can report them.
/// </para>
/// </remarks>
internal static class MeshElementProbe
{
    /// <summary>
    /// The distinct material ids named by this element's geometry, or <see langword="null"/>
    /// when the element is neither a DirectShape nor contains a mesh.
    /// </summary>
    public static IReadOnlySet<long>? FindMeshMaterials(Element element)
    {
        // Solid faces are only read for DirectShapes; family instances count only when their
        // geometry holds a mesh.
        bool isDirectShape = element is DirectShape;
        if (!isDirectShape && element is not FamilyInstance)
        {
            return null;
        }

        var materialIds = new HashSet<long>();
        bool containsMesh = false;

        try
        {
            // Fine detail level is requested so the face geometry is fully expanded before
            // materials are read.
            using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
            if (element.get_Geometry(options) is { } geometry)
            {
                containsMesh = CollectMaterials(geometry, isDirectShape, materialIds);
            }
        }
        catch (Exception ex)
        {
            // A geometry read failure is logged and not rethrown, so the caller still gets
            // whatever ids were gathered before it.
            Log.Warning($"[MapMaterials] Reading the geometry of element {element.Id.Value} to find meshes failed: {ex.Message}");
        }

        // A DirectShape always yields a set, possibly empty, while a family instance without a
        // mesh yields null.
        return isDirectShape || containsMesh ? materialIds : null;
    }

    private static bool CollectMaterials(GeometryElement geometry, bool readSolidFaces, HashSet<long> materialIds)
    {
        bool containsMesh = false;

        foreach (var item in geometry)
        {
            switch (item)
            {
                case Mesh mesh:
                    containsMesh = true;
                    AddMaterial(materialIds, mesh.MaterialElementId);
                    break;

                case Solid solid when readSolidFaces:
                    foreach (Face face in solid.Faces)
                    {
                        AddMaterial(materialIds, face.MaterialElementId);
                    }
                    break;

                // Nested instances are walked recursively, so a mesh at any depth marks the
                // element as containing one.
                case GeometryInstance instance when instance.GetInstanceGeometry() is { } instanceGeometry:
                    containsMesh |= CollectMaterials(instanceGeometry, readSolidFaces, materialIds);
                    break;
            }
        }

        return containsMesh;
    }

    private static void AddMaterial(HashSet<long> materialIds, ElementId materialId)
    {
        // Faces with no assigned material carry InvalidElementId and are left out of the set.
        if (materialId != ElementId.InvalidElementId)
        {
            materialIds.Add(materialId.Value);
        }
    }
}
