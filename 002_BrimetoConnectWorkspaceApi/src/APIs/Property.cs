/*
 * A named value of any type, with its type given as a string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Property
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
    }
}
