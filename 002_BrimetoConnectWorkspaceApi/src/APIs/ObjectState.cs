/*
 * Visible and Color are dynamic, so values of any type can be stored in them.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ObjectState
    {
        public dynamic Visible { get; set; }
        public dynamic Color { get; set; }
    }
}
