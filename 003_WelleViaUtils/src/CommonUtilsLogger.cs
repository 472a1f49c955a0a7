/*
 * Configures a logger with the id CommonUtils that writes to a Logs folder under
 * Utilities.GetConfigPath() and records a start line, and declares a redirect guard bound to that
 * logger.
 */
using System.IO;

namespace WelleVia.Utils
{
    public class CommonUtilsLogger : SingletonLogger<CommonUtilsLogger>
    {
        public CommonUtilsLogger() : base()
        {
            string logFolder = Path.Combine(Utilities.GetConfigPath(), "Logs");
            string id = "CommonUtils";
            setLoggerId(logFolder, id);
            DebugPrefix = "[CommonUtils]";
            write("INFO", "Logging start");
        }
    }

    public class CommonUtilLoggerRedirectGuard : LoggerRedirectGuard<CommonUtilsLogger>
    {
        public CommonUtilLoggerRedirectGuard(LoggerBase outerLogger) : base(outerLogger) { }
    }
}
