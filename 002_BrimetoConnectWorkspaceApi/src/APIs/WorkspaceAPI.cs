using Brimeto.Connect.WorkspaceApi.EmbedAPIs;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// The API of the other side of a connection; its properties are found by reflection.
    /// </summary>
    public class WorkspaceAPI
    {
        public IEmbedApi Embed { get; set; }
    }
}
