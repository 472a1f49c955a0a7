/*
 * Product info for an object: name, description and object type.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Product
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ObjectType { get; set; }
    }
}
