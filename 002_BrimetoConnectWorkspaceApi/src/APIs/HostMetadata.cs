/*
 * Implements IHostMetadata with a single settable Name.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class HostMetadata : IHostMetadata
    {
        public string Name { get; set; }
    }
}
