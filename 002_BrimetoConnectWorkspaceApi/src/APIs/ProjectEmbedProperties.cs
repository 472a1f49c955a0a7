/*
 * Wraps ProjectEmbedFeatures; passed to EmbedApi.InitProjectList.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ProjectEmbedProperties
    {
        public ProjectEmbedFeatures ProjectEmbedFeatures { get; set; }
    }
}
