using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

/// <summary>
/// One category the dialog can assign to an object.
/// </summary>
public sealed record RevitCategoryOption(string DisplayName, BuiltInCategory Category)
{
    public override string ToString() => DisplayName;
}

/// <summary>
/// The host's category choices. <see cref="Varies"/> is recognised by identity.
/// </summary>
public static class RevitCategoryCatalog
{
    /// <summary>Display-only sentinel of a mixed group. Never written to any object.</summary>
    public static RevitCategoryOption Varies { get; } = new(
        UiStrings.SelectObjectsVaries,
        (BuiltInCategory)(-1));

    /// <summary>
    /// The categories offered in the picker.
    /// </summary>
    public static IReadOnlyList<RevitCategoryOption> Options { get; } = new List<RevitCategoryOption>
    {
        new("Casework", BuiltInCategory.OST_Casework),
        new("Ceilings", BuiltInCategory.OST_Ceilings),
        new("Columns", BuiltInCategory.OST_Columns),
        new("Doors", BuiltInCategory.OST_Doors),
        new("Entourage", BuiltInCategory.OST_Entourage),
        new("Floors", BuiltInCategory.OST_Floors),
        new("Furniture", BuiltInCategory.OST_Furniture),
        new("Generic Model", BuiltInCategory.OST_GenericModel),
        new("Lighting Fixtures", BuiltInCategory.OST_LightingFixtures),
        new("Mechanical Equipment", BuiltInCategory.OST_MechanicalEquipment),
        new("Planting", BuiltInCategory.OST_Planting),
        new("Plumbing Fixtures", BuiltInCategory.OST_PlumbingFixtures),
        new("Railings", BuiltInCategory.OST_StairsRailing),
        new("Roofs", BuiltInCategory.OST_Roofs),
        new("Site", BuiltInCategory.OST_Site),
        new("Specialty Equipment", BuiltInCategory.OST_SpecialityEquipment),
        new("Stairs", BuiltInCategory.OST_Stairs),
        new("Structural Foundations", BuiltInCategory.OST_StructuralFoundation),
        new("Structural Framing", BuiltInCategory.OST_StructuralFraming),
        new("Walls", BuiltInCategory.OST_Walls),
        new("Windows", BuiltInCategory.OST_Windows),
    };

    /// <summary>
    /// Compared by reference, since a record with equal values would otherwise count as Varies.
    /// </summary>
    public static bool IsVaries(RevitCategoryOption option) => ReferenceEquals(option, Varies);

    /// <summary>
    /// The option for <paramref name="category"/>, falling back to Generic Model for a
    /// category the host does not offer.
    /// </summary>
    public static RevitCategoryOption Resolve(BuiltInCategory category) =>
        Options.FirstOrDefault(option => option.Category == category) ?? GenericModel;

    /// <summary>The catalog's Generic Model entry.</summary>
    public static RevitCategoryOption GenericModel { get; } =
        Options.First(option => option.Category == BuiltInCategory.OST_GenericModel);
}
