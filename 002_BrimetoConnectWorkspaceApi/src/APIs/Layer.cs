/*
 * Layer name with a Visible flag that defaults to false.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Layer
    {
        public string Name { get; set; }
        public bool Visible { get; set; }
    }
}
