/*
 * Wraps a single Presentation object, which is null until set.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class PresentationUpdate
    {
        public Presentation Presentation { get; set; }
    }
}
