/*
 * Buckets import objects under a key taken either from the trimmed IFC class name, upper-cased, or
 * from the trimmed tag, with blank values going to fixed fallback keys. Groups come back in the
 * order their keys first appear, and IFC groups get a display label from FormatIfcClass.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Groups the selectable objects by ValnoTec layer tag or by IFC class name. IFC group keys
/// are normalized to upper case.
/// </summary>
public static class ImportSelectionGrouping
{
    private const string UnclassifiedKey = "UNCLASSIFIED";
    private const string UntaggedKey = "Untagged";

    public static IReadOnlyList<ImportObjectGroup> Group(IEnumerable<ImportObjectInfo> objects, SelectionGroupBy by)
    {
        var keys = new List<string>();
        // Case-insensitive lookup merges tags that differ only in case, and the first spelling
        // seen becomes the group key: "Roof" then "ROOF" both land under "Roof".
        var buckets = new Dictionary<string, List<ImportObjectInfo>>(StringComparer.OrdinalIgnoreCase);

        foreach (var info in objects)
        {
            var key = by == SelectionGroupBy.IfcClass ? IfcKey(info.IfcClassName) : TagKey(info.Tag);
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<ImportObjectInfo>();
                buckets[key] = bucket;
                keys.Add(key);
            }
            bucket.Add(info);
        }

        return keys
            .Select(key => new ImportObjectGroup(
                key,
                by == SelectionGroupBy.IfcClass ? FormatIfcClass(key) : key,
                buckets[key]))
            .ToList();
    }

    private static string IfcKey(string? ifcClassName)
        => string.IsNullOrWhiteSpace(ifcClassName) ? UnclassifiedKey : ifcClassName!.Trim().ToUpperInvariant();

    private static string TagKey(string? tag)
        => string.IsNullOrWhiteSpace(tag) ? UntaggedKey : tag!.Trim();

    /// <summary>Display form of a normalized IFC key: <c>IFCWALL</c> → <c>IfcWall</c>.</summary>
    public static string FormatIfcClass(string key)
    {
        // Blank keys display as the unclassified key itself.
        if (string.IsNullOrWhiteSpace(key))
            return UnclassifiedKey;

        const string prefix = "IFC";
        if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return key;

        var remainder = key.Substring(prefix.Length);
        if (remainder.Length == 0)
            return "Ifc";

        // Example: IFCCURTAINWALL gives IfcCurtainwall, since only the first letter after the
        // prefix stays upper case.
        return "Ifc" + char.ToUpperInvariant(remainder[0]) + remainder.Substring(1).ToLowerInvariant();
    }
}
