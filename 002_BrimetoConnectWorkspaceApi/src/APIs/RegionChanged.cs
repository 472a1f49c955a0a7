/*
 * Carries the new Region as a string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class RegionChanged
    {
        public string Region { get; set; }
    }
}
