// Working replacement for the cloud file service client (Brimeto.Connect.Client), written from this project's callers;
// not the client itself. Its cloud is a folder on this machine (LocalCloud.Folder): each folder directly in it is a
// project, folders below are the project's folders, files are files. Folder and file ids are paths relative to the
// cloud folder ("P1", "P1/Models/house.rvt"). No version history is kept: a version id is the file's write time.
using System.Net.Http;
using Brimeto.Connect.Client.Common;
using Brimeto.Connect.Client.Models;

namespace Brimeto.Connect.Client
{
    /// <summary>The folder this replacement's cloud lives in (stand-in only, not the client's API).</summary>
    public static class LocalCloud
    {
        /// <summary>The environment variable naming the cloud folder; without it the folder is under the temp folder.</summary>
        public const string FolderVariable = "CONNECT_LOCAL_CLOUD";

        public static string Folder =>
            Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder
                ? folder
                : Path.Combine(Path.GetTempPath(), "ConnectClient", "LocalCloud");

        internal static string PathOf(string id) =>
            Path.GetFullPath(Path.Combine(Folder, id.Replace('/', Path.DirectorySeparatorChar)));

        internal static string IdOf(string path) =>
            Path.GetRelativePath(Folder, path).Replace(Path.DirectorySeparatorChar, '/');
    }

    public interface ICredentialsProvider
    {
        Task AuthorizeAsync(HttpRequestMessage request);
        Task InvalidateAndAuthorizeAsync(HttpRequestMessage request, HttpResponseMessage response);
    }

    public sealed class TrimbleConnectClientConfig
    {
        public Uri ServiceURI { get; set; }
        public RetryConfig RetryConfig { get; set; }
    }

    public interface ITrimbleConnectClient
    {
        Task<IEnumerable<Project>> GetProjectsAsync(CancellationToken cancellationToken);
        Task<IProjectClient> GetProjectClientAsync(Project project, CancellationToken cancellationToken);
    }

    public interface IProjectClient
    {
        IFilesClient Files { get; }
        Task<Project> GetAsync(CancellationToken cancellationToken);
    }

    public interface IFilesClient
    {
        Task DownloadToFileAsync(string localPath, FileMode mode, string fileId, string versionId, string format,
            IProgress<long> progress, CancellationToken cancellationToken);

        Task<FileUploadResponse> UploadPackageAsync(string folderId, IReadOnlyList<FileUploadRequest> files,
            IProgress<long> progress, int bufferSize, CancellationToken cancellationToken, bool option);
    }

    /// <summary>A client of the folder cloud. Every call needs the user initialized, which needs credentials.</summary>
    public sealed class TrimbleConnectClient : ITrimbleConnectClient, IDisposable
    {
        private readonly TrimbleConnectClientConfig _config;
        private readonly ICredentialsProvider _credentials;
        private bool _initialized;

        public TrimbleConnectClient(TrimbleConnectClientConfig config, ICredentialsProvider credentials)
        {
            _config = config;
            _credentials = credentials;
        }

        /// <summary>Signs the request of the current user; throws as the credentials do when nobody is signed in.</summary>
        public async Task InitializeTrimbleConnectUserAsync(CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _config.ServiceURI);
            await _credentials.AuthorizeAsync(request).ConfigureAwait(false);
            _initialized = true;
        }

        /// <summary>The folder cloud holds no licences.</summary>
        public Task<IEnumerable<License>> GetLicensesAsync(CancellationToken cancellationToken)
        {
            EnsureInitialized();
            return Task.FromResult(Enumerable.Empty<License>());
        }

        public Task<IEnumerable<Project>> GetProjectsAsync(CancellationToken cancellationToken)
        {
            EnsureInitialized();
            Directory.CreateDirectory(LocalCloud.Folder);
            IEnumerable<Project> projects = Directory.GetDirectories(LocalCloud.Folder)
                .Select(folder => ProjectClient.Describe(Path.GetFileName(folder)))
                .ToList();
            return Task.FromResult(projects);
        }

