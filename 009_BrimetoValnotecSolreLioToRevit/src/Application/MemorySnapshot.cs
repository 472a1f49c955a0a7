using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Application;

/// <summary>
/// Point-in-time view of the process and OS memory.
/// </summary>
public sealed record MemorySnapshot(long AvailableCommitBytes, long CommitLimitBytes,
  int MemoryLoadPercent, long ProcessPrivateBytes, long ProcessWorkingSetBytes,
  long ManagedHeapBytes, bool SystemCommitKnown, long PageFileGrowthBytes = 0)
{

  /// <summary>
  /// Commit headroom we can still grow into: free commit plus the room the page file can add.
  /// </summary>
  public long HeadroomBytes => AvailableCommitBytes + PageFileGrowthBytes;

  /// <summary>
  /// Snapshot rendered for a log line so commit and process use are visible together in one place.
  /// </summary>
  public string ToLogText() {
    // When the system commit figures are unknown they are left out entirely rather than printed as
    // zeros, so the log never shows a misleading 0 MB of 0 MB.
    string commitText = SystemCommitKnown
      ? string.Create(CultureInfo.InvariantCulture, $"available commit {ToMegabytes(AvailableCommitBytes)} MB of {ToMegabytes(CommitLimitBytes)} MB, page file can grow {ToMegabytes(PageFileGrowthBytes)} MB")
      : "available commit unknown";
    // Invariant culture keeps digit grouping and separators stable across user locales, so log
    // lines stay comparable and parseable.
    return string.Create(CultureInfo.InvariantCulture,
      $"{commitText}, memory load {MemoryLoadPercent}%, private {ToMegabytes(ProcessPrivateBytes)} MB, " +
      $"working set {ToMegabytes(ProcessWorkingSetBytes)} MB, managed {ToMegabytes(ManagedHeapBytes)} MB");
  }

  /// <summary>
  /// Converts bytes to megabytes for logging and diagnostics.
  /// </summary>
  public static long ToMegabytes(long bytes) {
    // Integer division truncates toward zero, so 1,572,864 bytes logs as 1 MB and anything under
    // 1,048,576 bytes logs as 0.
    return bytes / (1024L * 1024L);
  }
}
