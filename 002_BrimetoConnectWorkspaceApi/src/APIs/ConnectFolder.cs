/*
 * Folder ExplorerItem with an optional HasChildren flag.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ConnectFolder : ExplorerItem
    {
        public bool? HasChildren { get; set; }
    }
}
