/*
 * Pair of strings, Name and Csib64, held by ConnectProject as its Crs.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class CRS
    {
        public string Csib64 { get; set; }
        public string Name { get; set; }
    }
}
