/*
 * Holds plain records: a boundary edge tagged with a plane index, and a set of snapping tolerances
 * with defaults.
 */
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

internal sealed record RoofBoundaryEdge(int Plane, Vector3 Start, Vector3 End);

internal sealed record RoofSnapTolerances
{
    public double SlopeCluster { init; get; } = 0.0001;

    public double PitchStep { init; get; } = 1.0 / 48.0;

    public double PitchTolerance { init; get; } = 0.0001 / 12.0;

    public double OffsetCluster { init; get; } = 0.05;

    public double Grid { init; get; } = 1.0 / 192.0;

    public double GridTolerance { init; get; } = 0.001;

    public double RegularTolerance { init; get; } = 0.001;

    public double AxisDegrees { init; get; } = 0.01;

    /// <summary>
    /// This instance is created once with every initializer value, and its init-only properties can
    /// be varied through a with-expression.
    /// </summary>
    public static RoofSnapTolerances Default { get; } = new();
}
