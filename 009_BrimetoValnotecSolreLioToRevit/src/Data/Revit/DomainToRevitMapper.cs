using Autodesk.Revit.DB;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit
{
    /// <summary>
    /// Turns domain values into their Revit counterparts. Domain lengths are already in Revit
    /// feet, so the unit scale is 1 unless a caller scales geometry up (and back down) itself.
    /// </summary>
    public static class DomainToRevitMapper
    {
        public static XYZ AsXYZ(this Vector3 vector, double unitScale = 1.0) =>
            new XYZ(vector.X * unitScale, vector.Y * unitScale, vector.Z * unitScale);

        public static List<XYZ> AsXYZ(this IEnumerable<Vector3> vectors, double unitScale = 1.0) =>
            vectors.Select(vector => vector.AsXYZ(unitScale)).ToList();

        public static XYZ AsXYZ(this UnitVector3 vector) => new XYZ(vector.X, vector.Y, vector.Z);

        public static Vector3 AsVector3(this XYZ point) => new Vector3(point.X, point.Y, point.Z);

        /// <summary>The centre of the arc's circle.</summary>
        public static XYZ CenterAsXYZ(this Arc3 arc) => arc.Circle.Center.AsXYZ();

        /// <summary>The normal of the arc's circle.</summary>
        public static XYZ NormalAsXYZ(this Arc3 arc) => arc.Circle.Normal.AsXYZ();

        /// <summary>
        /// The placement as a Revit transform, every length times <paramref name="unitScale"/>:
        /// the axes carry the placement's own scale times the unit scale, the origin the unit scale.
        /// </summary>
        public static Transform ToTransform(this AffineTransform3 placement, double unitScale = 1.0)
        {
            double scale = placement.Scale * unitScale;
            var transform = Transform.Identity;
            transform.BasisX = new XYZ(placement.AxisX.X, placement.AxisX.Y, placement.AxisX.Z) * scale;
            transform.BasisY = new XYZ(placement.AxisY.X, placement.AxisY.Y, placement.AxisY.Z) * scale;
            transform.BasisZ = new XYZ(placement.AxisZ.X, placement.AxisZ.Y, placement.AxisZ.Z) * scale;
            transform.Origin = placement.Origin.AsXYZ(unitScale);
            return transform;
        }

        /// <summary>The Revit document behind a domain family document (every one is made by the Revit repository).</summary>
        public static FamilyDocument AsRevitDocument(this IFamilyDocument familyDocument) => (FamilyDocument)familyDocument;

        /// <summary>The Revit solid behind a domain solid (every one is made by the Revit repository).</summary>
        public static SolidGeometry AsRevitSolid(this ISolidGeometry solid) => (SolidGeometry)solid;
    }
}
