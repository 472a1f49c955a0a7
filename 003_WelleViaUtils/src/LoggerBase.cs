/*
 * Writes timestamped, typed lines to one log file per logger instance. A background timer flushes
 * buffered output, debug messages are gated by level, and there are formatters for Revit matrices,
 * transforms and points. A derived class must call setLoggerId once before anything is written;
 * until then every write and flush returns without doing anything. All writer access (writes,
 * timer flushes, explicit flushes and disposal) goes through logLock, so the timer thread and
 * callers never use the writer at the same time. The static DebugLevel is shared by all loggers
 * and decides which gated calls produce output; error and debug text is also echoed to debugger
 * output.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelleVia.Utils
{
    public abstract class LoggerBase : IDisposable
    {
        /// <summary>
        /// Levels run from 0 (DebugLog_None) to 4 (DebugLog_Debug), and gating compares them
        /// numerically: a call is logged when its level is at or below DebugLevel. The aliases map
        /// onto these five values, so Medium, DEBUG_DETAIL and DEBUG_ELABORATION all equal
        /// DebugLog_Detailed.
        /// </summary>
        public enum DebugLevelEnum
        {
            /// <summary>
            /// Log errors and exceptions only.
            /// </summary>
            DebugLog_None,

            /// <summary>
            /// Log Normal + mandatory.
            /// </summary>
            DebugLog_Normal,

            /// <summary>
            /// Log Detailed + Normal + Mandatory.
            /// </summary>
            DebugLog_Detailed,

            /// <summary>
            /// Log Verbose + Detailed + Normal + Mandatory.
            /// </summary>
            DebugLog_Verbose,

            /// <summary>
            /// Log Debug + Verbose + Detailed + Normal + Mandatory
            /// </summary>
            DebugLog_Debug,

            // The translator's names for the same levels.
            None = DebugLog_None,
            Low = DebugLog_Normal,
            Medium = DebugLog_Detailed,
            High = DebugLog_Verbose,
            Max = DebugLog_Debug,
            DEBUG_DETAIL = DebugLog_Detailed,
            DEBUG_ELABORATION = DebugLog_Detailed,
            DEBUG_VERBOSE = DebugLog_Verbose,
            Debug3 = DebugLog_Verbose,
            DEBUG_TIMING = DebugLog_Debug,
            Debug4 = DebugLog_Debug
        };

        /// <summary>
        /// Created by setLoggerId and set to null by Dispose; writing, flushing and closing it all
        /// happen under logLock.
        /// </summary>
        private TextWriter textWriter;
        /// <summary>
        /// Set only after the file is open, so if setLoggerId throws, this stays false and the call
        /// can be repeated.
        /// </summary>
        private bool bIsInitialized;
        private string _logFolderName;
        private string _loggerId;
        private string _logFilename;

        /// <summary>
        /// Static, so one assignment changes gating for every logger. The default DebugLog_Normal
        /// lets None and Normal calls through and drops Detailed, Verbose and Debug calls.
        /// </summary>
        public static DebugLevelEnum DebugLevel { get; set; } = DebugLevelEnum.DebugLog_Normal;
        /// <summary>
        /// Null until auto-flush first starts it; its callback runs FlushBuffer on a thread-pool
        /// thread once every flushInterval.
        /// </summary>
        private Timer? flushTimer;
        private readonly TimeSpan flushInterval;
        private bool autoFlushEnabled;

        /// <summary>
        /// Every shorter constructor fills in a 5-second flush interval and the "[CommonUtils]"
        /// prefix and ends in the two-argument constructor, which also turns auto-flush on; no file
        /// is opened at construction.
        /// </summary>
        protected LoggerBase() : this(TimeSpan.FromSeconds(5))
        {
        }

        protected LoggerBase(string debugPrefix) : this(debugPrefix, TimeSpan.FromSeconds(5))
        {
        }

        protected LoggerBase(TimeSpan flushInterval) : this("[CommonUtils]", flushInterval)
        {
        }

        /// <summary>
        /// The initializer runs before the constructor body, which overwrites it with the
        /// debugPrefix argument; derived classes can still reassign it afterwards.
        /// </summary>
        protected string DebugPrefix = "[CommonUtils]";

        /// <summary>
        /// Serializes every access to textWriter across caller threads and the flush timer thread.
        /// </summary>
        private readonly Object logLock = new();

        protected LoggerBase(string debugPrefix, TimeSpan flushInterval)
        {
            DebugPrefix = debugPrefix;
            this.flushInterval = flushInterval;
            this.autoFlushEnabled = true;
        }

        public static string CallerMember([CallerMemberName] string memberName = "")
        {
            return memberName;
        }

        public static string CallerFilePath([CallerFilePath] string filePath = "")
        {
            return filePath;
        }

        public static string CallerLineNumber([CallerLineNumber] int lineNumber = 0)
        {
            return lineNumber.ToString();
        }

        private const string MsgTypeDebug = "DEBUG";
        private const string MsgTypeError = "ERROR";

        #region IDisposable Support

        private bool _disposedValue = false;

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the timer before closing the writer, so no callback flushes a writer that is
        /// mid-close. The close runs under logLock and therefore waits for any write in progress. A
        /// second call does nothing because of _disposedValue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (flushTimer != null)
                    {
                        flushTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        flushTimer.Dispose();
                        flushTimer = null;
                    }

                    if (textWriter != null)
                    {
                        lock (logLock)
                        {
                            textWriter.Flush();
                            textWriter.Close();
                            textWriter.Dispose();
                            textWriter = null;
                        }
                    }
                }
                _disposedValue = true;
            }
        }

        #endregion IDisposable Support

        #region Buffer Management

        /// <summary>
        /// Before setLoggerId, the setter only stores the flag and setLoggerId decides whether to
        /// start the timer; afterwards the timer is started, restarted or paused immediately.
        /// </summary>
        public bool AutoFlushEnabled
        {
            get => autoFlushEnabled;
            set
            {
                autoFlushEnabled = value;
                if (bIsInitialized)
                {
                    UpdateTimerState();
                }
            }
        }

        public TimeSpan FlushInterval => flushInterval;

        #endregion Buffer Management

        /// <summary>
        /// Opens the log file and must be called once, before any logging. A whitespace-only or
        /// null argument throws ArgumentException, and a second call throws
        /// InvalidOperationException.
        /// </summary>
        public void setLoggerId(string logFolderName, string loggerId)
        {
            if (bIsInitialized)
            {
                throw new InvalidOperationException("Logger already initialized");
            }

            if (string.IsNullOrWhiteSpace(logFolderName))
            {
                throw new ArgumentException("Log folder name must be provided.", nameof(logFolderName));
            }

            if (string.IsNullOrWhiteSpace(loggerId))
            {
                throw new ArgumentException("Logger ID must be provided.", nameof(loggerId));
            }

            // Store folder and id for later diagnostics
            _logFolderName = logFolderName;

            // Ensure directory exists before creating file stream
            try
            {
                if (!Directory.Exists(_logFolderName))
                {
                    Directory.CreateDirectory(_logFolderName);
                }
            }
            catch (Exception ex)
            {
                // The failure goes to debugger output and is rethrown, leaving the logger
                // uninitialized.
                System.Diagnostics.Debug.WriteLine($"{DebugPrefix}: Failed to ensure log directory exists: {ex.Message}");
                throw;
            }

            _loggerId = loggerId;
            // The name is the id, an underscore and the local start time as MM_dd_yy---HH_mm_ss,
            // then ".log". Two loggers with the same id opened in the same second get the same
            // name.
            _logFilename = Path.Combine(_logFolderName, loggerId + "_" + DateTime.Now.ToString("MM_dd_yy---HH_mm_ss") + ".log");

            // FileMode.Create truncates an existing file of that name, and FileShare.Read lets
            // others read the log while it is open. The StreamWriter buffers its output, so lines
            // reach disk on a flush from the timer, FlushBuffer or Dispose.
            textWriter = new StreamWriter(new FileStream(_logFilename, FileMode.Create, FileAccess.Write, FileShare.Read));

            bIsInitialized = true;

            if (autoFlushEnabled)
            {
                StartFlushTimer();
            }
        }

        private void StartFlushTimer()
        {
            // The null guard keeps a repeated start from creating a second timer.
            if (flushTimer == null)
            {
                // The first callback comes after one interval and then repeats every interval;
                // with the 5-second default, flushes happen about 5 s, 10 s and 15 s after start.
                flushTimer = new Timer(_ => FlushBuffer(), null, flushInterval, flushInterval);
            }
        }

        private void UpdateTimerState()
        {
            if (autoFlushEnabled)
            {
                if (flushTimer == null)
                {
                    StartFlushTimer();
                }
                else
                {
                    // Change restarts the countdown, so the next flush comes one full interval
                    // after re-enabling.
                    flushTimer.Change(flushInterval, flushInterval);
                }
            }
            else
            {
                // Pauses without disposing, so re-enabling resumes the same timer.
                flushTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Called both by callers and by the timer thread. The lock orders it with writes and
        /// disposal, and every exception is caught (non-disposal errors go to debugger output), so
        /// a timer callback never throws.
        /// </summary>
        public void FlushBuffer()
        {
            if (!bIsInitialized || textWriter == null)
            {
                return;
            }
            lock (logLock)
            {
                try
                {
                    textWriter.Flush();
                }
                catch (ObjectDisposedException)
                {
                    // Ignore - logger is being shut down
                }
                catch (Exception e)
                {
                    Debug.WriteLine($"{DebugPrefix}: Error flushing log buffer: {e.Message}");
                }
            }

        }

        /// <summary>
        /// Flushes under logLock, like FlushBuffer, so it cannot overlap timer flushes and writes.
        /// </summary>
        public async Task FlushBufferAsync()
        {
            // Returns at once before initialization or after disposal, as FlushBuffer does.
            if (!bIsInitialized || textWriter == null)
            {
                return;
            }
            try
            {
                lock (logLock)
                {
                    textWriter.Flush();
                }
            }
            catch (ObjectDisposedException)
            {
                // Ignore - logger is being shut down
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"{DebugPrefix}: Error flushing log buffer: {ex.Message}");
            }
        }

        public void LogException(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            LogError($"Exception in {memberName} - {Path.GetFileName(filePath)} in line {lineNumber} - {msg}  ");
        }

        public async Task LogExceptionAsync(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            await LogErrorAsync($"Exception in {memberName} - {Path.GetFileName(filePath)} in line {lineNumber} - {msg}  ");
        }

        public void LogError(string msg)
        {
            // Echoes to debugger output before writing to the file; LogErrorAsync does the same
            // two steps in the opposite order.
            LogTraceListener(msg);
            write(MsgTypeError, msg);
        }

        public async Task LogErrorAsync(string msg)
        {
            // The bool from writeAsync is discarded, so a failed write is not reported to the
            // caller.
            await writeAsync(MsgTypeError, msg);
            LogTraceListener(msg);
        }

        public void LogInfo(string msg)
        {
            write("INFO", msg);
        }

        public async Task LogInfoAsync(string msg)
        {
            await writeAsync("INFO", msg);
        }

        public virtual String FormatLogMessage(String msgType, String msg)
        {
            // The line layout is the local time as MM_dd_yy---HH_mm_ss, then " ---- ", then the
            // type padded with '-' to 12 characters, then the message. For example, "INFO" becomes
            // "INFO--------" and "ERROR" becomes "ERROR-------"; longer types are not cut.
            StringBuilder sb = new StringBuilder(DateTime.Now.ToString("MM_dd_yy---HH_mm_ss"));
            sb.Append(" ---- ");
            sb.Append((msgType).PadRight(12, '-'));
            sb.Append(msg);

            return sb.ToString();
        }

        /// <summary>
        /// Drops the message silently before setLoggerId has run. Formatting happens inside the
        /// lock, so the order of timestamps in the file follows lock order.
        /// </summary>
        protected void write(String msgType, String msg)
        {
            if (!bIsInitialized)
            {
                return;
            }
            lock (logLock)
            {
                textWriter.WriteLine(FormatLogMessage(msgType, msg));
            }
        }

#pragma warning disable S2691 // "async" methods should not be "void"
        /// <summary>
        /// Returns false when the logger is not initialized or when formatting or writing throws,
        /// and true once the line is in the writer's buffer. It contains no await, so the work runs
        /// synchronously on the caller's thread.
        /// </summary>
        protected async Task<bool> writeAsync(String msgType, String msg)
        {
            try
            {
                if (!bIsInitialized)
                {
                    return default;
                }
                lock (logLock)
                {
                    textWriter.WriteLine(FormatLogMessage(msgType, msg));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
#pragma warning restore S2691 // "async" methods should not be "void"

        /// <summary>
        /// Writes only when level &lt;= DebugLevel. With DebugLevel at DebugLog_Verbose (3), a
        /// DebugLog_Detailed (2) call is written and a DebugLog_Debug (4) call is dropped. The file
        /// line gets the caller's member, file name and line; the debugger echo gets only the
        /// message.
        /// </summary>
        public void LogDebug(DebugLevelEnum level, string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (level <= DebugLevel)
            {
                write(MsgTypeDebug, $" {msg} : [{memberName} - {System.IO.Path.GetFileName(filePath)} line {lineNumber}]");
                LogTraceListener(msg);
            }
        }

        /// <summary>
        /// Uses the same gating as LogDebug, but its file text has no leading space before the
        /// message.
        /// </summary>
        public async Task LogDebugAsync(DebugLevelEnum level, string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (level <= DebugLevel)
            {
                await writeAsync(MsgTypeDebug, $"{msg} : [{memberName} - {System.IO.Path.GetFileName(filePath)} line {lineNumber}]");
                LogTraceListener(msg);
            }
        }

        /// <summary>
        /// These are null until setLoggerId has assigned them; the folder is stored before the
        /// directory check, so it can be set even when the other two are not.
        /// </summary>
        public string GetLogFileFullName => _logFilename;

        public string GetLoggerId => _loggerId;

        /// <summary>
        /// Returns the directory where log files are stored.
        /// </summary>
        public string GetLogFolder => _logFolderName;

        #region Debug Logging for plugin

        /// <summary>
        /// Dumps the process name and id, the process's native modules sorted by key, then each
        /// assembly in the current AppDomain with its location, loaded modules and referenced names
        /// and versions. Lines are written as DEBUG type regardless of DebugLevel. A failure on one
        /// module or assembly is logged as ERROR and the listing continues; any other failure ends
        /// it with a single ERROR line.
        /// </summary>
        public void LogLoadedModules()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();

                write(MsgTypeDebug, "Process Info");
                write(MsgTypeDebug, "Process name : " + currentProcess.ProcessName);
                write(MsgTypeDebug, "Process id   : " + currentProcess.Id.ToString());

                #region Process Info

                write(MsgTypeDebug, "--------Loaded modules---------");

                SortedDictionary<string, ProcessModule> modules = [];
                int counter = 0;
                foreach (ProcessModule module in currentProcess.Modules)
                {
                    // The key is the lower-cased name plus a running index, so two modules with
                    // the same name still get distinct keys, for example "a.dll 7".
                    modules.Add(module.ModuleName!.ToLowerInvariant() + " " + counter++, module);
                }

                // Reset so the printed numbers run 0, 1, 2 in sorted order rather than repeating
                // the load-order index used in the keys.
                counter = 0;
                foreach (KeyValuePair<string, ProcessModule> module in modules)
                {
                    try
                    {
                        string debugLevel = MsgTypeDebug;

                        write(debugLevel, $"- {counter++} ------ ");
                        write(MsgTypeDebug, "Module name : " + module.Value.ModuleName);
                        write(MsgTypeDebug, "Module file : " + module.Value.FileName);
                        write(MsgTypeDebug, "Module file version : " + module.Value.FileVersionInfo.ToString());
                    }
                    catch (Exception ex)
                    {
                        write(MsgTypeError, ex.ToString());
                    }
                }

                #endregion Process Info

                #region AppDomain

                write(MsgTypeDebug, "----------Appdomains----------");

                AppDomain currentDomain = AppDomain.CurrentDomain;
                Assembly[] loadedAssembly = currentDomain.GetAssemblies();

                write(MsgTypeDebug, "List of assemblies loaded into the current appdomain:");
                foreach (Assembly assembly in loadedAssembly)
                {
                    try
                    {
                        write(MsgTypeDebug, "Full name : " + assembly.FullName);
                        // Location is read only for non-dynamic assemblies, because dynamic ones
                        // have no file location.
                        if (!assembly.IsDynamic)
                        {
                            write(MsgTypeDebug, "Location  : " + assembly.Location);
                        }

                        // Get loaded modules
                        write(MsgTypeDebug, "Loaded modules");
                        foreach (Module module in assembly.GetLoadedModules())
                        {
                            write(MsgTypeDebug, module.FullyQualifiedName);
                        }

                        // Get referenced assemblies
                        write(MsgTypeDebug, "Referenced modules");
                        foreach (AssemblyName assemblyName in assembly.GetReferencedAssemblies())
                        {
                            write(MsgTypeDebug, assemblyName.Name!);
                            // Referenced names without a version get a placeholder text instead.
                            write(MsgTypeDebug, assemblyName.Version?.ToString() ?? "<NO VERSION INFO>");
                        }

                        write(MsgTypeDebug, "------------------------------");
                    }
                    catch (Exception ex)
                    {
                        write(MsgTypeError, ex.ToString());
                    }
                }

                write(MsgTypeDebug, "------------------------------");

                #endregion AppDomain
            }
            catch (Exception e)
            {
                write(MsgTypeError, e.ToString());
            }
        }

        /// <summary>
        /// Logs a 4x4 matrix in a formatted table and computes the rotation around the Z-axis.
        /// </summary>
        /// <param name="message">Descriptive message for the matrix.</param>
        /// <param name="listmatrix">List containing 16 double values in column-major order.</param>
        /// <param name="filePath">Automatically set to the file path of the calling code.</param>
        /// <param name="lineNumber">Automatically set to the line number of the caller code.</param>
        /// <exception cref="ArgumentNullException">listmatrix was null.</exception>
        /// <exception cref="ArgumentException">listmatrix didn't contain 16 elements.</exception>
        private string BuildMatrixLogString(string message, List<double> listmatrix, string filePath = "", int lineNumber = 0)
        {
            #region Check inputs
            if (listmatrix == null)
            {
                throw new ArgumentNullException(nameof(listmatrix), $"Matrix cannot be null! ({System.IO.Path.GetFileName(filePath)}:{lineNumber})");
            }
            if (listmatrix.Count != 16)
            {
                throw new ArgumentException($"Matrix must have exactly 16 elements, but has {listmatrix.Count}.({System.IO.Path.GetFileName(filePath)}:{lineNumber})", nameof(listmatrix));
            }
            #endregion

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{message} [{System.IO.Path.GetFileName(filePath)}:{lineNumber}]");
            sb.AppendLine("Matrix:");

            // Display matrix in a 4x4 table format
            for (int row = 0; row < 4; row++)
            {
                // The values are column-major, so table row r shows elements r, r+4, r+8 and r+12;
                // row 0 shows indices 0, 4, 8 and 12. Each value is right-aligned in 12 characters
                // with three decimals.
                sb.AppendLine($"{listmatrix[row],12:F3}, {listmatrix[row + 4],12:F3}, {listmatrix[row + 8],12:F3}, {listmatrix[row + 12],12:F3}");
            }

            //Rotation around Z-axis
            XYZ zAxis = new XYZ(listmatrix[0], listmatrix[1], listmatrix[2]);
            // The first column (elements 0 to 2) is normalized and its heading in the XY plane is
            // taken with atan2 and converted to degrees. For example, (0, 1, 0) gives atan2(1, 0)
            // = π/2, printed as 90.000°; results fall between -180 and 180.
            zAxis = zAxis.Normalize();
            //atan2 returns the angle in radians
            double angle = Math.Atan2(zAxis.Y, zAxis.X) * (180 / Math.PI);
            sb.AppendLine($"Rotation around Z: {angle,12:F3}°");
            return sb.ToString();
        }

        /// <summary>
        /// Invalid input throws from the builder before anything is written, and the exception
        /// reaches the caller. All matrix, transform and point loggers write with INFO type and
        /// send nothing to debugger output.
        /// </summary>
        public void LogMatrix(string message, List<double> listmatrix, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            LogInfo(BuildMatrixLogString(message, listmatrix, filePath, lineNumber));
        }

        /// <summary>
        /// When the level gates the call out, the list is never built or checked, so invalid input
        /// passes silently.
        /// </summary>
        public void LogMatrixDebug(DebugLevelEnum level, string message, List<double> listmatrix, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (level <= DebugLevel)
                LogInfo(BuildMatrixLogString(message, listmatrix, filePath, lineNumber));
        }
        public async Task LogMatrixDebugAsync(DebugLevelEnum level, string message, List<double> listmatrix, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (level <= DebugLevel)
                await LogInfoAsync(BuildMatrixLogString(message, listmatrix, filePath, lineNumber));
        }

        /// <summary>
        /// Logs a Transform object in a formatted table and computes the rotation around the Z-axis.
        /// </summary>
        /// <param name="message">Descriptive message for the transform.</param>
        /// <param name="transform">The Transform object to log.</param>
        /// <param name="filePath">Automatically set to the file path of the calling code.</param>
        /// <param name="lineNumber">Automatically set to the line number of the calling code.</param>
        /// <exception cref="ArgumentNullException">transform was null.</exception>
        private static string BuildTransformLogString(string message, Transform transform, string filePath = "", int lineNumber = 0)
        {
            #region Check inputs

            if (transform == null)
            {
                throw new ArgumentNullException(nameof(transform), $"Transform cannot be null. ({System.IO.Path.GetFileName(filePath)}:{lineNumber})");
            }
            #endregion

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{message} [{System.IO.Path.GetFileName(filePath)}:{lineNumber}]");
            sb.AppendLine("Matrix:");
            // Rows hold the X, Y and Z components, so BasisX, BasisY, BasisZ and Origin each
            // appear as a column, followed by a fixed 0 0 0 1 row, matching the layout of the
            // list-based matrix table.
            sb.AppendLine($"{transform.BasisX.X,12:F3}, {transform.BasisY.X,12:F3}, {transform.BasisZ.X,12:F3}, {transform.Origin.X,12:F3}");
            sb.AppendLine($"{transform.BasisX.Y,12:F3}, {transform.BasisY.Y,12:F3}, {transform.BasisZ.Y,12:F3}, {transform.Origin.Y,12:F3}");
            sb.AppendLine($"{transform.BasisX.Z,12:F3}, {transform.BasisY.Z,12:F3}, {transform.BasisZ.Z,12:F3}, {transform.Origin.Z,12:F3}");
            sb.AppendLine($"{0,12:F3}, {0,12:F3}, {0,12:F3}, {1,12:F3}");

            //Rotation around Z-axis
            XYZ zAxis = transform.BasisX.Normalize();
            //atan2 returns the angle in radians
            double angle = Math.Atan2(zAxis.Y, zAxis.X) * (180 / Math.PI);
            sb.AppendLine($"Rotation around Z: {angle,12:F3}°");

            return sb.ToString();
        }

        public void LogTransform(string message, Transform transform, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            LogInfo(BuildTransformLogString(message, transform, filePath, lineNumber));
        }
        /// <summary>
        /// As with the matrix variant, a gated-out call never checks the transform.
        /// </summary>
        public void LogTransformDebug(DebugLevelEnum level, string message, Transform transform, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (level <= DebugLevel)
                LogInfo(BuildTransformLogString(message, transform, filePath, lineNumber));
        }

        /// <summary>
        /// Logs an XYZ point in a formatted manner.
        /// </summary>
        /// <param name="message">Descriptive message for the point.</param>
        /// <param name="point">The XYZ point to log.</param>
        /// <param name="filePath">Automatically set to the file path of the calling code.</param>
        /// <param name="lineNumber">Automatically set to the line number of the calling code.</param>
        /// <exception cref="ArgumentNullException">point was null.</exception>
        private static string BuildPointLogString(string message, XYZ point, string filePath = "", int lineNumber = 0)
        {
            #region Check inputs
            if (point == null)
            {
                throw new ArgumentNullException(nameof(point), $"Point cannot be null. ({System.IO.Path.GetFileName(filePath)}:{lineNumber})");
            }
            #endregion

            StringBuilder sb = new StringBuilder();
            // Produces one line: the message, the caller's file name and line, then X, Y and Z,
            // each right-aligned in 12 characters with three decimals.
            sb.AppendLine($"{message} [{System.IO.Path.GetFileName(filePath)}:{lineNumber}] Point: X={point.X,12:F3}, Y={point.Y,12:F3}, Z={point.Z,12:F3}");
            return sb.ToString();
        }

        public void LogPoint(string message, XYZ point, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            LogInfo(BuildPointLogString(message, point, filePath, lineNumber));
        }
        public void LogPointDebug(DebugLevelEnum level, string message, XYZ point, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (level <= DebugLevel)
                LogInfo(BuildPointLogString(message, point, filePath, lineNumber));
        }

        /// <summary>
        /// Debug.WriteLine is compiled in only when this assembly is built with DEBUG defined;
        /// otherwise these echoes disappear and only the file output remains.
        /// </summary>
        internal void LogTraceListener(string msg)
        {
            Debug.WriteLine($"{DebugPrefix}: {msg}");
        }

        #endregion Debug Logging for plugin
    }
}
