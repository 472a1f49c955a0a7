/*
 * Four doubles X, Y, Z and W, each 0 until set, with no normalisation.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Quaternion
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double W { get; set; }
    }
}
