/*
 * Markup change: an action, the markup type, and the markup itself as an untyped object.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class MarkupUpdate
    {
        public MarkupAction Action { get; set; }
        public MarkupType MarkupType { get; set; }
        public object Markup { get; set; }
    }
}
