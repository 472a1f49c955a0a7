using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Where an element stores a material: a compound-structure layer or part, a solid
/// face, a built-in or shared parameter, or nowhere at all.
/// </summary>
/// <remarks>
/// <see cref="Location"/> is culture-invariant and serves as a stable key, while
/// <see cref="Label"/> is the localized text shown to the user.
/// </remarks>
internal readonly record struct MaterialSlot(string Location, string Label)
{
    /// <summary>The compound structure layer with the given (1-based) number.</summary>
    public static MaterialSlot Layer(int layerNumber) =>
        new(FormattableString.Invariant($"Layer {layerNumber}"),
            UiStrings.MapMaterialsLocationLayer(layerNumber));

    /// <summary>The compound structure part with the given (1-based) number.</summary>
    public static MaterialSlot Part(int partNumber) =>
        new(FormattableString.Invariant($"Part {partNumber}"),
            UiStrings.MapMaterialsLocationPart(partNumber));

    /// <summary>The solid face at the given (0-based) index.</summary>
    public static MaterialSlot Solid(int solidIndex) =>
        new(FormattableString.Invariant($"Solid {solidIndex}"),
            UiStrings.MapMaterialsLocationSolid(solidIndex));

    /// <summary>A material held by a type parameter.</summary>
    public static MaterialSlot TypeParameter => new("Type Parameter", UiStrings.MapMaterialsLocationTypeParameter);

    /// <summary>The element carries no material at all.</summary>
    public static MaterialSlot None => new("No material", UiStrings.MapMaterialsLocationNone);

    /// <summary>A native built-in or shared parameter. The location is its parameter name.</summary>
    public static MaterialSlot NativeParameter(string parameterName) =>
        new(parameterName, parameterName);
}
