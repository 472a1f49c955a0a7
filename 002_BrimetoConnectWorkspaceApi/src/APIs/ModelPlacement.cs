/*
 * Model placement: position, axis and reference direction vectors plus an optional scale.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ModelPlacement
    {
        public Vector3 Position { get; set; }
        public Vector3 Axis { get; set; }
        public Vector3 RefDirection { get; set; }
        public double? Scale { get; set; }
    }
}
