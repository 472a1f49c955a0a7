/*
 * Integer Id with a FileId string and a Name.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class HierarchyEntity
    {
        public int Id { get; set; }
        public string FileId { get; set; }
        public string Name { get; set; }
    }
}
