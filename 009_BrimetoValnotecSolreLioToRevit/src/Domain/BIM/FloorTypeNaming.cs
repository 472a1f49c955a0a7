using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// Decides what a ValnoTec floor becomes in a Revit project, through the same table that names floors for the Revit user,
/// and that reuses a type only while it is the same in size, not just the same in name.
/// </summary>
public static class FloorTypeNaming
{
    private const string MaterialSeparator = "_";
    /// <summary>
    /// 304.8 mm to the foot, so a 0.5 ft thickness is named as 152 mm after rounding (152.4 rounds
    /// down).
    /// </summary>
    private const double MillimetresPerFoot = 304.8;
    private const double SameThicknessToleranceMm = 0.5;

    /// <summary>
    /// The name a floor lends its own type before it is matched to a real one: its component name, failing that its
    /// builder definition, failing that nothing.
    /// </summary>
    public static string SourceNameFor(Brimeto.Valnotec.SolreLioToRevit.Domain.Model.IElement element)
    {
        string component = Utils.SanitizeName(element.GetInteroperabilityComponentInstance());
        // An empty sanitized component name falls through to the builder definition.
        if (component.Length > 0) return component;

        string builder = Utils.SanitizeName(element.GetInteroperabilityComponentDefinition());
        return builder.Length > 0 ? builder : null;
    }

    /// <summary>
    /// <c>Name_Material</c>, or the name alone when the floor has no material other than the default one.
    /// </summary>
    public static string TypeNameFor(string sourceName, Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material material)
    {
        // A null source name is sanitized as empty and so yields no type name.
        string name = Utils.SanitizeName(sourceName ?? string.Empty);
        if (name.Length == 0) return null;

        // The default material adds nothing to the name, so it is treated the same as no material.
        string materialName = material == null || material.Name == "ValnoTec Default"
            ? string.Empty
            : Utils.SanitizeName(material.Name);

        return materialName.Length > 0 ? name + MaterialSeparator + materialName : name;
    }

    /// <summary>
    /// The type that carries this floor: the one already holding its name and thickness when there is one, else a new
    /// one under a name that no other type is using.
    /// </summary>
    /// <remarks>
    /// Two floors sharing a name but differing in thickness cannot share a type.
    /// </remarks>
    public static FloorTypeChoice Choose(string baseName, double thicknessFeet, System.Func<string, double?> existingThicknessFeet)
    {
        // Rounded to whole millimetres away from zero, so 0.5 mm halves go up in the name while
        // the comparison below still uses the unrounded feet.
        long thicknessMillimetres = (long)System.Math.Round(thicknessFeet * MillimetresPerFoot, System.MidpointRounding.AwayFromZero);
        string withThickness = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{baseName} - {thicknessMillimetres}mm");

        // Tries the bare name, then "Name - 152mm", then "Name - 152mm (2)", "(3)" and so on; the
        // loop ends only at a free name or one whose thickness matches.
        for (int attempt = 0; ; attempt++)
        {
            string name = attempt switch
            {
                0 => baseName,
                1 => withThickness,
                _ => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{withThickness} ({attempt})")
            };

            // A null from the lookup means no type holds this name, so the name is free for a new
            // type.
            double? found = existingThicknessFeet(name);
            if (!found.HasValue) return new FloorTypeChoice(name, ReuseExisting: false);

            // Within half a millimetre counts as the same thickness; any wider difference moves on
            // to the next candidate name.
            if (System.Math.Abs(found.Value - thicknessFeet) * MillimetresPerFoot < SameThicknessToleranceMm)
                return new FloorTypeChoice(name, ReuseExisting: true);
        }
    }
}
