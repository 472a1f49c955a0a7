/*
 * Camera state: position, look-at point and up direction as Vector3, an optional Quaternion, and
 * nullable pitch, yaw, projection type, field of view and ortho size.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Camera
    {
        public Vector3 Position { get; set; }
        public Vector3 LookAt { get; set; }
        public Vector3 UpDirection { get; set; }
        public Quaternion Quaternion { get; set; }
        public double? Pitch { get; set; }
        public double? Yaw { get; set; }
        public ProjectionType? ProjectionType { get; set; }
        public double? FieldOfView { get; set; }
        public double? OrthoSize { get; set; }
    }
}
