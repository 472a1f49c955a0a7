/*
 * Carries a single Page string identifying the loaded page.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class PageLoaded
    {
        public string Page { get; set; }
    }
}
