using Brimeto.Technology.ModelViewerCore.Data.Interop;
using Tekla.Common.Geometry;
using Xunit;

namespace Brimeto.Tests.Interop
{
    // The camera looks along +X with +Z up, so the view's right axis (direction x up) is -Y.
    public class InteropCameraTests
    {
        private static readonly Vector3 Location = new Vector3(1, 2, 3);
        private static readonly Vector2 ViewSize = new Vector2(800, 600);

        [Fact]
        public void Perspective_PointLandsOnItsPixel_AndTheRayOfThatPixelHitsIt()
        {
            // 800x600 at 90 degrees: focal length 400 pixels. The point is 10 ahead, 2 right, 1 up.
            var camera = InteropCamera.FromPerspective(Location, UnitVector3.UnitX, UnitVector3.UnitZ, ViewSize, Angle.FromDegrees(90));
            var point = Location + new Vector3(10, -2, 1);

            var pixel = camera.WorldToView(point, ViewSize);

            AssertNear(new Vector2(400 + 2 * 400 / 10.0, 300 - 1 * 400 / 10.0), pixel);
            AssertRayHits(camera.ViewToWorld(pixel, ViewSize), point);
        }

        [Fact]
        public void Orthogonal_PointLandsOnItsPixel_AndTheRayOfThatPixelHitsIt()
        {
            // 0.01 world units a pixel: 2 right is 200 pixels right of the centre, 1 up is 100 pixels above it.
            var camera = InteropCamera.FromOrthogonal(Location, UnitVector3.UnitX, UnitVector3.UnitZ, 0.01);
            var point = Location + new Vector3(5, -2, 1);

            var pixel = camera.WorldToView(point, ViewSize);

            AssertNear(new Vector2(600, 200), pixel);
            var ray = camera.ViewToWorld(pixel, ViewSize);
            AssertRayHits(ray, point);
            Assert.Equal(UnitVector3.UnitX, ray.Direction);
        }

        private static void AssertNear(Vector2 expected, Vector2 actual)
        {
            Assert.Equal(expected.X, actual.X, 9);
            Assert.Equal(expected.Y, actual.Y, 9);
        }

        private static void AssertRayHits(Ray3 ray, Vector3 point)
        {
            var toPoint = point - ray.Origin;
            Assert.True(toPoint.Dot(ray.Direction) > 0, "the point is behind the ray");
            Assert.Equal(0.0, toPoint.Cross(ray.Direction).Length, 9);
        }
    }
}
