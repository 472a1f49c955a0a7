namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

/// <summary>
/// Result of a single SKP conversion attempt: the converted buffer on success,
/// or what failed if not.
/// </summary>
public sealed record SkpConversionAttempt(
    bool Success,
    byte[]? Buffer,
    string ErrorType,
    string UserMessage,
    bool Cancelled = false)
{
    /// <summary>
    /// Success carries the buffer with empty ErrorType and UserMessage, so callers should check
    /// Success rather than whether those strings are empty.
    /// </summary>
    public static SkpConversionAttempt Ok(byte[] buffer)
        => new(true, buffer, string.Empty, string.Empty);

    public static SkpConversionAttempt Fail(string errorType, string userMessage)
        => new(false, null, errorType, userMessage);

    /// <summary>
    /// A cancel is unsuccessful but has no error text, so callers must test Cancelled before
    /// treating it as a failure to report.
    /// </summary>
    public static SkpConversionAttempt Cancel()
        => new(false, null, string.Empty, string.Empty, Cancelled: true);
}
