/*
 * Options for a camera change, holding only an integer AnimationTime.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class CameraOptions
    {
        public int AnimationTime { get; set; }
    }
}
