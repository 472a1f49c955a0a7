using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// Classifies each textured material's face sizes, then resolves every face to the bucket it belongs to.
///
/// A textured material can be painted onto faces of widely different sizes. Faces are bucketed by size per
/// material: the dominant bucket keeps the material itself, every other placed bucket gets a variant under its
/// own name, and the remaining buckets fold into the dominant one or the nearest kept one.
/// </summary>
public sealed class TextureSizeCatalog
{
    /// <summary>Two observations share a cluster when each side is within this fraction of the other.</summary>
    public const double DefaultRelativeTolerance = 0.005;

    /// <summary>
    /// Most sizes per material that keep their own type besides the dominant one; the rest fold into the nearest.
    /// </summary>
    public const int DefaultMaxVariantsPerMaterial = 64;

    private readonly Dictionary<int, MaterialSizes> _sizes;
    private readonly Dictionary<int, BoundMaterial> _bound = new();

    private TextureSizeCatalog(Dictionary<int, MaterialSizes> sizes, int mergedClusterCount)
    {
        _sizes = sizes;
        MergedClusterCount = mergedClusterCount;
    }

    /// <summary>
    /// Placed size buckets that were folded into the dominant or the nearest kept size for exceeding
    /// <c>maxVariantsPerMaterial</c>.
    /// </summary>
    public int MergedClusterCount { get; }

    public static TextureSizeCatalog Build(
        IEnumerable<TextureSizeSample> samples,
        double relativeTolerance = DefaultRelativeTolerance,
        int maxVariantsPerMaterial = DefaultMaxVariantsPerMaterial)
    {
        var mergedClusterCount = 0;
        var sizes = new Dictionary<int, MaterialSizes>();

        // Samples with zero area or a non-positive or non-finite side are ignored. A material left
        // with none gets no entry, so UsualSizeFor returns null and VariantCountFor returns 0.
        foreach (var group in samples.Where(s => s.Area > 0 && IsUsable(s.Size)).GroupBy(s => s.MaterialId))
        {
            var clusters = new List<Cluster>();
            var index = new SizeIndex<Cluster>(relativeTolerance);

            // Big faces first, and inside that a canonical geometric order — otherwise which size headlines the
            // remapping would turn on Revit's element ordering instead of on the model.
            foreach (var sample in group.OrderByDescending(s => s.Area).ThenBy(s => s.Size.WidthFeet).ThenBy(s => s.Size.HeightFeet))
            {
                // Matching the earliest cluster, which has the largest area, makes a sample join
                // the heaviest nearby bucket rather than chain off a later one.
                if (index.TryFirstWithin(sample.Size, out var cluster))
                {
                    cluster.Area += sample.Area;
                    // A bucket counts as placed if any of its samples was placed.
                    cluster.Placed |= sample.Placed;
                }
                else
                {
                    var fresh = new Cluster(sample.Size, sample.Area, sample.Placed);
                    clusters.Add(fresh);
                    index.Add(sample.Size, fresh);
                }
            }

            // Equal millimetres paint the same, so they cannot be two types — only two names for one.
            foreach (var pair in clusters.GroupBy(c => (TextureMaterialNames.Millimetres(c.Size.WidthFeet), TextureMaterialNames.Millimetres(c.Size.HeightFeet))))
            {
                // The largest-area cluster among equal-millimetre ones keeps its size, with ties
                // broken by width and then height.
                var survivor = Ordered(pair).First();
                foreach (var merged in pair.Where(c => !ReferenceEquals(c, survivor)))
                {
                    survivor.Area += merged.Area;
                    survivor.Placed |= merged.Placed;
                    merged.Target = survivor;
                }
            }

            // Only self-targeted clusters survived the millimetre merge. The group has at least
            // one sample, so index 0 always exists and is the largest-area bucket.
            var clusterList = Ordered(clusters.Where(c => ReferenceEquals(c.Target, c))).ToList();
            var usual = clusterList[0];
            foreach (var stray in clusterList.Skip(1).Where(c => !c.Placed))
            {
                // Never drawn, so nothing to align — if its size is off by more than the tolerance that only
                // ever costs a misdirected lookup.
                stray.Target = usual;
            }

            var placed = clusterList.Skip(1).Where(c => c.Placed).ToList();
            // placed is already in descending area order, so the largest-area buckets are the ones
            // kept up to the limit. A limit of 0 folds every placed bucket.
            var keep = placed.Take(maxVariantsPerMaterial).ToList();
            foreach (var dropped in placed.Skip(maxVariantsPerMaterial))
            {
                // A dropped bucket joins whichever of the dominant or kept sizes is closest on log
                // scale. For example, a 2x1 ft bucket picks 2.2x1 ft (about 0.095) over 1x1 ft
                // (about 0.693).
                dropped.Target = keep.Prepend(usual).OrderBy(c => LogDistance(c.Size, dropped.Size)).First();
                mergedClusterCount++;
            }

            // Every observed size maps to the bucket it finally folds into, so faces of the same bucket share
            // a single, identical material.
            var lookup = clusters
                .Select(c => (c.Size, Final(c).Size))
                .ToList();
            var lookupIndex = new SizeIndex<TextureSize>(relativeTolerance);
            foreach (var (size, target) in lookup)
            {
                lookupIndex.Add(size, target);
            }
            sizes[group.Key] = new MaterialSizes(
                usual.Size,
                keep.Select(c => c.Size).ToList(),
                lookup,
                lookupIndex);
        }

        return new TextureSizeCatalog(sizes, mergedClusterCount);
    }

