using System;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>
/// When to hand memory back, and when not to.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="ImportMemoryGuard"/> so the thresholds can be looked at
/// without reading the guard. Every collection pauses ordinary managed work, so this
/// limits how often that happens.
/// </remarks>
public sealed class MemoryPressurePolicy
{
    private readonly Func<DateTime> _utcNow;
    private long? _headroomAtLastRelease;
    private DateTime _lastReleaseAt;

    /// <param name="utcNow">The clock. Tests supply one so the thirty-second gap between repeated releases is reachable.</param>
    public MemoryPressurePolicy(Func<DateTime> utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Low system memory level, in megabytes.
    /// </summary>
    public const int LowMb = 2048;

    /// <summary>
    /// The multiplication is done in long so that a larger LowMb cannot overflow int.
    /// </summary>
    private const long LowBytes = (long)LowMb * 1024 * 1024;

    /// <summary>
    /// Headroom that has not shrunk by this much since the last release is left alone.
    /// Without a step, memory the import cannot give back could be collected over and over.
    /// </summary>
    public const long ReleaseStepBytes = 1L << 30;

    /// <summary>
    /// Never more often than this, whatever the headroom is doing.
    /// </summary>
    public static readonly TimeSpan ReleaseInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether this is low headroom, as opposed to this being unknown.
    /// </summary>
    /// <remarks>
    /// Unknown headroom reads zero, and zero would look low, so an unknown figure is
    /// never treated as a low one.
    /// </remarks>
    public bool IsLow(MemorySnapshot snapshot) => snapshot.SystemCommitKnown && snapshot.HeadroomBytes < LowBytes;

    /// <summary>
    /// Whether a release should run now.
    /// </summary>
    /// <param name="headroomBytes">Headroom at the present check.</param>
    public bool IsReleaseDue(long headroomBytes)
    {
        // The first release always runs. After that, a release needs the headroom to have
        // fallen by the step since the last one, and the interval to have passed.
        return !_headroomAtLastRelease.HasValue
            || (headroomBytes <= _headroomAtLastRelease.Value - ReleaseStepBytes
                && _utcNow() - _lastReleaseAt >= ReleaseInterval);
    }

    /// <summary>
    /// Remembers what the last release came to, so the next one can wait for more to have gone.
    /// </summary>
    public void RecordRelease(long headroomBytesAfterRelease)
    {
        // The baseline is headroom after the release, not before it, so any memory the release
        // recovered raises the bar for the next one.
        _headroomAtLastRelease = headroomBytesAfterRelease;
        _lastReleaseAt = _utcNow();
    }
}
