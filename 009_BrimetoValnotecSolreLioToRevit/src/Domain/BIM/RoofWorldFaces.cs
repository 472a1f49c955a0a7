/*
 * Converts faceted geometry faces into world coordinates. FacesOf takes the face list from either
 * faceted kind. Of passes those faces, with the geometry's local placement and the entity
 * placement, to ToWorld, which builds new face and hole lists instead of editing the input.
 */
using System.Collections.Generic;
using System.Linq;
using Model = Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

internal static class RoofWorldFaces
{
    public static List<Model.Face> FacesOf(Model.IGeometry geometry)
    {
        // Any other geometry kind gives null, and Of then returns null without transforming.
        return geometry switch
        {
            Model.FacetedBRep faceted => faceted.Faces,
            Model.FacetedBRepWithTexture textured => textured.Faces,
            _ => null,
        };
    }

    public static List<Model.Face> Of(Model.IGeometry geometry, Tekla.Common.Geometry.AffineTransform3 entityPlacement)
    {
        var faces = FacesOf(geometry);
        return faces is null ? null : ToWorld(faces, geometry.LocalPlacement, entityPlacement);
    }

    /// <summary>Applies the local placement first, then the global one, to every vertex of the faces and their
    /// holes.</summary>
    public static List<Model.Face> ToWorld(List<Model.Face> faces, Tekla.Common.Geometry.AffineTransform3 local, Tekla.Common.Geometry.AffineTransform3 global)
    {
        Tekla.Common.Geometry.Vector3 TransformPoint(Tekla.Common.Geometry.Vector3 v) => Apply(global, Apply(local, v));

        // The last two Face arguments are passed as null rather than copied from the source face.
        return faces.Select(face => new Model.Face(
            face.Vertices.Select(TransformPoint).ToList(),
            face.Holes.Select(hole => new Model.FaceHole(hole.Vertices.Select(TransformPoint).ToList())).ToList(),
            null,
            null)).ToList();
    }

    /// <summary>
    /// Treats the axes as the images of the unit vectors plus a translation. With origin (10,0,0)
    /// and identity axes, (1,2,3) maps to (11,2,3).
    /// </summary>
    private static Tekla.Common.Geometry.Vector3 Apply(Tekla.Common.Geometry.AffineTransform3 t, Tekla.Common.Geometry.Vector3 v)
    {
        return new Tekla.Common.Geometry.Vector3(
            t.Origin.X + t.AxisX.X * v.X + t.AxisY.X * v.Y + t.AxisZ.X * v.Z,
            t.Origin.Y + t.AxisX.Y * v.X + t.AxisY.Y * v.Y + t.AxisZ.Y * v.Z,
            t.Origin.Z + t.AxisX.Z * v.X + t.AxisY.Z * v.Y + t.AxisZ.Z * v.Z);
    }
}
