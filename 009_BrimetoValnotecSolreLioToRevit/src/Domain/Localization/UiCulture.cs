using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

/// <summary>
/// The process-wide UI language (<see cref="Language"/>) and display formatting
/// culture (<see cref="Format"/>).
///
/// <para>Both start as the invariant culture until <see cref="Initialize"/> is
/// called. The format culture is made read-only before publication, so it
/// cannot be mutated afterwards.</para>
/// </summary>
public static class UiCulture
{
    // Volatile so a publisher's Initialize() is visible to every thread the
    // instant it returns.
    private static volatile CultureInfo s_language = CultureInfo.InvariantCulture;
    /// <summary>
    /// Both fields are written together by Initialize; a reader on another thread may see the new
    /// format before the new language.
    /// </summary>
    private static volatile CultureInfo s_format = CultureInfo.InvariantCulture;

    /// <summary>
    /// The UI language as resolved by <see cref="UiLanguageResolver.Resolve"/>.
    /// Raw mapped codes (e.g. zh-Hans/zh-Hant) are kept as resolved here; the
    /// embedding gets them canonicalized through <see cref="BrowserLanguage"/>.
    /// </summary>
    public static CultureInfo Language => s_language;

    /// <summary>
    /// The culture used to format numbers, dates and times for display.
    /// </summary>
    public static CultureInfo Format => s_format;

    /// <summary>
    /// Mutator that trusts the incoming resolution. It performs no shipping-set
    /// validation: <see cref="UiLanguageResolver.Resolve"/> is the only
    /// validator.
    /// </summary>
    public static void Initialize(UiLanguageResolution resolution, CultureInfo format)
    {
        // The arguments are checked before any field is written, so a failed call leaves both
        // fields unchanged.
        System.ArgumentNullException.ThrowIfNull(resolution);
        System.ArgumentNullException.ThrowIfNull(format);

        // ReadOnly() freezes the format culture (its DateTimeFormatInfo/NumberFormatInfo)
        // so no other caller can mutate the value we hand out.
        s_format = CultureInfo.ReadOnly(format);
        // GetCultureInfo results are already read-only, so the language needs no freezing.
        s_language = resolution.Culture;
    }

    /// <summary>
    /// Test-only reset.
    /// </summary>
    internal static void ResetForTests()
    {
        // Restores the state the type starts in, so tests do not leak culture into each other.
        s_language = CultureInfo.InvariantCulture;
        s_format = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// The language tag handed to the WebView embedding: the name of the
    /// resolved UI culture, with zh-Hans/zh-Hant canonicalized to zh-CN/zh-TW.
    /// Returns null when the culture has no name (the invariant culture).
    /// </summary>
    public static string? BrowserLanguage
    {
        get
        {
            // The invariant culture has the empty name, which maps to null.
            string code = s_language.Name;
            if (code.Length == 0)
            {
                return null;
            }
            return code switch
            {
                "zh-Hans" => "zh-CN",
                "zh-Hant" => "zh-TW",
                _ => code,
            };
        }
    }
}
