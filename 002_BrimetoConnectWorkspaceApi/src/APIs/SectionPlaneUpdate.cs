/*
 * Pairs an action string with a SectionPlane; neither is checked or defaulted.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class SectionPlaneUpdate
    {
        public string Action { get; set; }
        public SectionPlane SectionPlane { get; set; }
    }
}
