/*
 * Token set passed to EmbedApi.SetTokens: access, share and refresh tokens plus a nullable
 * ExpiresIn stored as a long.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class EmbedSession
    {
        public string AccessToken { get; set; }
        public string ShareToken { get; set; }
        public string RefreshToken { get; set; }
        public long? ExpiresIn { get; set; }
    }
}
