namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>
/// Converts between stored form (:tag1:tag2:) and display form (tag1,tag2).
/// </summary>
internal static class KeywordsFormatter
{
    public static string ToDisplay(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return string.Empty;
        // Empty and blank tags are dropped and each tag is trimmed, e.g. ":a: :b:" becomes "a,b".
        return string.Join(",", Split(stored, ':'));
    }

    public static string ToStorage(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
            return string.Empty;
        var parts = Split(display, ',');
        // A string of only commas leaves no parts and gives an empty string, not ":". With tags,
        // "a, b" becomes ":a:b:".
        return parts.Length == 0 ? string.Empty : ":" + string.Join(":", parts) + ":";
    }

    private static string[] Split(string value, char separator) =>
        value.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
