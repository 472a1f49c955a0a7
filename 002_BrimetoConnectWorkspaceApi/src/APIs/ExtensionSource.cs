/*
 * Extension to load: its Id, optional PlacementType, Url, info URL, and the display title, icon,
 * badge and height strings.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ExtensionSource
    {
        public string Id { get; set; }
        public PlacementType? Type { get; set; }

        public string Url { get; set; }

        [System.Obsolete("Use Url instead")]
        public string PluginUrl { get; set; }
        public string InfoUrl { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Badge { get; set; }
        /// <summary>
        /// Height is a string, not a number.
        /// </summary>
        public string Height { get; set; }
    }
}
