using System.Threading.Tasks;
using Brimeto.Connect.WorkspaceApi.APIs;

namespace Brimeto.Connect.WorkspaceApi.EmbedAPIs
{
    /// <summary>
    /// Functions of the workspace's "embed" namespace; each completes when the workspace answers.
    /// </summary>
    public interface IEmbedApi
    {
        Task<bool> ConfigFileExplorer(ExplorerEmbedProperties config);
        Task<bool> Init3DViewer(Viewer3DEmbedProperties config);
        Task<bool> InitFileExplorer(ExplorerEmbedProperties config);
        Task<bool> InitProjectList(ProjectEmbedProperties config);
        Task<bool> SetTokens(EmbedSession data);
    }

    /// <summary>
    /// Marks the embed proxies that this library builds itself.
    /// </summary>
    internal interface IEmbedApiInternal
    {
    }
}
