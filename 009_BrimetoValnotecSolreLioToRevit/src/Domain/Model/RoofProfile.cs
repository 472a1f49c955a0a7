using System;
using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// An edge of a roof, from <paramref name="Start"/> to <paramref name="End"/>, with whether it
/// defines the roof's slope and the slope it carries.
/// </summary>
public sealed record RoofEdge(Vector3 Start, Vector3 End, bool DefinesSlope, double Slope)
{
    /// <summary>Horizontal distance from <paramref name="Start"/> to <paramref name="End"/>.</summary>
    public double Length =>
        Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));

    /// <summary>The edge's offset.</summary>
    public double Offset { get; init; }
}

/// <summary>
/// A roof's top face: its normal, its centroid and its area.
/// </summary>
public sealed record RoofTopPlane(Vector3 Normal, Vector3 Centroid, double Area);

/// <summary>
/// The extruded profile of a roof's solid.
/// </summary>
/// <param name="Profile">The profile's points.</param>
/// <param name="Direction">The extrusion direction.</param>
/// <param name="Length">The distance the profile is extruded along it.</param>
/// <param name="Lowest">The lowest elevation of any profile point.</param>
/// <param name="Volume">The solid's volume.</param>
public sealed record RoofExtrusion(IReadOnlyList<Vector3> Profile, Vector3 Direction,
                                   double Length, double Lowest, double Volume)
{
    /// <summary>How far the underside leans off vertical, in degrees; zero when it does not.</summary>
    public double SteepUndersideDeviation { get; init; }
}
