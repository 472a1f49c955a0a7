namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// IFC classes that are backed by a native Revit family.
/// </summary>
public static class NativeIfcFamilies
{
    public const string Wall = "IFCWALL";
    public const string Slab = "IFCSLAB";
    public const string Door = "IFCDOOR";
    public const string Window = "IFCWINDOW";

    /// <summary>
    /// Lists only the four normalized families, not every class accepted by FamilyOf.
    /// </summary>
    public static IReadOnlyList<string> Families { get; } = new[] { Wall, Slab, Door, Window };

    /// <summary>
    /// Several IFC classes map to one family, e.g. curtain walls and standard-case walls both
    /// become IFCWALL.
    /// </summary>
    private static readonly Dictionary<string, string> FamilyByClass = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IFCWALL"] = Wall,
        ["IFCWALLSTANDARDCASE"] = Wall,
        ["IFCCURTAINWALL"] = Wall,
        ["IFCSLAB"] = Slab,
        ["IFCFLOOR"] = Slab,
        ["IFCDOOR"] = Door,
        ["IFCWINDOW"] = Window,
    };

    /// <summary>
    /// Normalized native family of an IFC class name (<c>IFCWALLSTANDARDCASE</c> → <c>IFCWALL</c>),
    /// or <c>null</c> when the class has no native family.
    /// </summary>
    public static string? FamilyOf(string? ifcClassName)
    {
        if (string.IsNullOrWhiteSpace(ifcClassName))
            return null;

        // Trimmed and matched case-insensitively, so " IfcFloor" resolves to IFCSLAB.
        return FamilyByClass.TryGetValue(ifcClassName!.Trim(), out var family) ? family : null;
    }

    public static bool IsNative(string? ifcClassName) => FamilyOf(ifcClassName) is not null;
}
