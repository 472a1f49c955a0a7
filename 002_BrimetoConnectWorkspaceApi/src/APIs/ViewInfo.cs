/*
 * Name and description of a view, both strings.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ViewInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
