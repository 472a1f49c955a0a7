namespace Brimeto.Connect.WorkspaceApi.APIs
{
    /// <summary>
    /// Icon drawn at a 3D position. Id should be unique among icons so each can be addressed later.
    /// </summary>
    public class PointIcon
    {

        public int Id { get; set; } // Unique identifier for the icon

        public string IconPath { get; set; } // Path to the icon image, can be relative to current website or absolute URL

        public Vector3 Position { get; set; }

        /// <summary>
        /// Unset, this is zero rather than 36.
        /// </summary>
        public int Size { get; set; } // Pixel size of the icon, default is 36px

    }
}
