using System;
using System.Diagnostics;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>
/// Reads the memory figures of this process and of the machine as the runtime sees them: the
/// memory the collector may use and how much of it is in use stand for the commit limit and
/// the commit in use.
/// </summary>
public sealed class SystemMemoryReader : ISystemMemoryReader
{
    public MemorySnapshot Read()
    {
        GCMemoryInfo info = GC.GetGCMemoryInfo();
        using Process process = Process.GetCurrentProcess();
        long limit = info.TotalAvailableMemoryBytes;
        long inUse = info.MemoryLoadBytes;
        bool known = limit > 0;
        return new MemorySnapshot(
            AvailableCommitBytes: known ? Math.Max(0, limit - inUse) : 0,
            CommitLimitBytes: known ? limit : 0,
            MemoryLoadPercent: known ? (int)(100 * inUse / limit) : 0,
            ProcessPrivateBytes: process.PrivateMemorySize64,
            ProcessWorkingSetBytes: process.WorkingSet64,
            ManagedHeapBytes: GC.GetTotalMemory(forceFullCollection: false),
            SystemCommitKnown: known);
    }
}
