/*
 * Shared shape of explorer entries, extended by ConnectFile and ConnectFolder, with a Type of
 * folder or file.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public enum ExplorerItemType
    {
        folder,
        file
    }

    public class ExplorerItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ExplorerItemType Type { get; set; }
        public string VersionId { get; set; }
        public int? Revision { get; set; }
        /// <summary>
        /// CreatedOn and ModifiedOn stay strings; nothing here parses them.
        /// </summary>
        public string CreatedOn { get; set; }
        public string ModifiedOn { get; set; }
        public double? Size { get; set; }
        public string Link { get; set; }
    }
}
