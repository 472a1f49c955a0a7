/*
 * Buffers log lines per entity while parallel work runs, then writes them grouped by ascending
 * entity ID. A task sets CurrentEntityId in its own async flow; Capture records entries only while
 * that is set, stamping each with a global sequence number. FlushOrdered then drains each bucket
 * in ID order and replays its entries in capture order through the Log direct writers, which have
 * no case for Debug.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

/// <summary>
/// Manages parallel logging with ordered flush.
/// Each parallel task writes logs to its own buffer keyed by entity ID.
/// After the parallel batch completes, logs are flushed in entity ID order.
/// </summary>
public static class ParallelLogContext
{
    /// <summary>
    /// AsyncLocal gives each async flow its own ID, and tasks started after it is set inherit that
    /// value.
    /// </summary>
    private static readonly AsyncLocal<int?> s_currentEntityId = new AsyncLocal<int?>();
    private static readonly ConcurrentDictionary<int, ConcurrentBag<(int Order, LogLevel Level, string Message)>> s_logs
        = new ConcurrentDictionary<int, ConcurrentBag<(int Order, LogLevel Level, string Message)>>();
    private static int s_orderCounter = 0;

    public static int? CurrentEntityId
    {
        get => s_currentEntityId.Value;
        set => s_currentEntityId.Value = value;
    }

    public static bool IsCapturing => s_currentEntityId.Value != null;

    public enum LogLevel { Debug, Info, Warning, Error, Profile }

    public static void Capture(LogLevel level, string message)
    {
        if (!s_currentEntityId.Value.HasValue) return;
        var entityId = s_currentEntityId.Value.Value;
        // A ConcurrentBag has no defined enumeration order, so this shared sequence number is what
        // restores capture order at flush.
        var order = Interlocked.Increment(ref s_orderCounter);
        s_logs.GetOrAdd(entityId, _ => new ConcurrentBag<(int, LogLevel, string)>())
              .Add((order, level, message));
    }

    public static void FlushOrdered()
    {
        if (s_logs.IsEmpty) return;
        foreach (var entityId in s_logs.Keys.OrderBy(id => id))
        {
            // TryRemove takes each bucket out as it is written, so a second flush does not repeat
            // it.
            if (s_logs.TryRemove(entityId, out var entries))
            {
                foreach (var (_, level, message) in entries.OrderBy(l => l.Order).ToList())
                    WriteLog(level, message);
            }
        }
        s_orderCounter = 0;
    }

    private static void WriteLog(LogLevel level, string message)
    {
        switch (level)
        {
            case LogLevel.Info:    Log.DirectInfo(message); break;
            case LogLevel.Warning: Log.DirectWarning(message); break;
            case LogLevel.Error:   Log.DirectError(message); break;
            case LogLevel.Profile: Log.DirectProfile(message); break;
        }
    }

    public static void Clear()
    {
        s_logs.Clear();
        s_orderCounter = 0;
    }
}
