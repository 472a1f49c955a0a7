using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  /// <summary>
  /// Logger for Debug
  /// </summary>
  class Log
  {
    /// <summary>
    /// 10 MiB, which is 10 * 1024 * 1024 bytes. A file at or above this size is rolled aside.
    /// </summary>
    private const long MaxFileSizeBytes = 10485760L;
    private const int MaxRollingFiles = 10;

    private static readonly object s_lock = new object();
    /// <summary>
    /// One fixed file name in the temp folder, shared by everything that writes through this class.
    /// </summary>
    private static string s_logFilePath = Path.Combine(Utils.GetTempPath(), "RevitExporter.log");

    /// <summary>
    /// Unbounded queue, so Add never blocks callers and the writer thread drains it.
    /// </summary>
    private static readonly BlockingCollection<string> s_logQueue = new();
    private static readonly Thread s_logThread;
    private static volatile bool s_isShuttingDown = false;

    // Limits verbose repeated WARNING lines while keeping a visible count.
    private static LogLimiter s_warningLimiter;

    // Rolling in-memory trail of the most recent messages.
    private const int BreadcrumbCapacity = 40;
    private static readonly Queue<string> s_breadcrumbs = new();
    private static readonly object s_breadcrumbLock = new();

    // Static constructor to start background writer thread.
    static Log()
    {
      // A background thread does not keep the process alive; the ProcessExit handler gives it a
      // chance to flush before exit.
      s_logThread = new Thread(ProcessLogQueue)
      {
        IsBackground = true,
        Name = "LogWriterThread"
      };
      s_logThread.Start();

      // Ensure clean shutdown when app exits.
      AppDomain.CurrentDomain.ProcessExit += (sender, e) => Shutdown();
    }

    /// <summary>
    /// Background thread consumer: writes log entries to file in batches.
    /// Collects messages until queue is empty, then flushes all at once.
    /// This avoids per-message I/O and allows writing continues after shutdown signal.
    /// </summary>
    private static void ProcessLogQueue()
    {
      // Thread-local buffer to accumulate messages before writing.
      // Reused across iterations to avoid allocations.
      var messageBuffer = new List<string>(capacity: 5000);

      try
      {
        // Blocks while the queue is empty, and ends once CompleteAdding has been called and the
        // queue is drained.
        foreach (var msg in s_logQueue.GetConsumingEnumerable())
        {
          messageBuffer.Add(msg);

          // Batch: write when buffer reaches capacity or queue becomes empty.
          // Either condition triggers a flush to ensure messages are persisted.
          if (messageBuffer.Count >= 5000 || s_logQueue.Count == 0)
          {
            WriteBatchToFile(messageBuffer);
            messageBuffer.Clear();
          }

          // Exit immediately on shutdown and no more messages queued.
          if (s_isShuttingDown && s_logQueue.Count == 0)
          {
            break;
          }
        }

        // Flush any remaining messages before exiting.
        if (messageBuffer.Count > 0)
        {
          WriteBatchToFile(messageBuffer);
        }
      }
      catch (Exception)
      {
        // Silently handle thread termination (expected on app shutdown).
        // Remaining buffered messages will be lost, but the writer thread will exit cleanly.
      }
    }

    /// <summary>
    /// Signals the background log writer thread to stop and waits for it to complete.
    /// Timeout prevents indefinite hang if writer is stuck.
    /// </summary>
    private static void Shutdown()
    {
      // The flag is set first so AddLog stops adding; adding after CompleteAdding would throw.
      s_isShuttingDown = true;
      s_logQueue.CompleteAdding();
      // The wait is capped at 5 seconds, so exit can go ahead while messages are still unwritten.
      s_logThread.Join(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Log file path
    /// </summary>
    public static string FilePath { get { return s_logFilePath; } }

    public static void InitRollingFile()
    {
      lock (s_lock)
      {
        // Runs under the same lock as batch writes, so the file is not moved while a batch is
        // being written to it.
        if (ShouldRollLogFile())
        {
          RollLogFile();
        }
      }

      // Runs outside the lock, because it only touches rolled files.
      CleanupOldLogFiles();
    }

    /// <summary>
    /// Write "new line" in log
    /// Will be called in DEBUG mode only
    /// </summary>
    /// <param name="lines"></param>
    [Conditional("DEBUG")]
    public static void NewLine(int lines = 1)
    {
      if (lines > 0)
      {
        // Adds lines - 1 characters, because writing the entry already ends it with one newline.
        AddLog(new string('\n', lines - 1));
      }
    }

    /// <summary>
    /// Write a message for profiling
    /// </summary>
    /// <param name="message"></param>
    public static void Profile(string message)
    {
      // Parallel worker threads buffer instead of logging directly.
      if (ParallelLogContext.IsCapturing)
      {
        ParallelLogContext.Capture(ParallelLogContext.LogLevel.Profile, message);
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " PROFILE : " + message);
    }

    /// <summary>
    /// Write a message
    /// </summary>
    /// <param name="message"></param>
    public static void Info(string message)
    {
      // Parallel worker threads buffer instead of logging directly.
      if (ParallelLogContext.IsCapturing)
      {
        ParallelLogContext.Capture(ParallelLogContext.LogLevel.Info, message);
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " INFO : " + message);
    }

    /// <summary>
    /// Write a debug message
    /// </summary>
    /// <param name="message"></param>
    [Conditional("DEBUG")]
    public static void Debug(string message)
    {
      // Parallel worker threads buffer instead of logging directly.
      if (ParallelLogContext.IsCapturing)
      {
        ParallelLogContext.Capture(ParallelLogContext.LogLevel.Debug, message);
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " DEBUG: " + message);
    }

    /// <summary>
    /// Write a warning
    /// </summary>
    /// <param name="message"></param>
    public static void Warning(string message)
    {
      // Parallel worker threads buffer instead of logging directly.
      if (ParallelLogContext.IsCapturing)
      {
        ParallelLogContext.Capture(ParallelLogContext.LogLevel.Warning, message);
        return;
      }
      // Warnings over the active limiter's budget are dropped, but the limiter still counts them.
      if (!IsWarningAllowed(message))
      {
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " WARNING: " + message);
    }

    /// <summary>
    /// Write an error
    /// </summary>
    /// <param name="message"></param>
    public static void Error(string message)
    {
      
      // Parallel worker threads buffer instead of logging directly.
      if (ParallelLogContext.IsCapturing)
      {
        ParallelLogContext.Capture(ParallelLogContext.LogLevel.Error, message);
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR: " + message);
    }

    /// <summary>
    /// Write an error with exception
    /// </summary>
    /// <param name="message"></param>
    public static void Error(string message, Exception ex)
    {
      // Parallel worker threads buffer instead of logging directly.
      if (ParallelLogContext.IsCapturing)
      {
        ParallelLogContext.Capture(ParallelLogContext.LogLevel.Error, message + " \nException: " + ex?.ToString());
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR: " + message + " \nException: " + ex?.ToString() + "\n");
    }

    internal static void BeginRepeatedWarningLimit()
    {
      // Sets up a new limiter that allows 20 per message; any earlier limiter is thrown away
      // without a summary.
      Interlocked.Exchange(ref s_warningLimiter, new LogLimiter(20));
    }

    internal static int EndRepeatedWarningLimit()
    {
      // Atomically taking the limiter out means only one caller gets its summary, and after that
      // warnings are no longer limited.
      LogLimiter limiter = Interlocked.Exchange(ref s_warningLimiter, null);
      if (limiter == null)
      {
        return 0;
      }

      // A null summary means there is nothing to report.
      string summary = limiter.Describe(3);
      if (summary != null)
      {
        Info("[LOG] " + summary);
      }

      return limiter.SuppressedCount;
    }

    private static bool IsWarningAllowed(string message)
    {
      return Volatile.Read(ref s_warningLimiter)?.Allow(message) ?? true;
    }

    /// <summary>
    /// Write time of execution
    /// </summary>
    /// <param name="prefix">prefix of the message</param>
    /// <param name="stopwatch">stopwatch corresponding to the execution time we want to display</param>
    public static void TimeElapsed(string prefix, Stopwatch stopwatch)
    {
      Log.Profile(prefix + " [" + Utils.FormatTime(stopwatch) + "]");
    }

    /// <summary>
    /// Stop stopwatch and write time of execution
    /// </summary>
    /// <param name="prefix">prefix of the message</param>
    /// <param name="stopwatch">stopwatch corresponding to the execution time we want to display</param>
    public static void TimeElapsedAndStop(string prefix, Stopwatch stopwatch)
    {
      stopwatch.Stop();
      Log.TimeElapsed(prefix, stopwatch);
    }

    // Direct logging methods for use from threads.
    // These bypass ParallelLogContext capture and write directly.

    internal static void DirectProfile(string message)
    {
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " PROFILE : " + message);
    }

    internal static void DirectInfo(string message)
    {
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " INFO : " + message);
    }

    [Conditional("DEBUG")]
    internal static void DirectDebug(string message)
    {
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " DEBUG: " + message);
    }

    internal static void DirectWarning(string message)
    {
      if (!IsWarningAllowed(message))
      {
        return;
      }
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " WARNING: " + message);
    }

    internal static void DirectError(string message)
    {
      AddLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ERROR: " + message);
    }

    /// <summary>
    /// Queues a message for background file writing. Returns immediately without blocking.
    /// Messages are accumulated in a queue and flushed to disk by the log writer thread
    /// in batches, reducing I/O overhead and preventing blocking of the caller.
    /// </summary>
    private static void AddLog(string message)
    {
      // Breadcrumbs are still recorded during shutdown, even though the message is no longer
      // queued.
      CaptureBreadcrumb(message);

      // This check is racy: if Shutdown runs between the check and Add, the Add throws
      // InvalidOperationException.
      if (!s_isShuttingDown)
      {
        s_logQueue.Add(message);
      }
    }

    private static void CaptureBreadcrumb(string message)
    {
      if (string.IsNullOrWhiteSpace(message))
      {
        return;
      }

      lock (s_breadcrumbLock)
      {
        s_breadcrumbs.Enqueue(message);
        while (s_breadcrumbs.Count > BreadcrumbCapacity)
        {
          s_breadcrumbs.Dequeue();
        }
      }
    }

    /// <summary>
    /// Recent messages, oldest first. Returns fewer than requested when less has been logged.
    /// </summary>
    internal static IReadOnlyList<string> GetRecentBreadcrumbs(int count)
    {
      lock (s_breadcrumbLock)
      {
        string[] lines = s_breadcrumbs.ToArray();
        // A count larger than what is stored returns everything; a count of zero returns an empty
        // array.
        int start = Math.Max(0, lines.Length - count);
        return lines[start..];
      }
    }

    /// <summary>
    /// Display message on the console
    /// </summary>
    /// <param name="messages"></param>
    [Conditional("DEBUG")]
    private static void PrintOnConsole(List<string> messages)
    {
      _ = string.Join(Environment.NewLine, messages);
    }

    /// <summary>
    /// Writes log entries in batch to the file.
    /// Called by background thread to write accumulated messages efficiently.
    /// Acquires lock once per batch instead of per-message, reducing contention
    /// and allowing background writer to flush without blocking the main thread.
    /// </summary>
    private static void WriteBatchToFile(List<string> messages)
    {
      if (messages.Count == 0)
      {
        return;
      }

      lock (s_lock)
      {
        try
        {
          // The file is reopened for every batch, which lets RollLogFile move it between batches.
          using var sw = new StreamWriter(s_logFilePath, true, Encoding.UTF8, bufferSize: 65536);
          foreach (var message in messages)
          {
            sw.WriteLine(message);
          }
        }
        catch
        {
          // Silent fail: background logging should not crash the plugin.
        }
      }
    }

    private static bool ShouldRollLogFile()
    {
      // Missing file or empty path means there is nothing to roll.
      if (string.IsNullOrEmpty(s_logFilePath) || !File.Exists(s_logFilePath))
      {
        return false;
      }

      FileInfo logFile = new FileInfo(s_logFilePath);
      return logFile.Length >= MaxFileSizeBytes;
    }

    private static void RollLogFile()
    {
      if (string.IsNullOrEmpty(s_logFilePath) || !File.Exists(s_logFilePath))
      {
        return;
      }

      try
      {
        string directory = Path.GetDirectoryName(s_logFilePath);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(s_logFilePath);
        string extension = Path.GetExtension(s_logFilePath);
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        // A name like "RevitExporter_old_20240101_120000.log"; two rolls in the same second would
        // collide, and then File.Move fails and is ignored.
        string rolledFileName = fileNameWithoutExtension + "_old_" + timestamp + extension;
        string rolledFilePath = string.IsNullOrEmpty(directory) ? rolledFileName : Path.Combine(directory, rolledFileName);

        File.Move(s_logFilePath, rolledFilePath);
      }
      catch (Exception)
      {
        // Silent fail: the current log handling should not fail because rolling failed.
      }
    }

    private static void CleanupOldLogFiles()
    {
      if (string.IsNullOrEmpty(s_logFilePath))
      {
        return;
      }

      try
      {
        string directory = Path.GetDirectoryName(s_logFilePath);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(s_logFilePath);
        string extension = Path.GetExtension(s_logFilePath);

        if (!Directory.Exists(directory))
        {
          return;
        }

        string rollingPattern = fileNameWithoutExtension + "_old_*" + extension;
        // The wildcard can match other names, so IsRolledLogFile keeps only the exact timestamp
        // form.
        string[] rollingFiles = Directory.GetFiles(directory, rollingPattern)
            .Where(f => IsRolledLogFile(f, fileNameWithoutExtension, extension))
            .OrderBy(f => File.GetCreationTime(f))
          .ToArray();

        if (rollingFiles.Length <= MaxRollingFiles)
        {
          return;
        }

        int filesToDelete = rollingFiles.Length - MaxRollingFiles;
        string[] filesToRemove = rollingFiles.Take(filesToDelete).ToArray();
        foreach (string filePath in filesToRemove)
        {
          try
          {
            File.Delete(filePath);
          }
          catch (Exception)
          {
            // Continue with next file if one file cannot be deleted.
          }
        }
      }
      catch (Exception)
      {
        // Silent fail: log cleanup should not block normal plugin operation.
      }
    }

    private static bool IsRolledLogFile(string filePath, string baseFileName, string extension)
    {
      string fileName = Path.GetFileNameWithoutExtension(filePath);
      string fileExtension = Path.GetExtension(filePath);

      if (!string.Equals(fileExtension, extension, StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      string expectedStart = baseFileName + "_old_";
      if (!fileName.StartsWith(expectedStart, StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      string suffix = fileName.Substring(expectedStart.Length);
      // 15 is the length of "yyyyMMdd_HHmmss", with the underscore at index 8.
      return suffix.Length == 15 &&
             suffix[8] == '_' &&
             DateTime.TryParseExact(suffix, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }
  }
}
