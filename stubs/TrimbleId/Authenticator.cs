// Plain stand-in for the sign-in SDK (Trimble.ID), written from this project's callers; not the SDK itself.
// No browser opens here: a sign-in signs in the user of this machine at once, and the session lives in memory.
using System.Text;
using System.Text.Json;

namespace Trimble.ID
{
    public enum OpenIdEndpointProvider
    {
        Production,
    }

    /// <summary>An access token and the moment it runs out.</summary>
    public sealed class AccessToken
    {
        public string Token { get; init; }
        public DateTimeOffset ExpiresOn { get; init; }
    }

    public interface ITokenProvider
    {
        /// <summary>The token of the signed-in session; throws when nobody is signed in.</summary>
        Task<AccessToken> RetrieveTokenAsync();
    }

    public sealed class UserInfo
    {
        public string Id { get; init; }
        public string Email { get; init; }
        public bool? EmailVerified { get; init; }
        public string GivenName { get; init; }
        public string FamilyName { get; init; }
    }

    public interface IAuthenticator
    {
        bool IsLoggedIn { get; }
        ITokenProvider TokenProvider { get; }
        Task<bool> Login(bool newWindow, int timeoutMilliseconds);
        Task<bool> Logout(bool singleSignOut);
        Task<UserInfo> GetUserInfo();
    }
}

namespace Trimble.ID.Desktop
{
    /// <summary>Where the SDK would keep its tokens; the stand-in keeps the session in memory.</summary>
    public sealed class IsolatedFileStorage
    {
        public IsolatedFileStorage(string fileName) => FileName = fileName;
        public string FileName { get; }
    }

    public sealed class EncryptedStorage
    {
        public EncryptedStorage(IsolatedFileStorage storage, byte[] salt)
        {
            Storage = storage;
            Salt = salt;
        }

        public IsolatedFileStorage Storage { get; }
        public byte[] Salt { get; }
    }

    public sealed class BrowserPreferences
    {
        public bool NewWindow { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }

    /// <summary>
    /// Signs in the user of this machine (no browser here). The token is shaped as a JWT whose payload
    /// names the user (<c>sub</c>) and the user's account (<c>account_id</c>); it is not signed.
    /// </summary>
    public sealed class LocalhostAuthenticator : IAuthenticator, ITokenProvider
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
        private AccessToken _token;

        public LocalhostAuthenticator(OpenIdEndpointProvider endpoint, string clientId, string[] scopes, object options)
        {
        }

        public LocalhostAuthenticator WithPersistentStorage(EncryptedStorage storage) => this;

        public LocalhostAuthenticator WithBrowserPreferences(BrowserPreferences preferences) => this;

        public bool IsLoggedIn => _token != null;

        public ITokenProvider TokenProvider => this;

        private static string UserId => Environment.UserName;

        public Task<bool> Login(bool newWindow, int timeoutMilliseconds)
        {
            var expires = DateTimeOffset.UtcNow + TokenLifetime;
            var payload = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["sub"] = UserId,
                ["account_id"] = "account-" + UserId,
                ["exp"] = expires.ToUnixTimeSeconds(),
            });
            _token = new AccessToken { Token = $"{Base64Url("{\"alg\":\"none\"}")}.{Base64Url(payload)}.", ExpiresOn = expires };
            return Task.FromResult(true);
        }

        public Task<bool> Logout(bool singleSignOut)
        {
            _token = null;
            return Task.FromResult(true);
        }

        public Task<AccessToken> RetrieveTokenAsync() =>
            _token != null ? Task.FromResult(_token) : Task.FromException<AccessToken>(new InvalidOperationException("Nobody is signed in."));

        public Task<UserInfo> GetUserInfo() =>
            Task.FromResult(_token == null ? null : new UserInfo { Id = UserId, Email = UserId + "@localhost", EmailVerified = false, GivenName = UserId });

        private static string Base64Url(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
