/*
 * Any host metadata type exposes one read-write Name string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public interface IHostMetadata
    {
        string Name { get; set; }
    }
}
