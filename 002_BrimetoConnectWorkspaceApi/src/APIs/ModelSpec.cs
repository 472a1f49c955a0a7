/*
 * Three settable strings for a model id, a version id and a state.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ModelSpec
    {
        public string ModelId { get; set; }
        public string VersionId { get; set; }
        public string State { get; set; }
    }
}
