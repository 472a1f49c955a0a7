/*
 * A User with one more settable string, Status, which nothing here checks.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ConnectUser : User
    {
        public string Status { get; set; }
    }
}
