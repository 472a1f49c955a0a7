/*
 * Four settable strings for a user's id, names and email, null until set.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class User
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }
}
