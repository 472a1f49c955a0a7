/*
 * Defines the translator's singleton logger. Its constructor sets a debug prefix, passes a Logs
 * folder under the config path and a service name to setLoggerId, and writes a start entry. A
 * redirect guard type is bound to this logger.
 */
using System.IO;
using WelleVia.Utils;
namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    public class RevitTrbLogger : SingletonLogger<RevitTrbLogger>
    {
        public RevitTrbLogger()
        {
	        string configPath = Path.Combine(Utilities.GetConfigPath(), "Logs");
            string serviceName = "RevitTRBTranslator";
            DebugPrefix = "[RevitTrb]";
            setLoggerId(configPath, serviceName);
            write("INFO", "Logging start");
        }
    }
    public class RevitTrbLoggerRedirectGuard : LoggerRedirectGuard<RevitTrbLogger>
    {
        public RevitTrbLoggerRedirectGuard(LoggerBase outerLogger)
            : base(outerLogger)
        {
        }
    }
}
