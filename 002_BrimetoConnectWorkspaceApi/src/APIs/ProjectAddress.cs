/*
 * Address stored as two strings, Geometry and Text.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ProjectAddress
    {
        public string Geometry { get; set; }
        public string Text { get; set; }
    }
}
