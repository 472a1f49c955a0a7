/*
 * Name paired with a State, both kept as plain strings.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ElementState
    {
        public string Name { get; set; }
        public string State { get; set; }
    }
}
