/*
 * ConnectProject extended with a ProjectCreatedStatus value.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ProjectCreated : ConnectProject
    {
        public ProjectCreatedStatus Status { get; set; }
    }
}
