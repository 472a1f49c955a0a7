namespace Brimeto.Valnotec.SolreLioToRevit.Data.Connect;

using System.Threading.Tasks;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Brimeto.Connect.Client;

/// <summary>
/// Provides authorization for Trimble Connect API requests using an access token.
/// Adds the token as a Bearer Authorization header on each request.
/// </summary>
public sealed class TrimbleConnectAccessTokenCredentialsProvider : ICredentialsProvider
{
    /// <summary>
    /// This delegate is invoked on every authorization, never cached, so each request picks up
    /// whatever token is current at that moment.
    /// </summary>
    private Func<Task<string?>> m_getAccessTokenAsync;

    /// <summary>
    /// Initializes a new instance with a delegate that returns the current access token.
    /// </summary>
    /// <param name="getAccessTokenAsync">Delegate that asynchronously returns the access token, or null/empty if unavailable.</param>
    public TrimbleConnectAccessTokenCredentialsProvider(Func<Task<string?>> getAccessTokenAsync)
    {
        m_getAccessTokenAsync = getAccessTokenAsync;
    }

    /// <summary>
    /// Sets the Authorization header on the request to "Bearer {token}" using the access token from the configured delegate.
    /// Throws if the request is null or the access token is null/empty.
    /// </summary>
    /// <param name="request">The HTTP request to modify.</param>
    /// <exception cref="ArgumentNullException">Thrown when request is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the access token is null or empty.</exception>
    public async Task AuthorizeAsync(HttpRequestMessage request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Any existing Authorization header is replaced, so a retried request carries the fresh
        // token rather than the stale one.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenOrThrowAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// Called when a response is received; reapplies authorization to the request if present.
    /// </summary>
    /// <param name="request">The request that received the response, or null.</param>
    /// <param name="response">The HTTP response.</param>
    /// <returns>The authorization task, or a completed task when there is no request.</returns>
    public Task InvalidateAndAuthorizeAsync(HttpRequestMessage? request, HttpResponseMessage response)
    {
        // A null request cannot be re-signed, so the response is ignored and a completed task is
        // returned instead of throwing.
        if (request != null)
        {
            // Re-running the delegate is what lets a refreshed token reach the request when it is
            // authorized again.
            return this.AuthorizeAsync(request);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the access token via the configured delegate; throws if unavailable (e.g. not signed in).
    /// </summary>
    /// <returns>The access token string.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the delegate returns null or empty.</exception>
    private async Task<string> GetAccessTokenOrThrowAsync()
    {
        var token = await m_getAccessTokenAsync().ConfigureAwait(false);
        // Whitespace-only tokens are rejected too, since the header "Bearer " followed by blanks
        // would be unusable.
        if (string.IsNullOrWhiteSpace(token))
        {
            // This exception propagates out of AuthorizeAsync, so callers must handle a signed-out
            // state rather than send the request without authorization.
            throw new InvalidOperationException("Not signed in or access token unavailable.");
        }
        return token;
    }
}
