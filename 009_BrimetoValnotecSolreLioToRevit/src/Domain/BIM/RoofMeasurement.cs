/*
 * Immutable records carry roof measurements (areas, volume, corner vectors, slopes in degrees, top
 * faces), a set of tolerance values with defaults, and a comparison outcome.
 */
using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

internal sealed record RoofMeasurement(
    double ProjectedTopArea,
    double TopArea,
    double Volume,
    Vector3 Min,
    Vector3 Max,
    IReadOnlyList<double> SlopesDegrees)
{
    /// <summary>
    /// Defaults to an empty list, so it is not null unless an initializer sets it so.
    /// </summary>
    public IReadOnlyList<RoofTopFace> TopFaces { get; init; } = [];
}

internal sealed record RoofTopFace(Vector3 Normal, Vector3 Origin, double ProjectedArea);

internal sealed record RoofVerificationTolerances
{
    /// <summary>
    /// A single shared instance holding the defaults below; because every property is init-only,
    /// callers derive variants with `with`.
    /// </summary>
    public static RoofVerificationTolerances Default { get; } = new();

    public double AreaRatio { get; init; } = 0.01;
    public double OpeningShare { get; init; } = 0.25;
    public double ThicknessAbs { get; init; } = 0.003;
    public double ThicknessRatio { get; init; } = 0.01;
    public double HeightAbs { get; init; } = 0.02;
    public double ExtentAbs { get; init; } = 0.03;
    public double SlopeDegrees { get; init; } = 0.25;
    public double PlaneAreaShare { get; init; } = 0.90;
    public double LoopGap { get; init; } = 0.001;
}

internal sealed record RoofComparison(IReadOnlyList<string> Differences, string Summary)
{
    /// <summary>
    /// Recomputed on each read from Differences alone; Summary has no effect on it.
    /// </summary>
    public bool Matches => Differences.Count == 0;
}
