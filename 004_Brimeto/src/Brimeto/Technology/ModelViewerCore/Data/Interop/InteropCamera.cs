/*
 * Maps between world coordinates and 2D view coordinates for a perspective or orthographic camera.
 * A factory method fixes the mode, the frame (location, direction, up) and either a view angle or
 * a scale. WorldToView projects a point and ViewToWorld casts a ray back; both put the view centre
 * at half the view size with y growing downward, so each undoes the other.
 */
using System;
using Tekla.Common.Geometry;

#nullable disable

namespace Brimeto.Technology.ModelViewerCore.Data.Interop
{
    public class InteropCamera
    {
        private bool isPerspective;
        private Vector3 _location;
        private UnitVector3 _direction;
        private UnitVector3 _upVector;
        private Vector2 _perspectiveViewSize;
        private Angle _perspectiveViewAngle;
        /// <summary>
        /// World units per view unit in orthographic mode; a zero scale makes WorldToView divide by
        /// zero.
        /// </summary>
        private double _orthogonalViewScale;

        public static InteropCamera FromPerspective(
          Vector3 location,
          UnitVector3 direction,
          UnitVector3 upVector,
          Vector2 viewSize,
          Angle viewAngle)
        {
            return new InteropCamera()
            {
                isPerspective = true,
                _location = location,
                _direction = direction,
                _upVector = upVector,
                _perspectiveViewSize = viewSize,
                _perspectiveViewAngle = viewAngle
            };
        }

        public static InteropCamera FromOrthogonal(
          Vector3 location,
          UnitVector3 direction,
          UnitVector3 upVector,
          double viewScale)
        {
            return new InteropCamera()
            {
                isPerspective = false,
                _location = location,
                _direction = direction,
                _upVector = upVector,
                _orthogonalViewScale = viewScale
            };
        }

        public Vector2 WorldToView(Vector3 worldPosition, Vector2 viewSize)
        {
            UnitVector3 unitVector3 = _direction.UnitCross(_upVector);
            if (isPerspective)
            {
                // Focal length in view units, taken across the larger view side (X on a tie): an
                // 800 by 600 view at 90 degrees gives 400 / tan 45 = 400.
                double num1 = viewSize.Y > viewSize.X ? viewSize.Y * 0.5 / Math.Tan(_perspectiveViewAngle.Radians * 0.5) : viewSize.X * 0.5 / Math.Tan(_perspectiveViewAngle.Radians * 0.5);
                Vector3 vector3 = worldPosition - _location;
                double num2 = vector3.Dot(_direction);
                double num3 = -vector3.Dot(_upVector);
                double num4 = vector3.Dot(unitVector3);
                Vector2 vector2_1 = new Vector2(num4, num3);
                Vector2 vector2_2 = viewSize / 2.0;
                // Perspective divide, then centring: a point at depth 10 and 5 units right gives x
                // = 5*400/10 + 400 = 600 and y = 300. Zero depth yields infinity or NaN.
                return vector2_1 * num1 / num2 + vector2_2;
            }
            Vector3 vector3_1 = worldPosition - _location;
            double num5 = viewSize.Y * 0.5;
            // Up offsets are subtracted because view y grows downward: height 600, scale 0.5 and 5
            // units up give 300 - 10 = 290.
            double y = num5 - vector3_1.Dot(_upVector) / _orthogonalViewScale;
            double num6 = vector3_1.Dot(unitVector3) / _orthogonalViewScale;
            Vector2 vector2 = new Vector2(viewSize.X * 0.5 + num6, y);
            GC.KeepAlive(this);
            return vector2;
        }

        public Ray3 ViewToWorld(Vector2 viewPosition, Vector2 viewSize)
        {
            UnitVector3 unitVector3 = _direction.UnitCross(_upVector);
            if (isPerspective)
            {
                double num1 = viewSize.Y > viewSize.X ? viewSize.Y * 0.5 / Math.Tan(_perspectiveViewAngle.Radians * 0.5) : viewSize.X * 0.5 / Math.Tan(_perspectiveViewAngle.Radians * 0.5);
                double num2 = viewSize.X * 0.5;
                double num3 = viewPosition.X - num2;
                double num4 = viewSize.Y * 0.5;
                double num5 = -(viewPosition.Y - num4);
                Vector3 vector3_1 = _upVector * num5;
                Vector3 vector3_2 = unitVector3 * num3;
                // Ray from the camera through the pixel. In the example, pixel (600, 300) gives
                // direction*400 + right*200, normalized, which passes through the point that
                // WorldToView projected there.
                return new Ray3(_location, (_direction * num1 + vector3_2 + vector3_1).GetNormalized());
            }
            Vector2 vector2 = viewSize / 2.0;
            Vector2 vector = viewPosition - vector2;
            Vector3 vector3_3 = _upVector * vector.Y;
            // Orthographic inverse: offset (20, -10) at scale 0.5 gives right*10 + up*5 from the
            // location, and the ray runs along the view direction.
            Vector3 vector3_4 = (unitVector3 * vector.X - vector3_3) * _orthogonalViewScale;
            Vector3 position = _location + vector3_4;
            Ray3 ray3 = new Ray3(position, _direction);
            GC.KeepAlive(this);
            return ray3;
        }
    }
}