    /// <summary>
    /// The dominant size of a material, or <c>null</c> when the material's size could not be measured at all.
    /// </summary>
    public TextureSize? UsualSizeFor(int materialId) =>
        _sizes.TryGetValue(materialId, out var sizes) ? sizes.Usual : null;

    /// <summary>Size buckets a material was split into besides the dominant one; 0 when never measured.</summary>
    public int VariantCountFor(int materialId) =>
        _sizes.TryGetValue(materialId, out var sizes) ? sizes.Variants.Count : 0;

    /// <summary>Creates, under their collision-proof names, the variants every bound textured material can resolve to.</summary>
    public void BindMaterials(IEnumerable<Material> materials)
    {
        foreach (var material in materials)
        {
            if (material.TexturePath is null || !_sizes.TryGetValue(material.Id, out var sizes))
            {
                continue;
            }

            var variants = sizes.Variants.ToDictionary(
                size => size,
                size => material with
                {
                    Name = TextureMaterialNames.ForVariant(material.Name, size),
                    TextureSize = size,
                });

            // Binding the same material again replaces its earlier variants.
            _bound[material.Id] = new BoundMaterial(material, sizes, variants);
        }
    }

    /// <summary>
    /// The material to place a face's geometry under: the size bucket its own size falls in, or the material
    /// itself when it has no measured size, no variants, or wins that bucket.
    /// </summary>
    public Material Resolve(Material material, TextureSize faceSize)
    {
        // Unbound materials, unusable face sizes and materials whose name no longer matches the
        // bound one all come back unchanged.
        if (material.TexturePath is null || !IsUsable(faceSize) || !_bound.TryGetValue(material.Id, out var bound)
            || bound.Material.Name != material.Name)
        {
            return material;
        }

        var target = TargetFor(bound.Sizes, faceSize);
        // Every lookup target is a Final root, which is either the dominant size or a kept one, so
        // any size other than Usual is a key in Variants.
        return target == bound.Sizes.Usual ? bound.Material : bound.Variants[target];
    }

    /// <summary>
    /// If a face size matches no observed size within tolerance, it takes the target of the closest
    /// observed size on log scale. Lookup is never empty, because every material entry has at least
    /// one cluster.
    /// </summary>
    private static TextureSize TargetFor(MaterialSizes sizes, TextureSize faceSize) =>
        sizes.LookupIndex.TryFirstWithin(faceSize, out var target)
            ? target
            : sizes.Lookup.OrderBy(entry => LogDistance(entry.Size, faceSize)).First().Target;

    private static IEnumerable<Cluster> Ordered(IEnumerable<Cluster> clusters) =>
        clusters.OrderByDescending(c => c.Area).ThenBy(c => c.Size.WidthFeet).ThenBy(c => c.Size.HeightFeet);

    /// <summary>
    /// A bucket merged for equal millimetres can point at a survivor that was itself folded later,
    /// so the chain can run up to two hops before it reaches a self-targeted root.
    /// </summary>
    private static Cluster Final(Cluster cluster)
    {
        while (!ReferenceEquals(cluster.Target, cluster))
        {
            cluster = cluster.Target;
        }

        return cluster;
    }

