using System;
using System.Reflection;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Analytics
{
    /// <summary>
    /// Plugin-owned analytics dimensions: the plugin build version and the OS.
    /// The host's own version (the Revit version) is set by the host through
    /// SetRevitVersion, so no host SDK type crosses into this layer.
    /// </summary>
    /// <remarks>
    /// Plugin version prefers the assembly's InformationalVersion over the
    /// numeric assembly Version.
    /// </remarks>
    public class AnalyticsEnrichment
    {
        // Set by the host once at construction.
        private string _revitVersion;
        /// <summary>
        /// Stays "unknown" until the host calls SetRevitVersion, and also after it passes null.
        /// </summary>
        public string RevitVersion => _revitVersion ?? "unknown";

        public void SetRevitVersion(string revitVersion) => _revitVersion = revitVersion;

        /// <summary>
        /// Resolved once from this assembly when the instance is created.
        /// </summary>
        public string PluginVersion { get; } = ResolvePluginVersion();

        /// <summary>
        /// Uses only the numeric OS version, for example "Windows 10.0.19045.0".
        /// </summary>
        public string OsPlatform { get; } = $"Windows {Environment.OSVersion.Version}";

        private static string ResolvePluginVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyInformationalVersionAttribute info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (!string.IsNullOrEmpty(info?.InformationalVersion))
            {
                return info.InformationalVersion;
            }
            // Falls back to the numeric assembly version when no informational version is set,
            // then to "unknown".
            return assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }
}
