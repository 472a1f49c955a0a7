/*
 * Builds the expected layer stack for a wall type from a core material, its thickness and optional
 * exterior and interior finishes, then compares that stack with layers read back from an existing
 * wall type. For orders layers as exterior finish, structure, interior finish, with a shell count
 * of 0 or 1 per side. Matches and MatchesLayout both delegate to MatchesCore; MatchesLayout skips
 * material names. IsSameAs turns another structure's layers into ExistingWallLayer values and
 * compares them with names. Comparison is by position, so layer order matters.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Neutral wall-layer contract. This deliberately does not look like Revit's
/// CompoundStructureLayer.
/// </summary>
public readonly record struct WallLayer(WallLayerFunction Function, double ThicknessFeet, Material Material);

/// <summary>
/// A wall layer as it was read back from an existing Revit wall type. The material name is
/// enough for comparison.
/// </summary>
public readonly record struct ExistingWallLayer(WallLayerFunction Function, double ThicknessFeet, string MaterialName);

public sealed class WallTypeStructure
{
    private const double MillimetresPerFoot = 304.8;
    /// <summary>
    /// Thickness differences are in feet and are converted before the test: 0.001 ft is 0.3048 mm
    /// and matches, while 0.002 ft is 0.6096 mm and does not.
    /// </summary>
    private const double SameThicknessToleranceMm = 0.5;

    private WallTypeStructure(IReadOnlyList<WallLayer> layers, int exteriorShellLayers, int interiorShellLayers)
    {
        Layers = layers;
        ExteriorShellLayers = exteriorShellLayers;
        InteriorShellLayers = interiorShellLayers;
    }

    public IReadOnlyList<WallLayer> Layers { get; }

    public int ExteriorShellLayers { get; }

    public int InteriorShellLayers { get; }

    public static WallTypeStructure For(Material material, double thicknessFeet, bool isSeparateLayer,
        bool isSingleFaceGeometry, Material? exteriorFinishMaterial, Material? interiorFinishMaterial,
        double defaultFinishThicknessFeet)
    {
        // This function is used only in the separate-layer branch; every other branch gives the
        // core layer Structure.
        var function = isSingleFaceGeometry ? WallLayerFunction.Finish : WallLayerFunction.Structure;

        if (isSeparateLayer)
        {
            // A separate layer ignores both finish materials and has no shell layers.
            return new WallTypeStructure(new[] { new WallLayer(function, thicknessFeet, material) }, 0, 0);
        }

        // With no finishes the core is one Structure layer, even when isSingleFaceGeometry is
        // true.
        if (exteriorFinishMaterial is null && interiorFinishMaterial is null)
        {
            return new WallTypeStructure(new[] { new WallLayer(WallLayerFunction.Structure, thicknessFeet, material) }, 0, 0);
        }

        var layers = new List<WallLayer>();
        if (exteriorFinishMaterial is not null)
        {
            layers.Add(new WallLayer(WallLayerFunction.Finish, defaultFinishThicknessFeet, exteriorFinishMaterial));
        }

        layers.Add(new WallLayer(WallLayerFunction.Structure, thicknessFeet, material));

        if (interiorFinishMaterial is not null)
        {
            layers.Add(new WallLayer(WallLayerFunction.Finish, defaultFinishThicknessFeet, interiorFinishMaterial));
        }

        // Each shell count is 1 exactly when that side's finish was added, and those finishes sit
        // at the first and last index.
        return new WallTypeStructure(
            layers,
            exteriorFinishMaterial is not null ? 1 : 0,
            interiorFinishMaterial is not null ? 1 : 0);
    }

    public bool Matches(IReadOnlyList<ExistingWallLayer> layers, int exteriorShellLayers, int interiorShellLayers)
        => MatchesCore(layers, exteriorShellLayers, interiorShellLayers, compareMaterials: true);

    public bool MatchesLayout(IReadOnlyList<ExistingWallLayer> layers, int exteriorShellLayers, int interiorShellLayers)
        => MatchesCore(layers, exteriorShellLayers, interiorShellLayers, compareMaterials: false);

    public bool IsSameAs(WallTypeStructure other)
        => Matches(other.Layers.Select(layer => new ExistingWallLayer(layer.Function, layer.ThicknessFeet, layer.Material.Name)).ToList(),
            other.ExteriorShellLayers,
            other.InteriorShellLayers);

    private bool MatchesCore(
        IReadOnlyList<ExistingWallLayer>? layers,
        int exteriorShellLayers,
        int interiorShellLayers,
        bool compareMaterials)
    {
        // Rejecting null and count mismatches first keeps the indexed loop below within range.
        if (layers is null
            || layers.Count != Layers.Count
            || exteriorShellLayers != ExteriorShellLayers
            || interiorShellLayers != InteriorShellLayers)
        {
            return false;
        }

        for (var i = 0; i < layers.Count; i++)
        {
            var expected = Layers[i];
            var actual = layers[i];
            // The test is strictly less-than, so a difference of exactly 0.5 mm counts as
            // different.
            var thicknessMatches = Math.Abs(actual.ThicknessFeet - expected.ThicknessFeet) * MillimetresPerFoot < SameThicknessToleranceMm;

            if (actual.Function != expected.Function
                || (compareMaterials
                    && !string.Equals(actual.MaterialName, expected.Material.Name, StringComparison.OrdinalIgnoreCase))
                || !thicknessMatches)
            {
                return false;
            }
        }

        return true;
    }
}
