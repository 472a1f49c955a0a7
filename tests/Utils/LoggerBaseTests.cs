/*
 * Checks that LogDebug writes a message only when its level is within the static
 * LoggerBase.DebugLevel. At DebugLog_Detailed a Medium message is written and a High one is not.
 * The static level is saved and restored in finally, because it is shared by every logger, and the
 * temp log folder is deleted afterwards.
 */
using System;
using System.IO;
using WelleVia.Utils;
using Xunit;

namespace Brimeto.Tests.Utils
{
    public class LoggerBaseTests
    {
        /// <summary>
        /// A subclass is needed to call setLoggerId, which binds the logger to the temp folder and
        /// an id.
        /// </summary>
        private sealed class FileLogger : LoggerBase
        {
            public FileLogger(string folder)
            {
                setLoggerId(folder, "LoggerBaseTests");
            }
        }

        [Fact]
        public void A_debug_message_is_written_only_up_to_the_set_level()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LoggerBaseTests-" + Guid.NewGuid().ToString("N"));
            LoggerBase.DebugLevelEnum saved = LoggerBase.DebugLevel;
            try
            {
                LoggerBase.DebugLevel = LoggerBase.DebugLevelEnum.DebugLog_Detailed;
                string logFile;
                // The log file is read only after the using block has disposed the logger.
                using (var logger = new FileLogger(folder))
                {
                    logger.LogDebug(LoggerBase.DebugLevelEnum.Medium, "detail kept");
                    logger.LogDebug(LoggerBase.DebugLevelEnum.High, "verbose dropped");
                    logFile = logger.GetLogFileFullName;
                }

                string text = File.ReadAllText(logFile);
                Assert.Contains("detail kept", text);
                Assert.DoesNotContain("verbose dropped", text);
            }
            finally
            {
                LoggerBase.DebugLevel = saved;
                // The delete is recursive, so it removes the log file along with the folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