        public Task<IProjectClient> GetProjectClientAsync(Project project, CancellationToken cancellationToken)
        {
            EnsureInitialized();
            if (!Directory.Exists(LocalCloud.PathOf(project.Identifier)) || project.Identifier.Contains('/'))
                throw new InvalidOperationException($"Project '{project.Identifier}' does not exist.");
            return Task.FromResult<IProjectClient>(new ProjectClient(project.Identifier));
        }

        private void EnsureInitialized()
        {
            if (!_initialized)
                throw new InvalidOperationException("The user is not initialized.");
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ProjectClient : IProjectClient, IFilesClient
    {
        private readonly string _projectId;

        public ProjectClient(string projectId) => _projectId = projectId;

        public IFilesClient Files => this;

        internal static Project Describe(string projectId) =>
            new() { Identifier = projectId, Location = "local", RootFolderIdentifier = projectId };

        public Task<Project> GetAsync(CancellationToken cancellationToken) => Task.FromResult(Describe(_projectId));

        public async Task DownloadToFileAsync(string localPath, FileMode mode, string fileId, string versionId, string format,
            IProgress<long> progress, CancellationToken cancellationToken)
        {
            string path = PathInProject(fileId);
            // A format asks for the file's rendition in that format: the file itself, or the one beside it with that extension.
            if (format != null && !path.EndsWith("." + format, StringComparison.OrdinalIgnoreCase))
                path = Path.ChangeExtension(path, format.ToLowerInvariant());
            if (!File.Exists(path))
                throw new FileNotFoundException($"File '{fileId}' has no {format ?? "native"} file in the cloud.", path);

            await using var source = File.OpenRead(path);
            await using var target = new FileStream(localPath, mode, FileAccess.Write);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            progress?.Report(target.Length);
        }

        /// <summary>Writes the package's files into the folder; the answer names the first (native) file.</summary>
        public async Task<FileUploadResponse> UploadPackageAsync(string folderId, IReadOnlyList<FileUploadRequest> files,
            IProgress<long> progress, int bufferSize, CancellationToken cancellationToken, bool option)
        {
            string folder = PathInProject(folderId);
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException($"Folder '{folderId}' does not exist.");

            var written = new List<string>();
            foreach (var file in files)
            {
                string path = Path.Combine(folder, Path.GetFileName(file.Name));
                await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write))
                    await file.Stream.CopyToAsync(target, bufferSize, cancellationToken).ConfigureAwait(false);
                written.Add(path);
            }

            return new FileUploadResponse
            {
                FileId = LocalCloud.IdOf(written[0]),
                VersionId = File.GetLastWriteTimeUtc(written[0]).Ticks.ToString(),
                Name = Path.GetFileName(written[0]),
            };
        }

        /// <summary>An id names a place inside this project only.</summary>
        private string PathInProject(string id)
        {
            string project = LocalCloud.PathOf(_projectId);
            string path = LocalCloud.PathOf(id);
            if (path != project && !path.StartsWith(project + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidOperationException($"'{id}' is not in project '{_projectId}'.");
            return path;
        }
    }
}

namespace Brimeto.Connect.Client.Common
{
    public static class RegionsConfig
    {
        public static Uri RegionsUri { get; set; }
    }

    public sealed class RetryConfig
    {
        public int MaxErrorRetry { get; set; }
    }

    public sealed class License
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public List<LicenseAccount> Accounts { get; set; }
    }

    public sealed class LicenseAccount
    {
        public string AccountId { get; set; }
    }
}

namespace Brimeto.Connect.Client.Models
{
    public sealed class Project
    {
        public string Identifier { get; set; }
        public string Location { get; set; }
        public string RootFolderIdentifier { get; set; }
    }

    public sealed class FileUploadRequest : IDisposable
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string Format { get; set; }
        public long Size { get; set; }
        public FileStream Stream { get; set; }

        public void Dispose() => Stream?.Dispose();
    }

    public sealed class FileUploadResponse
    {
        public string FileId { get; set; }
        public string VersionId { get; set; }
        public string Name { get; set; }
    }
}
