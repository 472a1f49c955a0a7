/*
 * Holds one settable Type string, with no check; it is null until set.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class AttachmentTypeSelected
    {
        public string Type { get; set; }
    }
}
