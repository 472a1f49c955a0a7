namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

/// <summary>The sign-in state as it appears in the panel: a friendly name, not the raw plan string.</summary>
public sealed record LicenseDisplay(string Text, string? Detail)
{
    /// <summary>
    /// The three dash forms differ only by character, so each must be listed for the ordinal search
    /// to find it.
    /// </summary>
    private static readonly string[] Separators = [" - ", " – ", " — "];

    /// <summary>
    /// Shortens a licence plan name for the info panel, so "Example Org – Trial" shows as
    /// "Example Org". Returns the whole trimmed name if nothing is left before the separator.
    /// </summary>
    public static string? ShortName(string? planName)
    {
        var raw = planName?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;

        // Cut at whichever separator comes first (hyphen, en or em dash).
        var cut = raw.Length;
        foreach (var sep in Separators)
        {
            var i = raw.IndexOf(sep, StringComparison.Ordinal);
            // i > 0 ignores a separator at position zero, so a name that starts with a dash keeps
            // its whole text.
            if (i > 0 && i < cut) cut = i;
        }

        var shortened = raw[..cut].Trim();
        // "– Trial" alone would cut to nothing, so the full trimmed name is returned instead of an
        // empty string.
        return shortened.Length > 0 ? shortened : raw;
    }

    /// <summary>
    /// Builds the display for the current sign-in state. When not signed in this shows
    /// <see cref="UiStrings.InfoAboutLicenseNotSignedIn"/>. The full plan name survives as
    /// <see cref="Detail"/> when it differs; <see cref="Text"/> is the shortened form meant to be shown.
    /// </summary>
    public static LicenseDisplay For(bool signedIn, string? planName)
    {
        if (!signedIn) return new LicenseDisplay(UiStrings.InfoAboutLicenseNotSignedIn, Detail: null);

        var shortened = ShortName(planName);
        // A blank or whitespace-only plan name still counts as signed in and shows the generic
        // active text.
        if (shortened is null) return new LicenseDisplay(UiStrings.InfoAboutLicenseActive, Detail: null);

        // Safe to dereference here: ShortName returned non-null, which only happens for a
        // non-blank name.
        var full = planName!.Trim();
        // Detail is null when nothing was cut, so the panel never shows the same name twice.
        return new LicenseDisplay(shortened, string.Equals(full, shortened, StringComparison.Ordinal) ? null : full);
    }
}
