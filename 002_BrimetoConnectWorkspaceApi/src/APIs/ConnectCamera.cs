/*
 * Camera described by a target point, up vector, distance, pitch and yaw, all nullable, plus an
 * optional projection type.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class ConnectCamera
    {
        public double? TargetX { get; set; }
        public double? TargetY { get; set; }
        public double? TargetZ { get; set; }
        public double? UpX { get; set; }
        public double? UpY { get; set; }
        public double? UpZ { get; set; }
        public double? Distance { get; set; }
        public double? Pitch { get; set; }
        public double? Yaw { get; set; }
        public ProjectionType? ProjectionType { get; set; }
        /// <summary>
        /// ViewAngle and ViewScale are plain doubles rather than nullable ones, so they read as 0
        /// when never set.
        /// </summary>
        public double ViewAngle { get; set; }
        public double ViewScale { get; set; }
    }
}
