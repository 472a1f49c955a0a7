/*
 * Box given by Min and Max Vector3 corners, plus an IsBox3 flag.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{

    public class Box3
    {
        public bool IsBox3 { get; set; }
        public Vector3 Min { get; set; }
        public Vector3 Max { get; set; }
    }
}
