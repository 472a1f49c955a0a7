namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// Color with channels 0-255 and alpha 0-1.
    /// </summary>
    public class ColorRGBA
    {
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public double? A { get; set; }
    }
}
