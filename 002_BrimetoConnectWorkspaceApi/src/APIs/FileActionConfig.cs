/*
 * Custom action setup for the file named by FileId: action button, status icon and one thumbnail
 * URL string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FileActionConfig
    {
        public string FileId { get; set; }
        public CustomFileActionButton ActionButton { get; set; }
        public FileStatusIcon FileStatusIcon { get; set; }
        public string ThumbnailUrl { get; set; }
    }
}
