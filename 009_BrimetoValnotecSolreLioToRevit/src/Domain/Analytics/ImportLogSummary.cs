using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>The one log line that says how an import ended and what it produced.</summary>
public static class ImportLogSummary
{
    public static string Format(
        ImportOutcome outcome,
        int elementCount,
        int failedCount,
        long elapsedMs,
        ImportHealth health,
        int repeatedWarningsSuppressed,
        int incompleteObjects,
        int missingObjects) =>
        string.Create(CultureInfo.InvariantCulture,
            $"[SUMMARY] outcome={outcome.ToAnalyticsValue()} elements={elementCount} failed={failedCount} " +
            $"incomplete={incompleteObjects} missing={missingObjects} elapsed_ms={elapsedMs} " +
            $"fallbacks={health.GeometryFallbacks} geometry_errors={health.GeometryErrors} " +
            $"critical_errors={health.CriticalErrors} holes={health.HoleTotal - health.HoleUnconsumed}/{health.HoleTotal} " +
            $"warnings_suppressed={health.SuppressedWarnings + repeatedWarningsSuppressed}");
}
