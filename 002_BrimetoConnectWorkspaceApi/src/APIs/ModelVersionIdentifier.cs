/*
 * Names one version of an item by its Id and VersionId.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ModelVersionIdentifier
    {
        public string Id { get; set; }
        public string VersionId { get; set; }
    }
}
