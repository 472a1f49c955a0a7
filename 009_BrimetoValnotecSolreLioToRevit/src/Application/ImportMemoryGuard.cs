using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>
/// Watches how full the machine's memory is while a model is being turned into Revit
/// families, and hands memory back when it runs low.
/// </summary>
/// <remarks>
/// <c>OutOfMemoryException</c> cannot be caught, so this never gets near it: when memory
/// falls below <see cref="MemoryPressurePolicy.LowMb"/>, it drops the garbage collector's
/// spare workspace by forcing a compacting collection. Nothing is written to disk.
/// </remarks>
public sealed class ImportMemoryGuard
{
    private ISystemMemoryReader _reader;

    private readonly MemoryPressurePolicy _policy;

    private bool _lowMemoryReached;
    private long _peakPrivateBytes;
    private long _lowestHeadroomBytes;
    private int _releases;
    private long _releasedBytes;

    /// <param name="reader">Where the figures come from. Tests supply one.</param>
    /// <param name="utcNow">The clock. Tests supply one so the thirty-second gap between repeated releases is reachable.</param>
    public ImportMemoryGuard(ISystemMemoryReader reader, Func<DateTime> utcNow = null)
    {
        _reader = reader;
        // The guard owns its own policy, so the release timing and step history are per import
        // run.
        _policy = new MemoryPressurePolicy(utcNow);

        // Nothing has been observed yet. The lowest headroom is the emptiest the machine
        // has looked, so it can only fall from a top, which is MaxValue.
        _lowestHeadroomBytes = long.MaxValue;
    }

    /// <summary>
    /// Reads the figures and hands memory back if the machine is short of it.
    /// </summary>
    /// <param name="stage">Where in the import this is being asked, for the log.</param>
    public void Check(string stage)
    {
        try
        {
            var snapshot = Observe();

            if (!_policy.IsLow(snapshot))
            {
                return;
            }

            // The warning and the diagnostic are recorded only once per guard, however many checks
            // find memory low.
            if (!_lowMemoryReached)
            {
                _lowMemoryReached = true;

                Log.Warning(string.Create(CultureInfo.InvariantCulture,
                    $"[MEMORY] Low memory at {stage}: {MemorySnapshot.ToMegabytes(snapshot.HeadroomBytes)} MB left " +
                    $"(low level {MemoryPressurePolicy.LowMb} MB)."));
                ImportDiagnostics.Current?.RecordLowMemory();
            }

            // A low reading does not by itself trigger a release. The policy also limits releases
            // by how far headroom has fallen and how much time has passed.
            if (_policy.IsReleaseDue(snapshot.HeadroomBytes))
            {
                Release(snapshot);
            }
        }
        catch (Exception ex)
        {
            // Memory care must never fail an import that was otherwise going to work.
            Log.Warning($"[MEMORY] Check at {stage} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Records what memory looks like at a stage boundary, however healthy it is.
    /// </summary>
    /// <param name="stage">Where this is being recorded.</param>
    public void LogFigures(string stage)
    {
        try
        {
            Log.Info($"[MEMORY] {stage}: {Observe().ToLogText()}");
        }
        catch (Exception ex)
        {
            Log.Warning($"[MEMORY] Logging the figures at {stage} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Says what memory looked like over the whole import, for the end of the log.
    /// </summary>
    public void LogSummary()
    {
        try
        {
            // MaxValue means no check ever knew the system commit figure, so the summary reports
            // unknown rather than a huge number.
            var lowest = _lowestHeadroomBytes == long.MaxValue
                ? "unknown"
                : string.Create(CultureInfo.InvariantCulture, $"{MemorySnapshot.ToMegabytes(_lowestHeadroomBytes)} MB");

            Log.Info(string.Create(CultureInfo.InvariantCulture,
                $"[MEMORY] summary: peak private {MemorySnapshot.ToMegabytes(_peakPrivateBytes)} MB, " +
                $"lowest headroom {lowest}, low level {MemoryPressurePolicy.LowMb} MB, " +
                $"low memory reached {(_lowMemoryReached ? "yes" : "no")}, {_releases} release(s) returned " +
                $"{MemorySnapshot.ToMegabytes(_releasedBytes)} MB."));
        }
        catch (Exception ex)
        {
            Log.Warning($"[MEMORY] Writing the summary failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the figures and folds them into the running picture of the whole import.
    /// </summary>
    private MemorySnapshot Observe()
    {
        var snapshot = _reader.Read();

        _peakPrivateBytes = Math.Max(_peakPrivateBytes, snapshot.ProcessPrivateBytes);

        // Unknown headroom reads zero, so it is left out to stop it becoming a false lowest value.
        if (snapshot.SystemCommitKnown)
        {
            _lowestHeadroomBytes = Math.Min(_lowestHeadroomBytes, snapshot.HeadroomBytes);
        }

        return snapshot;
    }

    /// <summary>
    /// Returns memory the import can spare, and records what that turned out to be worth.
    /// </summary>
    /// <remarks>
    /// <c>GCSettings.LargeObjectHeapCompactionMode</c> is set each time rather than once:
    /// it resets to <c>Default</c> after every collection that does not ask for Large
    /// Object Heap compaction, so setting it once at the start of the import would be
    /// spent by the first <c>GC.Collect()</c>.
    /// </remarks>
    private void Release(MemorySnapshot before)
    {
        // If the collection throws, the policy records the headroom from before the release. This
        // keeps a failed release from running again at once.
        var after = before;
        var watch = Stopwatch.StartNew();

        try
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

            GC.Collect(generation: 2, GCCollectionMode.Forced, blocking: true, compacting: true);
            // Finalizers can free further objects, and the second collection reclaims those
            // objects.
            GC.WaitForPendingFinalizers();
            GC.Collect();

            watch.Stop();
            after = Observe();
        }
        finally
        {
            // The release is recorded even when it fails, so the step and interval limits still
            // hold after an exception.
            _policy.RecordRelease(after.HeadroomBytes);
        }

        // What the release gave back, measured as the drop in private bytes.
        var releasedBytes = Math.Max(0L, before.ProcessPrivateBytes - after.ProcessPrivateBytes);

        _releases++;
        _releasedBytes += releasedBytes;

        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"[MEMORY] Released memory: {MemorySnapshot.ToMegabytes(releasedBytes)} MB returned in " +
            $"{watch.ElapsedMilliseconds} ms, {MemorySnapshot.ToMegabytes(after.HeadroomBytes)} MB left."));
    }
}
