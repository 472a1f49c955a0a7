namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

/// <summary>
/// Result of converting a .skp file into a .trb path.
///
/// On success, <see cref="TrbPath"/> is the on-disk .trb. On failure,
/// <see cref="UserMessage"/> describes what went wrong.
/// </summary>
public sealed record SkpConversionResult(
    bool Success,
    string? TrbPath,
    string? ErrorType,
    string? UserMessage,
    bool Cancelled = false,
    bool IsTemporary = false)
{
    /// <summary>
    /// Only a success sets IsTemporary, which marks whether the .trb at TrbPath was created just
    /// for this conversion.
    /// </summary>
    public static SkpConversionResult Ok(string trbPath, bool isTemporary = false)
        => new(true, trbPath, null, null, IsTemporary: isTemporary);

    /// <summary>
    /// A failure leaves TrbPath null; callers should read UserMessage instead.
    /// </summary>
    public static SkpConversionResult Fail(string errorType, string userMessage)
        => new(false, null, errorType, userMessage);

    /// <summary>
    /// A cancel leaves every text field null, so Cancelled is the only sign it differs from a
    /// failure.
    /// </summary>
    public static SkpConversionResult Cancel()
        => new(false, null, null, null, Cancelled: true);
}
