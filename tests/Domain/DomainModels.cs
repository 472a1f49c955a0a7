/*
 * Builders that spell out small import-domain inputs for tests. Face and WithHole turn coordinate
 * tuples into Vector3 lists, and Box composes six such faces. Entity places an entity by a pure
 * translation to height z with no geometry. Properties wraps properties into a one-entry
 * dictionary keyed by the set name, backed by a private record implementing IPropertySet.
 */
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Tests.Domain
{
    /// <summary>Small models in the import's own terms: faces wound outward, entities, property sets.</summary>
    internal static class DomainModels
    {
        /// <summary>
        /// Each face starts with an empty hole list, so a face built here has no holes until
        /// WithHole is applied.
        /// </summary>
        public static Face Face(params (double X, double Y, double Z)[] points) =>
            new Face(points.Select(p => new Vector3(p.X, p.Y, p.Z)).ToList(), new List<FaceHole>());

        /// <summary>
        /// The with-expression copies the face and sets Holes to a list holding just this one hole,
        /// replacing any holes the face already had.
        /// </summary>
        public static Face WithHole(Face face, params (double X, double Y, double Z)[] hole) =>
            face with { Holes = new List<FaceHole> { new FaceHole(hole.Select(p => new Vector3(p.X, p.Y, p.Z)).ToList()) } };

        /// <summary>The six faces of an axis-aligned box.</summary>
        public static List<Face> Box(double x0, double y0, double z0, double x1, double y1, double z1) => new()
        {
            Face((x0, y0, z0), (x0, y1, z0), (x1, y1, z0), (x1, y0, z0)),
            Face((x0, y0, z1), (x1, y0, z1), (x1, y1, z1), (x0, y1, z1)),
            Face((x0, y0, z0), (x1, y0, z0), (x1, y0, z1), (x0, y0, z1)),
            Face((x0, y1, z0), (x0, y1, z1), (x1, y1, z1), (x1, y1, z0)),
            Face((x0, y0, z0), (x0, y0, z1), (x0, y1, z1), (x0, y1, z0)),
            Face((x1, y0, z0), (x1, y1, z0), (x1, y1, z1), (x1, y0, z1)),
        };

        /// <summary>
        /// The transform keeps the unit axes and only lifts the entity by z; the fourth constructor
        /// argument is null and the geometry list is empty.
        /// </summary>
        public static Entity Entity(int id, string name, string ifcClass, double z, Dictionary<string, IPropertySet> properties, params IElement[] children) =>
            new Entity(id, name, ifcClass, null,
                new AffineTransform3(UnitVector3.UnitX, UnitVector3.UnitY, UnitVector3.UnitZ, new Vector3(0, 0, z)),
                properties, children.ToList(), new List<IGeometry>());

        /// <summary>
        /// The dictionary holds a single set, so a lookup by any other set name finds nothing.
        /// </summary>
        public static Dictionary<string, IPropertySet> Properties(string setName, params Property[] properties) =>
            new() { [setName] = new PropertySet(setName, properties) };

        private sealed record PropertySet(string Name, IEnumerable<Property> Properties) : IPropertySet;
    }
}
