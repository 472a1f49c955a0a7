using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Update;

/// <summary>
/// The check against the plugin's own update manifest. The manifest is read over HTTPS, the version is
/// compared with the installed one, and the result leaves as an <see cref="UpdateCheckResult"/>.
///
/// This service never downloads or runs the installer; it only reports the download link from the manifest.
/// </summary>
public sealed class ManifestUpdateService : IUpdateService
{
    /// <summary>A manifest larger than 64 KiB is not read.</summary>
    internal const int MaxDescriptionBytes = 65_536;

    /// <summary>The product name sent as the User-Agent of the check.</summary>
    internal const string UserAgentProduct = "TrimbleValnoTecImporterForRevit";

    /// <summary>
    /// The whole check, from its start to the last byte of the manifest. The request must never wait
    /// indefinitely: past this bound the address counts as unreachable.
    /// </summary>
    internal static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(6);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly Uri? _manifestUri;
    private readonly TimeSpan _checkTimeout;

    public ManifestUpdateService(HttpClient httpClient, string? manifestUrl, TimeSpan? checkTimeout = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _manifestUri = ParseManifestUri(manifestUrl);
        _checkTimeout = checkTimeout ?? CheckTimeout;
    }

    /// <summary>false if there is no valid address, and then no request leaves at all.</summary>
    public bool IsEnabled => _manifestUri is not null;

    public async Task<UpdateCheckResult> CheckAsync(Version installedVersion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(installedVersion);

        // Without an address the status stays unknown.
        if (_manifestUri is null)
        {
            return new UpdateCheckResult { Status = UpdateStatus.Unknown, InstalledVersion = installedVersion };
        }

        // Linked to the caller's token, so either a caller cancel or the timeout stops the
        // request; it is disposed in the finally below.
        CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The timeout counts from the start of the check, not from the send.
            timeout.CancelAfter(_checkTimeout);
            UpdateCheckResult result;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, _manifestUri);
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue(UserAgentProduct, null));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // ResponseHeadersRead, so the status is seen before the body is buffered.
                using HttpResponseMessage response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    result = Failed(installedVersion, "http_error");
                    Log.Info($"[UPDATE] The update description request returned HTTP {(int)response.StatusCode}.");
                }
                else
                {
                    string? manifestText = await ReadLimitedAsync(response.Content, timeout.Token).ConfigureAwait(false);
                    if (manifestText is null)
                    {
                        result = Failed(installedVersion, "parse_error");
                        Log.Info($"[UPDATE] The update description is larger than {MaxDescriptionBytes} bytes; it was not read.");
                    }
                    else
                    {
                        result = Evaluate(manifestText, installedVersion);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancel by the caller is not a timeout; it is passed on.
                throw;
            }
            catch (OperationCanceledException)
            {
                result = Failed(installedVersion, "timeout");
                Log.Info($"[UPDATE] The update description request timed out after {_checkTimeout.TotalSeconds:0.##} s.");
            }
            catch (HttpRequestException exception)
            {
                result = Failed(installedVersion, "offline");
                Log.Info("[UPDATE] The update description could not be reached: " + exception.Message);
            }
            catch (IOException exception)
            {
                result = Failed(installedVersion, "offline");
                Log.Info("[UPDATE] The update description could not be read: " + exception.Message);
            }

            // Every path that does not throw logs exactly one summary line; "-" stands for a
            // missing latest version or reason.
            Log.Info($"[UPDATE] Check finished: status={result.Status.ToAnalyticsValue()}, installed={installedVersion}, latest={result.LatestVersion?.ToString() ?? "-"}, reason={result.FailureReason ?? "-"}.");
            return result;
        }
        finally
        {
            timeout.Dispose();
        }
    }

    /// <summary>Reads the manifest, at most <see cref="MaxDescriptionBytes"/>. Null if the document is larger than that.</summary>
    private static async Task<string?> ReadLimitedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[8 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before the write, so the buffer never holds more than 64 KiB; one byte over
            // returns null. With 8 KiB chunks, 65,536 bytes pass and 65,537 do not.
            if (buffer.Length + read > MaxDescriptionBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        // GetBuffer returns the whole backing array, which can be longer than the data, so the
        // span is cut to Length.
        ReadOnlySpan<byte> bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        // A leading UTF-8 byte order mark would make the JSON parser fail, so it is dropped before
        // decoding.
        if (bytes.StartsWith(System.Text.Encoding.UTF8.Preamble))
        {
            bytes = bytes[System.Text.Encoding.UTF8.Preamble.Length..];
        }

        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>The pure part of the check.</summary>
    internal static UpdateCheckResult Evaluate(string json, Version installedVersion)
    {
        Manifest? manifest;
        try
        {
            // A JSON literal null deserializes to a null manifest without throwing; the check
            // below treats that as a parse error.
            manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return Failed(installedVersion, "parse_error");
        }

        // A missing version and an unparseable one fail the same way; a missing download link only
        // matters once a newer version is found.
        if (manifest?.Version is null || !Version.TryParse(manifest.Version, out Version? latest))
        {
            // An odd document counts as an update check failure.
            return Failed(installedVersion, "parse_error");
        }

        Version normalizedLatest = Normalize(latest);
        // An equal or older manifest version is up to date, even when its download link is missing
        // or insecure.
        if (normalizedLatest <= Normalize(installedVersion))
        {
            return new UpdateCheckResult { Status = UpdateStatus.UpToDate, InstalledVersion = installedVersion, LatestVersion = normalizedLatest };
        }

        if (!TryGetSecureDownloadUrl(manifest.DownloadUrl, out Uri? downloadUri))
        {
            // A newer version without a secure download link counts as a failure.
            return Failed(installedVersion, "parse_error", normalizedLatest);
        }

        return new UpdateCheckResult
        {
            Status = UpdateStatus.UpdateAvailable,
            InstalledVersion = installedVersion,
            LatestVersion = normalizedLatest,
            DownloadUrl = downloadUri,
        };
    }

    /// <summary>A failed check with its reason.</summary>
    private static UpdateCheckResult Failed(Version installedVersion, string reason, Version? latest = null) =>
        new()
        {
            Status = UpdateStatus.CheckFailed,
            InstalledVersion = installedVersion,
            LatestVersion = latest,
            FailureReason = reason,
        };

    /// <summary>4-part normalization: 1.25.0 must equal 1.25.0.0.</summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>HTTPS and no user info in the address.</summary>
    private static bool TryGetSecureDownloadUrl(string? text, [NotNullWhen(true)] out Uri? url)
    {
        if (Uri.TryCreate(text, UriKind.Absolute, out Uri? parsed)
            && parsed.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(parsed.UserInfo))
        {
            url = parsed;
            return true;
        }

        url = null;
        return false;
    }

    /// <summary>https only, except a local address on this machine for a local test.</summary>
    private static Uri? ParseManifestUri(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            return uri;
        }

        Log.Warning("[UPDATE] The configured update address is not an https address (or http on this machine); the update check is off.");
        return null;
    }

    /// <summary>The manifest's fields; everything else in the document is ignored.</summary>
    private sealed class Manifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }
    }
}
