/*
 * Three double coordinates, each 0 until set, in a mutable class.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Vector3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
