/*
 * Carries the new ViewMode as a string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ViewModeChanged
    {
        public string ViewMode { get; set; }
    }
}
