/*
 * Two-component vector of doubles, X and Y.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class Vector2
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
