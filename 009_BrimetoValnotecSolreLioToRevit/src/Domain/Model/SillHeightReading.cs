/*
 * A sill height in feet, or null, with its source and problem text.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public readonly record struct SillHeightReading(
    double? Feet,
    string Source,
    string Problem);
