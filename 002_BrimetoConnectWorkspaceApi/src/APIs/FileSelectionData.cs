/*
 * Pairs a single ConnectFile with a Source string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class FileSelectionData
    {
        public string Source { get; set; }
        public ConnectFile File { get; set; }
    }
}
