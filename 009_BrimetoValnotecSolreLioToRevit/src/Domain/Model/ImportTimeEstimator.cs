using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Rough time estimate before an import, derived only from the number of planes; the estimate is
/// intentionally coarse.
/// </summary>
public static class ImportTimeEstimator
{
    /// <summary>Estimated seconds per plane.</summary>
    private const double SecondsPerPlane = 0.0017;

    /// <summary>Fixed per-run cost in seconds (0 keeps the estimate a pure proportional one).</summary>
    private const double BaseSeconds = 0.0;

    /// <summary>
    /// Negative counts clamp to zero; e.g. 100000 planes give 170 seconds.
    /// </summary>
    public static TimeSpan Estimate(int planeCount)
        => TimeSpan.FromSeconds(BaseSeconds + Math.Max(0, planeCount) * SecondsPerPlane);

    /// <summary>User-facing wording of an estimate.</summary>
    public static string Format(int planeCount) => Format(Estimate(planeCount));

    public static string Format(TimeSpan estimate)
    {
        // Rounded to whole seconds before choosing wording, so 59.6 s reads as one minute.
        int total = (int)Math.Round(estimate.TotalSeconds);
        if (total < 60)
            return UiStrings.ImportTimeAboutSeconds(Math.Max(1, total));

        // E.g. 170 s splits into 2 minutes 50 seconds; an even 120 s uses the minutes-only
        // wording.
        int minutes = total / 60;
        int seconds = total % 60;
        return seconds == 0
            ? UiStrings.ImportTimeAboutMinutes(minutes)
            : UiStrings.ImportTimeAboutMinutesSeconds(minutes, seconds);
    }
}
