using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

/// <summary>
/// Culture-correct formatting and parsing for UI-visible data. The public
/// members use <see cref="UiCulture.Format"/>; the internal overloads take
/// the culture explicitly.
/// </summary>
public static class UiFormat
{
    // Float, not Currency: parsing stays numeric.
    private const NumberStyles DecimalStyle = NumberStyles.Float;
    /// <summary>
    /// Integer style accepts leading and trailing white space and a leading sign, but no group
    /// separators.
    /// </summary>
    private const NumberStyles IntegerStyle = NumberStyles.Integer;

    /// <summary>Renders a number with the given format string under the UI format culture.</summary>
    public static string Number(double value, string format) =>
        Number(value, format, UiCulture.Format);

    /// <summary>
    /// The culture decides the decimal and group separators. Example: 1234.5 with "N1" gives
    /// "1.234,5" under de.
    /// </summary>
    internal static string Number(double value, string format, CultureInfo culture) =>
        value.ToString(format, culture);

    /// <summary>Renders an integer under the UI format culture.</summary>
    public static string Number(int value) => Number(value, UiCulture.Format);

    internal static string Number(int value, CultureInfo culture) =>
        value.ToString(culture);

    /// <summary>Numeric parse under the UI format culture.</summary>
    public static bool TryParseDouble(string? text, out double value) =>
        TryParseDouble(text, UiCulture.Format, out value);

    /// <summary>
    /// Under a comma-decimal culture, "1.5" can parse as 15 because "." is the group separator
    /// there.
    /// </summary>
    internal static bool TryParseDouble(string? text, CultureInfo culture, out double value) =>
        double.TryParse(text, DecimalStyle, culture, out value);

    /// <summary>Integer parse under the UI format culture.</summary>
    public static bool TryParseInt(string? text, out int value) =>
        TryParseInt(text, UiCulture.Format, out value);

    internal static bool TryParseInt(string? text, CultureInfo culture, out int value) =>
        int.TryParse(text, IntegerStyle, culture, out value);

    /// <summary>
    /// Elapsed time as hh:mm:ss with the culture's TimeSeparator. Negative
    /// spans render as zero; hours are not wrapped at 24.
    /// </summary>
    public static string Elapsed(TimeSpan elapsed) => Elapsed(elapsed, UiCulture.Format);

    internal static string Elapsed(TimeSpan elapsed, CultureInfo culture)
    {
        // Negative spans are clamped to zero before any parts are taken.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        string separator = culture.DateTimeFormat.TimeSeparator;
        // The hours come from TotalHours truncated, so a 26h 5m 3s span renders as 26:05:03 with
        // ":" as the separator.
        return string.Concat(
            ((int)elapsed.TotalHours).ToString("00", culture),
            separator,
            elapsed.Minutes.ToString("00", culture),
            separator, elapsed.Seconds.ToString("00", culture));
    }

    /// <summary>
    /// Localized long time (culture time separators and 12/24-hour
    /// convention).
    /// </summary>
    public static string ClockTime(DateTime value) => ClockTime(value, UiCulture.Format);

    /// <summary>
    /// "T" and "t" take their pattern from the culture, so output length and AM/PM marks differ by
    /// language.
    /// </summary>
    internal static string ClockTime(DateTime value, CultureInfo culture) =>
        value.ToString("T", culture);

    /// <summary>Localized short time.</summary>
    public static string ShortTime(DateTime value) => ShortTime(value, UiCulture.Format);

    internal static string ShortTime(DateTime value, CultureInfo culture) =>
        value.ToString("t", culture);
}