    private static bool IsUsable(TextureSize size) =>
        size.WidthFeet > 0
        && size.HeightFeet > 0
        && double.IsFinite(size.WidthFeet) && double.IsFinite(size.HeightFeet);

    /// <summary>
    /// The ratio is measured per axis, so doubling or halving a side counts the same, ln 2 ≈ 0.693.
    /// Both sizes must be positive and finite, which IsUsable guarantees for stored sizes.
    /// </summary>
    private static double LogDistance(TextureSize a, TextureSize b) =>
        Math.Abs(Math.Log(a.WidthFeet / b.WidthFeet)) + Math.Abs(Math.Log(a.HeightFeet / b.HeightFeet));

    private sealed class Cluster
    {
        public Cluster(TextureSize size, double area, bool placed)
        {
            Size = size;
            Area = area;
            Placed = placed;
            // A self-target marks a root, which is the condition both Final and the survivor
            // filter test for.
            Target = this;
        }

        public TextureSize Size { get; }

        public double Area { get; set; }

        /// <summary>Whether the bucket's geometry is emitted at all — dropped only if not.</summary>
        public bool Placed { get; set; }

        /// <summary>The bucket this one folds into, or itself once it has survived.</summary>
        public Cluster Target { get; set; }
    }

    /// <summary>
    /// Finds the first-added item whose size is <see cref="TextureSize.IsWithin"/> some size — the same answer
    /// as scanning every item in insertion order, but only a 3x3 cell neighbourhood of it is ever tested.
    /// </summary>
    private sealed class SizeIndex<T>
    {
        private readonly double _relativeTolerance;
        private readonly double _cell;
        private readonly Dictionary<(long, long), List<(int Order, TextureSize Size, T Item)>> _cells = new();
        private int _count;

        public SizeIndex(double relativeTolerance)
        {
            _relativeTolerance = relativeTolerance;

            // Cells of one tolerance span: two sizes within the relative tolerance of each other then differ by
            // under one cell on each axis — may straddle a boundary, never two — so a 3x3 neighbourhood cannot miss a match.
            _cell = -Math.Log(1 - relativeTolerance);
        }

        public void Add(TextureSize size, T item)
        {
            var key = KeyOf(size);
            if (!_cells.TryGetValue(key, out var items))
            {
                _cells[key] = items = [];
            }

            // The running count records insertion order, which is what makes "first within" mean
            // earliest added rather than nearest.
            items.Add((_count++, size, item));
        }

        /// <summary>Returns the earliest-added item within tolerance of <paramref name="size"/>, if any.</summary>
        public bool TryFirstWithin(TextureSize size, out T item)
        {
            var (cx, cy) = KeyOf(size);
            var earliest = -1;
            item = default!;

            for (var dx = -1L; dx <= 1L; dx++)
            {
                for (var dy = -1L; dy <= 1L; dy++)
                {
                    if (!_cells.TryGetValue((cx + dx, cy + dy), out var items))
                    {
                        continue;
                    }

                    foreach (var (order, other, candidate) in items)
                    {
                        // Cells are visited in grid order, not insertion order, so the lowest
                        // Order has to be tracked across all nine cells to give the same answer as
                        // a full scan in insertion order.
                        if ((earliest < 0 || order < earliest) && other.IsWithin(size, _relativeTolerance))
                        {
                            earliest = order;
                            item = candidate;
                        }
                    }
                }
            }

            return earliest >= 0;
        }

        private (long X, long Y) KeyOf(TextureSize size) =>
            ((long)Math.Floor(Math.Log(size.WidthFeet) / _cell), (long)Math.Floor(Math.Log(size.HeightFeet) / _cell));
    }

    private sealed record MaterialSizes(
        TextureSize Usual,
        IReadOnlyList<TextureSize> Variants,
        IReadOnlyList<(TextureSize Size, TextureSize Target)> Lookup,
        SizeIndex<TextureSize> LookupIndex);

    private sealed record BoundMaterial(
        Material Material,
        MaterialSizes Sizes,
        IReadOnlyDictionary<TextureSize, Material> Variants);
}
