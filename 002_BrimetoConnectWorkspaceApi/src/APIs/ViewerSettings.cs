/*
 * AssemblySelection flag and a ZoomToFitRatio that is dynamic, so any value type fits.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ViewerSettings
    {
        public bool AssemblySelection { get; set; }
        public dynamic ZoomToFitRatio { get; set; }
    }
}
