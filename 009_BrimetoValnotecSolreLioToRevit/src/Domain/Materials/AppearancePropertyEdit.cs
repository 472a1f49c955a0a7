namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

/// <summary>
/// One requested value for a Revit Physical Appearance property.
/// </summary>
public sealed record AppearancePropertyEdit(
    string RevitPropertyName,
    AppearancePropertyKind Kind,
    double? DoubleValue = null,
    bool? BoolValue = null,
    byte? ColorR = null,
    byte? ColorG = null,
    byte? ColorB = null,
    int? IntValue = null);
