using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Valnotec.SolreLioToRevit.Data.Converters;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;
using SolreLioGeometry = Brimeto.Technology.SolreLio.GeometryInstance;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;

/// <summary>Maps the IFC class of a wall-part object to its curtain-wall role, and collects the faces a bar's sweep is fitted to.</summary>
internal static class CurtainWallPartReader
{
    /// <summary>The curtain-wall role of a SolreLio IFC class, or null for every class that isn't a part.</summary>
    public static CurtainWallPartKind? KindOf(string? ifcClass)
    {
        switch (ifcClass)
        {
            case "IFCPLATE":
                return CurtainWallPartKind.Panel;
            case "IFCMEMBER":
                return CurtainWallPartKind.Bar;
            case "IFCDOOR":
            case "IFCWINDOW":
                return CurtainWallPartKind.Opening;
            default:
                return null;
        }
    }

    /// <summary>
    /// Every face of the part, in the wall system's own frame (feet). Null when the geometry can't be read
    /// as face outlines.
    /// </summary>
    public static List<IReadOnlyList<Vector3>>? ReadFaces(
        SolreLioModel model, IEnumerable<SolreLioGeometry> instances, AffineTransform3 partPlacement, AffineTransform3 wallInverse)
    {
        var faces = new List<IReadOnlyList<Vector3>>();
        foreach (SolreLioGeometry instance in instances)
        {
            Brimeto.Technology.SolreLio.GeometryDefinition definition = model.GetGeometryDefinition(instance);
            // Only the three BRep variants expose face outlines; every other geometry type maps to
            // null.
            ICollection<FacetedBRepFace>? brepFaces = definition.Type switch
            {
                Brimeto.Technology.SolreLio.GeometryType.BRep => model.GetBRep(definition).Faces,
                Brimeto.Technology.SolreLio.GeometryType.BRepNormals => model.GetBRepWithNormals(definition).Faces,
                Brimeto.Technology.SolreLio.GeometryType.BRepTextured => model.GetBRepWithTexture(definition).Faces,
                _ => null,
            };

            // Any other geometry type can't be read as face outlines.
            if (brepFaces is null)
            {
                // One unreadable instance makes the whole part unreadable, so no partial face list
                // is returned.
                return null;
            }

            AffineTransform3 local = model.GetLocalPlacement(instance);
            foreach (FacetedBRepFace face in brepFaces)
            {
                // The vertex goes instance-local, then part placement, then model units to feet,
                // then into the wall frame; the unit conversion has to come before the wall
                // inverse, which works in feet.
                faces.Add(face.Vertices.Select(vertex => wallInverse.Transform(partPlacement.Transform(local.Transform(vertex)).ToRevitLength())).ToList());
            }
        }

        return faces;
    }
}
