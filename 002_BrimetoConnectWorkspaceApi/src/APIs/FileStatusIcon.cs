/*
 * Status icon content: a File3DStatus value and its message text.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FileStatusIcon
    {
        public File3DStatus FileStatus { get; set; }
        public string FileStatusMessage { get; set; }
    }
}
