/*
 * Pairs an action string with a Box3; neither is checked or defaulted.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class SectionBoxUpdate
    {
        public string Action { get; set; }
        public Box3 SectionBox { get; set; }
    }
}
