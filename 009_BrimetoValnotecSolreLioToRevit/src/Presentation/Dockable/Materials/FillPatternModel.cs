/*
 * Plain data for a fill pattern: an id, name and target, plus grids that each hold an angle,
 * offset, shift and segments.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public sealed record FillGridData(double Angle, double Offset, double Shift,
    IReadOnlyList<double> Segments);

public sealed class FillPatternModel
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public IReadOnlyList<FillGridData> Grids { get; init; } = Array.Empty<FillGridData>();
}
