// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001 and 009); not the library itself.
using Tekla.Common.Geometry;

namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>The viewer camera: where it stands, where it looks and which way is up.</summary>
    public class Camera
    {
        public Camera()
        {
        }

        public Camera(Camera other)
        {
            CopyFrom(other);
        }

        public Vector3 Location { get; set; } = Vector3.Zero;

        public UnitVector3 Direction { get; set; } = new UnitVector3(0, 0, -1);

        public UnitVector3 Up { get; set; } = UnitVector3.UnitY;

        public void CopyFrom(Camera other)
        {
            Location = other.Location;
            Direction = other.Direction;
            Up = other.Up;
        }
    }
}
