using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Application
{
    /// <summary>
    /// Tracks which (geometry-hash, type) combinations have already been loaded into the
    /// family document and returns the existing <see cref="FamilySymbolRef"/> instead of
    /// requesting a duplicate load. Root-level single-geometry occurrences whose geometry
    /// data matches are the primary candidate for this deduplication.
    /// </summary>
    internal sealed class GeometryDedupCache
    {
        // Cache key → FamilySymbolRef returned from LoadFamily.
        // Scoped per host document so repeated imports create fresh families.
        private readonly Dictionary<IFamilyDocument, Dictionary<string, FamilySymbolRef>> _byHost = new();

        public int Hits { get; private set; }
        public int UniqueFamilies { get; private set; }

        public void Clear()
        {
            _byHost.Clear();
            Hits = 0;
            UniqueFamilies = 0;
        }

        /// <summary>
        /// Drops every cached entry for the given host document.
        /// </summary>
        public void Forget(IFamilyDocument host)
        {
            _byHost.Remove(host);
        }

        public bool TryGet(IFamilyDocument host, string key, out FamilySymbolRef symbolRef)
        {
            if (_byHost.TryGetValue(host, out var hostCache) && hostCache.TryGetValue(key, out symbolRef))
            {
                // Hits counts only lookups that succeed. A miss changes no counter.
                Hits++;
                return true;
            }
            symbolRef = default;
            return false;
        }

        public void Cache(IFamilyDocument host, string key, FamilySymbolRef symbolRef)
        {
            if (!_byHost.TryGetValue(host, out var hostCache))
            {
                hostCache = new Dictionary<string, FamilySymbolRef>();
                _byHost[host] = hostCache;
            }
            // Storing a key that is already present replaces its symbol but still raises
            // UniqueFamilies, so callers should cache a key only after a miss.
            hostCache[key] = symbolRef;
            UniqueFamilies++;
        }

        /// <summary>
        /// An entity is eligible for geometry deduplication when it carries exactly one
        /// geometry shape with no local children, and that shape is a supported type
        /// that has a stable, deterministic hash.
        /// </summary>
        public static bool IsEligible(Entity entity)
        {
            // Only leaf entities qualify. Children would carry their own placements, which the
            // single geometry hash does not capture.
            if (entity.Geometries.Count != 1 || entity.Children.Count != 0) return false;
            return HasStableHash(entity.Geometries[0]);
        }

        /// <summary>
        /// True for a leaf entity with two or more geometries, all of a type that has
        /// a stable hash (<c>FacetedBRep</c>, <c>FacetedBRepWithTexture</c>, <c>GraphicsContainer</c>).
        /// Mixed types are allowed — the combined hash captures them.
        /// </summary>
        public static bool IsMultiGeometryEligible(Entity entity)
        {
            if (entity.Geometries.Count <= 1 || entity.Children.Count != 0) return false;
            return entity.Geometries.All(HasStableHash);
        }

        /// <summary>
        /// Cache key for a single-geometry entity: geometry hash + class + expected name.
        /// </summary>
        public static string BuildKey(Entity entity, string ifcClassName)
        {
            var hash = EntitySignature.ComputeGeometryHash(entity);
            // The class and name are part of the key, so identical geometry under a different
            // class or name still gets a family of its own.
            return $"{hash}|{ifcClassName}|{entity.Name}";
        }

        /// <summary>
        /// Cache key for a multi-geometry entity: combined geometry hash, combined
        /// local-placement hash, class, and expected name. Both hashes are required:
        /// geometry alone misses relative-position differences, and local placements
        /// alone would falsely match identical-placement-but-different-shape entities.
        /// </summary>
        public static string BuildMultiGeometryKey(Entity entity, string ifcClassName)
        {
            var geom = EntitySignature.ComputeGeometryHash(entity);
            var lp = EntitySignature.ComputeLocalPlacementHash(entity);
            return $"{geom}|{lp}|{ifcClassName}|{entity.Name}";
        }

        /// <summary>
        /// This list must match the cases in StripLocalPlacement, which throws for any other type.
        /// </summary>
        private static bool HasStableHash(IGeometry geometry) =>
            geometry is FacetedBRep or FacetedBRepWithTexture or GraphicsContainer;

        /// <summary>
        /// Returns a copy of the entity with its single geometry's LocalPlacement set to identity.
        /// Used so that family creation places the geometry at the family origin.
        /// </summary>
        public static Entity StripLocalPlacement(Entity entity)
        {
            // This assumes exactly one geometry. The caller must check IsEligible first, and any
            // further geometries would be dropped.
            var geom = entity.Geometries[0];
            IGeometry stripped = geom switch
            {
                FacetedBRep brep             => brep with { LocalPlacement = AffineTransform3.Identity },
                FacetedBRepWithTexture tex   => tex  with { LocalPlacement = AffineTransform3.Identity },
                GraphicsContainer gfx        => gfx  with { LocalPlacement = AffineTransform3.Identity },
                _ => throw new InvalidOperationException(
                    $"StripLocalPlacement: unsupported geometry type '{geom.GetType().Name}'. " +
                    $"Keep IsEligible in sync with this switch.")
            };
            // The copy keeps every other entity field and replaces only the geometry list.
            return entity with { Geometries = [stripped] };
        }

        /// <summary>
        /// Composes two rigid-body transforms: instance placement followed by local placement.
        /// </summary>
        public static AffineTransform3 ComposeInstancePlacement(
            AffineTransform3 placement,
            AffineTransform3 localPlacement)
        {
            // Each new axis is the placement's rotation applied to the matching local axis. This
            // is the column-by-column product of the two rotation matrices.
            double ixX = placement.AxisX.X * localPlacement.AxisX.X + placement.AxisY.X * localPlacement.AxisX.Y + placement.AxisZ.X * localPlacement.AxisX.Z;
            double ixY = placement.AxisX.Y * localPlacement.AxisX.X + placement.AxisY.Y * localPlacement.AxisX.Y + placement.AxisZ.Y * localPlacement.AxisX.Z;
            double ixZ = placement.AxisX.Z * localPlacement.AxisX.X + placement.AxisY.Z * localPlacement.AxisX.Y + placement.AxisZ.Z * localPlacement.AxisX.Z;

            double iyX = placement.AxisX.X * localPlacement.AxisY.X + placement.AxisY.X * localPlacement.AxisY.Y + placement.AxisZ.X * localPlacement.AxisY.Z;
            double iyY = placement.AxisX.Y * localPlacement.AxisY.X + placement.AxisY.Y * localPlacement.AxisY.Y + placement.AxisZ.Y * localPlacement.AxisY.Z;
            double iyZ = placement.AxisX.Z * localPlacement.AxisY.X + placement.AxisY.Z * localPlacement.AxisY.Y + placement.AxisZ.Z * localPlacement.AxisY.Z;

            double izX = placement.AxisX.X * localPlacement.AxisZ.X + placement.AxisY.X * localPlacement.AxisZ.Y + placement.AxisZ.X * localPlacement.AxisZ.Z;
            double izY = placement.AxisX.Y * localPlacement.AxisZ.X + placement.AxisY.Y * localPlacement.AxisZ.Y + placement.AxisZ.Y * localPlacement.AxisZ.Z;
            double izZ = placement.AxisX.Z * localPlacement.AxisZ.X + placement.AxisY.Z * localPlacement.AxisZ.Y + placement.AxisZ.Z * localPlacement.AxisZ.Z;

            var axisX = new UnitVector3(ixX, ixY, ixZ);
            var axisY = new UnitVector3(iyX, iyY, iyZ);
            var axisZ = new UnitVector3(izX, izY, izZ);

            double lx = localPlacement.Origin.X;
            double ly = localPlacement.Origin.Y;
            double lz = localPlacement.Origin.Z;

            // The local origin is rotated into the placement frame and then offset by the
            // placement origin. Scale is not applied to it here.
            var origin = new Vector3(
                placement.Origin.X + placement.AxisX.X * lx + placement.AxisY.X * ly + placement.AxisZ.X * lz,
                placement.Origin.Y + placement.AxisX.Y * lx + placement.AxisY.Y * ly + placement.AxisZ.Y * lz,
                placement.Origin.Z + placement.AxisX.Z * lx + placement.AxisY.Z * ly + placement.AxisZ.Z * lz);

            // The scales multiply. For example, 2 followed by 0.5 gives 1.
            return new AffineTransform3(axisX, axisY, axisZ, origin, placement.Scale * localPlacement.Scale);
        }
    }
}
