using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// One roof to build: its shape, outline, eave elevation, thicknesses and plan area, together
/// with the optional openings, top planes and build options that go with it.
/// </summary>
public sealed record RoofPlan(
    RoofShape Shape,
    IReadOnlyList<RoofEdge> Outline,
    double EaveElevation,
    double ThicknessPerpendicular,
    double ThicknessVertical,
    bool UniformPerpendicular,
    bool UniformVertical,
    double PlanArea)
{
    /// <summary>The cut openings, each a closed ring of points.</summary>
    public IReadOnlyList<IReadOnlyList<Vector3>> Openings { get; init; } = [];

    /// <summary>The top planes of the roof, empty when none were recovered.</summary>
    public IReadOnlyList<RoofTopPlane> TopPlanes { get; init; } = [];

    /// <summary>How far the underside deviates from its fit.</summary>
    public double UndersideDeviation { get; init; }

    /// <summary>The same roof with its faces snapped, or null when nothing was snapped.</summary>
    public RoofPlan? Snapped { get; init; }

    /// <summary>How the snap was achieved, for the report line.</summary>
    public string Snapping { get; init; } = string.Empty;

    /// <summary>How the roof is swept in space.</summary>
    public RoofExtrusion Extrusion { get; init; }

    /// <summary>The facets are built as a surface rather than a solid.</summary>
    public bool SurfaceOnly { get; init; }

    /// <summary>Whether the top of the solid is part of the roof.</summary>
    public bool TopOfSolid { get; init; }

    /// <summary>The low point of the underside, or null where no underside was fitted.</summary>
    public double? UndersideLowest { get; init; }
}
