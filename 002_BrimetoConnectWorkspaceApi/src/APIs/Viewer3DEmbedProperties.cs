namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// Targets for opening the 3D viewer. ProjectId locates the rest; the other ids are optional
    /// targets to open inside it.
    /// </summary>
    public class Viewer3DEmbedProperties
    {
        public string ProjectId { get; set; }
        public string ModelId { get; set; }
        public string VersionId { get; set; }
        public string ViewId { get; set; }
        public string TodoId { get; set; }
        public string ClashSetId { get; set; }
        public string TopicId { get; set; }
    }
}
