// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001 and 009); not the library itself.
using Brimeto.Technology.SolreLio;
using Tekla.Common.Geometry;

namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>
    /// A SolreLio model file loaded into the viewer, with one reference object per entity (index = entity id),
    /// read with the SolreLio replacement's reader.
    /// </summary>
    public class ReferenceFileSolreLio
    {
        private readonly IModel _model;

        public ReferenceFileSolreLio(byte[] bytes, string fileName)
        {
            if (!Model.TryParse(bytes, out _model))
                throw new System.IO.InvalidDataException($"'{fileName}' is not a readable SolreLio model.");
            // An instance's index is its position in the instance table.
            var instances = _model.Geometry.Instances;
            var byEntity = Enumerable.Range(0, instances.Count).ToLookup(i => instances[i].EntityId, i => (uint)i);
            for (uint entity = 0; entity < _model.Entities.Count; entity++)
                ReferenceObjects.Add(new ReferenceObject(byEntity[entity].ToList()));
        }

        public List<ReferenceObject> ReferenceObjects { get; } = new List<ReferenceObject>();

        /// <summary>The indices of the model's geometry instances that draw <paramref name="referenceObject"/>.</summary>
        public IEnumerable<uint> GetGeometryInstances(ReferenceObject referenceObject) => referenceObject.GeometryInstances;

        /// <summary>The box of the object's instances: each definition's box moved by its instance placement.</summary>
        internal AxisAlignedBox3? GetBoundingBox(ReferenceObject referenceObject)
        {
            var geometry = _model.Geometry;
            var corners = referenceObject.GeometryInstances.SelectMany(index =>
            {
                var instance = geometry.Instances[(int)index];
                var box = geometry.Definitions[(int)instance.DefinitionId].BoundingBox;
                var placement = geometry.LocalPlacements[(int)instance.LocalPlacementId];
                return Corners(box).Select(placement.Transform);
            }).ToList();
            return corners.Count == 0 ? null : Bounds(corners);
        }

        internal static AxisAlignedBox3 Bounds(IReadOnlyCollection<Vector3> points) => new AxisAlignedBox3(
            new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));

        internal static IEnumerable<Vector3> Corners(AxisAlignedBox3 box)
        {
            foreach (var x in new[] { box.Min.X, box.Max.X })
                foreach (var y in new[] { box.Min.Y, box.Max.Y })
                    foreach (var z in new[] { box.Min.Z, box.Max.Z })
                        yield return new Vector3(x, y, z);
        }
    }
}
