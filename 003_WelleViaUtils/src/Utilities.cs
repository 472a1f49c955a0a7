using System;
using System.IO;

namespace WelleVia.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// The per-user folder of the WelleVia tools; the loggers write under its "Logs" folder.
        /// </summary>
        public static string GetConfigPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelleVia");
        }
    }
}
