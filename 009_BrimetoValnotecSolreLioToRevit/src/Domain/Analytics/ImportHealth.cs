namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

// One fingerprint and how many times it occurred.
public record FingerprintCount(string Fingerprint, int Count);

/// <summary>
/// Plain counters for one import; HoleUnconsumed is reported alongside HoleTotal.
/// </summary>
public record ImportHealth(
    int SuppressedWarnings,
    int UnhandledWarnings,
    int AutoResolvedErrors,
    int CriticalErrors,
    int GeometryFallbacks,
    int GeometryErrors,
    int HoleTotal,
    int HoleUnconsumed
)
{
}
