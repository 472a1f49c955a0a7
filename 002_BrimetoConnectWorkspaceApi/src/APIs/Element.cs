/*
 * Entry in Presentation.Elements: a SourceId and VersionId with an optional state, priority, color
 * and recursion flag.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class Element
    {
        public bool? IsRecursive { get; set; }
        public int? Priority { get; set; }
        public string SourceId { get; set; }
        public ViewerEntityState? State { get; set; }
        public string VersionId { get; set; }
        public ColorRGBA Color { get; set; }
    }
}
