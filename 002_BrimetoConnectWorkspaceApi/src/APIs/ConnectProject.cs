/*
 * Project record: Id, Name and Location strings, plus a ProjectAddress and CRS; ProjectCreated
 * extends it.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ConnectProject
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public string Location { get; set; }
        public ProjectAddress Address { get; set; }
        public CRS Crs { get; set; }
    }
}
