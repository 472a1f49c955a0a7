namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Extensions;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Primitives;
using Tekla.Common.Geometry.Shapes;

using Model;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

using Brimeto.Technology.SolreLio;
using GeometryType = Brimeto.Technology.SolreLio.GeometryType;

using static Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.SolreLioToDomainMapper;

internal static class SolreLioExtensions
{
    /// <summary>
    /// A null sequence yields an empty list rather than throwing; otherwise each vertex is mapped
    /// through the transform in input order.
    /// </summary>
    public static List<Vector3> Transform(
        this IEnumerable<Vector3>? vertices,
        AffineTransform3 transform
    ) =>
        vertices is null ? [] :
            [.. vertices.Select(v => transform.Transform(v))];

    public static string ToDisplayString(this Vector3 vector3)
    {
        // Six decimals with the invariant culture keep the text the same on any locale, e.g. (1,
        // 2.5, 0) becomes (1.000000, 2.500000, 0.000000).
        var sb = new StringBuilder(capacity: 48);

        sb.Append('(');
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6}", vector3.X);
        sb.Append(", ");
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6}", vector3.Y);
        sb.Append(", ");
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6}", vector3.Z);
        sb.Append(')');

        return sb.ToString();
    }

    public static string ToDisplayString(this UnitVector3 unitVector3)
    {
        var sb = new StringBuilder(capacity: 48);

        sb.Append('(');
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6}", unitVector3.X);
        sb.Append(", ");
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6}", unitVector3.Y);
        sb.Append(", ");
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:F6}", unitVector3.Z);
        sb.Append(')');

        return sb.ToString();
    }

    /// <summary>
    /// Reuses the Vector3 overload for both corners, giving "[Min=(...), Max=(...)]".
    /// </summary>
    public static string ToDisplayString(this AxisAlignedBox3 box)
    {
        var sb = new StringBuilder(capacity: 128);

        sb.Append("[Min=");
        sb.Append(box.Min.ToDisplayString());
        sb.Append(", Max=");
        sb.Append(box.Max.ToDisplayString());
        sb.Append(']');

        return sb.ToString();
    }


    public static List<WallInstanceFaceSet> BuildFaceList(
        this IEnumerable<GeometryInstance> instances,
        SolreLioModel model,
        List<Material> materials
    )
    {
        var faceList = new List<WallInstanceFaceSet>();

        foreach (var instance in instances)
        {
            // SurfaceMaterialId is used as a position in materials, so the list must be ordered by
            // material id; an id past the end throws.
            var surfaceMat = materials[(int)instance.SurfaceMaterialId];

            var faces = instance.GetInstanceFaces(model, surfaceMat);

            // Instances with unsupported geometry or an empty B-rep produce no faces and are left
            // out of the result.
            if (faces.Count is 0) continue;

            // A set with exactly one face is flagged planar; two or more faces are not.
            var isPlanar = faces.Count is 1;
            var wallFaceSet = new WallInstanceFaceSet(instance, faces, isPlanar, surfaceMat);
            faceList.Add(wallFaceSet);
        }

        return faceList;
    }

    public static List<Domain.Model.Face> GetInstanceFaces(
        this GeometryInstance instance,
        SolreLioModel model,
        Domain.Model.Material material
    )
    {
        var def = model.GetGeometryDefinition(instance);
        var transform = model.GetLocalPlacement(instance);

        // Each face of the selected B-rep is converted with the instance's local placement and the
        // given material.
        return def.Type switch
        {
            GeometryType.FacetedBRep =>
                [..model.GetBRep(def).Faces.Select(f => f.ToDomain(transform, material))],

            GeometryType.FacetedBRepWithNormals =>
                [..
                    model.GetBRepWithNormals(def).Faces
                         .Select(f => f.ToDomain(transform, material))
                ],

            GeometryType.FacetedBRepWithTexture =>
                [..
                    model.GetBRepWithTexture(def).Faces
                         .Select(f => f.ToDomain(transform, material))
                ],

            _ => EmptyFaces(instance.Index)
        };

        List<Domain.Model.Face> EmptyFaces(uint id)
        {
            // When ImportDiagnostics.Current is null the skip goes unrecorded.
            ImportDiagnostics.Current?.RecordSkippedInstances(1);
            return [];
        }
    }
}
