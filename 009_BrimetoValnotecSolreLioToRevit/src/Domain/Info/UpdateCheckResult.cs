namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

/// <summary>Outcome of one update check.</summary>
public sealed record UpdateCheckResult
{
    /// <summary>
    /// Required, so every result states an outcome even when the check failed early.
    /// </summary>
    public required UpdateStatus Status { get; init; }

    /// <summary>The version actually running.</summary>
    public required Version InstalledVersion { get; init; }

    /// <summary>The latest advertised version, if the check got that far.</summary>
    public Version? LatestVersion { get; init; }

    /// <summary>Where the update can be downloaded.</summary>
    public Uri? DownloadUrl { get; init; }

    /// <summary>
    /// Defaults to the local time the record was built, not when the request went out.
    /// </summary>
    public DateTimeOffset CheckedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>Short reason for <see cref="UpdateStatus.CheckFailed"/>.</summary>
    public string? FailureReason { get; init; }
}
