using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

/// <summary>
/// Resolves the Revit UI language name to the app UI culture.
///
/// <para><see cref="Resolve"/> is pure and side-effect-free. Any language
/// without a mapping — including the ones listed in
/// <see cref="EnglishFallbackLanguageTypeNames"/> — and any unrecognized
/// value, including null, resolves to English with no throw.</para>
/// </summary>
public static class UiLanguageResolver
{
    /// <summary>
    /// The shipped non-English UI cultures (BCP-47 names).
    /// </summary>
    public static IReadOnlyList<string> ShippedCultureNames { get; } = Array.AsReadOnly(new[]
    {
        "de", "es", "fr", "it", "ja", "ko", "zh-Hans", "zh-Hant",
        "ru", "pl", "pt-BR",
    });

    /// <summary>
    /// Revit language names that fall back to English, plus Revit's
    /// <c>Unknown</c> value.
    /// </summary>
    internal static IReadOnlyCollection<string> EnglishFallbackLanguageTypeNames { get; } =
        Array.AsReadOnly(new[] { "Czech", "Dutch", "Hungarian", "Unknown" });

    // Keys are Revit LanguageType names, values are BCP-47 culture names.
    private static readonly Dictionary<string, string> RevitLanguageCultures =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["English_USA"] = "en-US",
            ["English_GB"] = "en-GB",
            ["German"] = "de",
            ["Spanish"] = "es",
            ["French"] = "fr",
            ["Italian"] = "it",
            ["Japanese"] = "ja",
            ["Korean"] = "ko",
            ["Chinese_Simplified"] = "zh-Hans",
            ["Chinese_Traditional"] = "zh-Hant",
            ["Russian"] = "ru",
            ["Polish"] = "pl",
            ["Brazilian_Portuguese"] = "pt-BR",
        };

    /// <summary>
    /// Also used for the English_USA mapping, so fallback and US English produce the same culture.
    /// </summary>
    private const string FallbackCultureName = "en-US";

    /// <summary>
    /// Maps the Revit UI language name to the UI culture. Pure and infallible:
    /// an unrecognized or null language resolves to English with
    /// <see cref="UiLanguageSource.Fallback"/>.
    /// </summary>
    public static UiLanguageResolution Resolve(string? revitLanguageName)
    {
        // Lookup ignores case and surrounding white space, so " german " maps to "de".
        if (revitLanguageName is not null
            && RevitLanguageCultures.TryGetValue(revitLanguageName.Trim(), out string? cultureName))
        {
            // GetCultureInfo: read-only and cached.
            return new UiLanguageResolution(
                CultureInfo.GetCultureInfo(cultureName), UiLanguageSource.Revit);
        }

        // Czech/Dutch/Hungarian/Unknown/unrecognized/null → English, no throw.
        return new UiLanguageResolution(
            CultureInfo.GetCultureInfo(FallbackCultureName), UiLanguageSource.Fallback);
    }
}

/// <summary>The resolved UI culture and where it came from.</summary>
public sealed record UiLanguageResolution(CultureInfo Culture, UiLanguageSource Source);
