/*
 * Picked point: position and normal vectors, plus the model id, object runtime id and a URL.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class PointPickedDetail
    {
        public Vector3 Position { get; set; }
        public Vector3 Normal { get; set; }
        public string ModelId { get; set; }
        public int ObjectRuntimeId { get; set; }
        public string Url { get; set; }
    }
}
