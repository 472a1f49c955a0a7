using System.IO;
using Newtonsoft.Json;
using Brimeto.Connect.Client;
using Brimeto.Connect.Client.Common;
using Brimeto.Connect.Client.Models;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Connect;

/// <summary>
/// Downloads files from and uploads publish packages to Trimble Connect projects, using the
/// access token supplied by the caller.
/// </summary>
public static class TrimbleConnectService
{
	private const string SolreLioFormat = "TRB";
	private const string DefaultContentType = "application/octet-stream";
	private const int DefaultTransferBufferSize = 81920;

	private static readonly string s_connectImportRoot = Path.Combine(
		Path.GetTempPath(),
		"TrimbleValnoTecRevit",
		"connect-import");

	/// <summary>
	/// Downloads a Trimble Connect-hosted file in SolreLio format to a local temp folder so it can be
	/// loaded like any other SolreLio file. Names the file from <paramref name="fileName"/>, falling
	/// back to a generated name so the result still ends in .trb.
	/// </summary>
	public static Task<string> DownloadTrbToTempFileAsync(
		Func<Task<string?>> getAccessTokenAsync,
		string projectId,
		string? projectLocation,
		string fileId,
		string? fileVersionId,
		string? fileName,
		CancellationToken cancellationToken = default)
	{
		return DownloadToTempFileAsync(
			getAccessTokenAsync,
			projectId,
			projectLocation,
			fileId,
			fileVersionId,
			ResolveTrbLocalFileName(fileName),
			SolreLioFormat,
			cancellationToken);
	}

	/// <summary>
	/// Downloads a Trimble Connect-hosted file in its native format to a local temp folder.
	/// </summary>
	public static Task<string> DownloadNativeToTempFileAsync(
		Func<Task<string?>> getAccessTokenAsync,
		string projectId,
		string? projectLocation,
		string fileId,
		string? fileVersionId,
		string? fileName,
		CancellationToken cancellationToken = default)
	{
		return DownloadToTempFileAsync(
			getAccessTokenAsync,
			projectId,
			projectLocation,
			fileId,
			fileVersionId,
			ResolveNativeLocalFileName(fileName),
			null,
			cancellationToken);
	}

	private static async Task<string> DownloadToTempFileAsync(
		Func<Task<string?>> getAccessTokenAsync,
		string projectId,
		string? projectLocation,
		string fileId,
		string? fileVersionId,
		string localFileName,
		string? format,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(fileId))
		{
			throw new ArgumentException("File identifier is required.", nameof(fileId));
		}

		// Each download gets its own Guid-named folder under the import root, so two files with
		// the same name never collide and DeleteDownload can remove the folder once it is empty.
		// IsDownloadFolder relies on this exact one-level layout.
		var projectFolder = Path.Combine(s_connectImportRoot, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(projectFolder);

		var localPath = Path.Combine(projectFolder, localFileName);
		try
		{
			using var client = await CreateInitializedClientAsync(getAccessTokenAsync, cancellationToken)
				.ConfigureAwait(false);
			var projectClient = await ResolveProjectClientAsync(client, projectId, projectLocation, cancellationToken)
				.ConfigureAwait(false);

			await projectClient.Files.DownloadToFileAsync(
				localPath,
				FileMode.Create,
				fileId,
				string.IsNullOrWhiteSpace(fileVersionId) ? null : fileVersionId,
				format,
				null,
				cancellationToken).ConfigureAwait(false);

			return localPath;
		}
		catch
		{
			// Any failure, including cancellation, removes the whole per-download folder so a
			// partial file is never left behind; the original exception is rethrown unchanged.
			TryDeleteDirectoryQuietly(projectFolder);
			throw;
		}
	}

	/// <summary>
	/// Uploads the Revit file together with its SolreLio file as one package to the selected
	/// Trimble Connect folder, or to the project's root folder when none is selected.
	/// </summary>
	public static async Task<TrimbleConnectUploadResult> UploadPackageToProjectAsync(
		Func<Task<string?>> getAccessTokenAsync,
		string projectId,
		string? projectLocation,
		string? folderId,
		string sourceRvtFilePath,
		string trbFilePath,
		CancellationToken cancellationToken = default)
	{
		if (!File.Exists(sourceRvtFilePath))
		{
			throw new FileNotFoundException("Local Revit publish file does not exist.", sourceRvtFilePath);
		}

		if (!File.Exists(trbFilePath))
		{
			throw new FileNotFoundException("Local SolreLio publish file does not exist.", trbFilePath);
		}

		using var client = await CreateInitializedClientAsync(getAccessTokenAsync, cancellationToken)
			.ConfigureAwait(false);
		var projectContext = await ResolveProjectContextAsync(
				client,
				projectId,
				projectLocation,
				cancellationToken)
			.ConfigureAwait(false);

		var targetFolderId = await ResolveUploadFolderIdAsync(projectContext, folderId, cancellationToken)
			.ConfigureAwait(false);
		// Both streams are opened after the client and target folder are resolved, so a failure in
		// those steps leaves no file handles open.
		var requests = CreatePackageUploadRequests(sourceRvtFilePath, trbFilePath);
		try
		{
			var response = await projectContext.ProjectClient.Files.UploadPackageAsync(
				targetFolderId,
				requests,
				null,
				DefaultTransferBufferSize,
				cancellationToken,
				false).ConfigureAwait(false);

			return new TrimbleConnectUploadResult(
				response.FileId ?? string.Empty,
				response.VersionId ?? string.Empty,
				string.IsNullOrWhiteSpace(response.Name)
					? Path.GetFileName(sourceRvtFilePath)
					: response.Name);
		}
		finally
		{
			// The requests own open file streams, so they are disposed whether the upload
			// succeeds, fails or is cancelled.
			foreach (var request in requests)
			{
				request.Dispose();
			}
		}
	}

	/// <summary>
	/// Builds the package upload pair: native Revit first, SolreLio second.
	/// Both requests reference distinct open file handles.
	/// </summary>
	public static FileUploadRequest[] CreatePackageUploadRequests(string sourceRvtFilePath, string trbFilePath)
	{
		// The second request carries the SolreLio format marker. The first request is the native
		// Revit file and takes no format.
		var trbRequest = CreateSharedReadUploadRequest(trbFilePath);
		trbRequest.Format = SolreLioFormat;
		return new[]
		{
			CreateSharedReadUploadRequest(sourceRvtFilePath),
			trbRequest
		};
	}

	private static FileUploadRequest CreateSharedReadUploadRequest(string path)
	{
		// Sharing read, write and delete means the upload does not block other handles on the same
		// file, and those handles do not block the upload.
		var stream = new FileStream(
			path,
			FileMode.Open,
			FileAccess.Read,
			FileShare.Read | FileShare.Write | FileShare.Delete);
		return new FileUploadRequest
		{
			Name = Path.GetFileName(path),
			ContentType = DefaultContentType,
			Stream = stream,
			Size = stream.Length
		};
	}

	/// <summary>
	/// Builds a safe local .trb filename from a (possibly nested) Trimble Connect file name.
	/// </summary>
	public static string ResolveTrbLocalFileName(string? fileName)
	{
		// Only the last path segment is kept, so a nested name such as "a/b/model.skp" becomes
		// "model.skp". Repeated ".trb" suffixes are collapsed before the extension checks, e.g.
		// "model.trb.trb.trb" becomes "model.trb".
		fileName = NormalizeDuplicateTrbSuffix(Path.GetFileName(fileName?.Trim() ?? string.Empty));
		if (string.IsNullOrWhiteSpace(fileName))
		{
			return $"{Guid.NewGuid():N}.trb";
		}

		if (fileName.EndsWith(".trb", StringComparison.OrdinalIgnoreCase))
		{
			return fileName;
		}

		// A ValnoTec name swaps its extension, so "house.skp" becomes "house.trb"; any other
		// extension is kept and ".trb" is appended, so "house.ifc" becomes "house.ifc.trb".
		if (fileName.EndsWith(".skp", StringComparison.OrdinalIgnoreCase))
		{
			return Path.GetFileNameWithoutExtension(fileName) + ".trb";
		}

		return fileName + ".trb";
	}

	internal static string ResolveNativeLocalFileName(string? fileName)
	{
		// Unlike the SolreLio name, the native name keeps whatever extension it has; only an empty
		// or whitespace name falls back to a generated ".skp" name.
		var nativeFileName = Path.GetFileName(fileName?.Trim() ?? string.Empty);
		return string.IsNullOrWhiteSpace(nativeFileName)
			? $"{Guid.NewGuid():N}.skp"
			: nativeFileName;
	}

	/// <summary>
	/// Repairs an accidentally doubled .trb suffix in a Trimble Connect filename.
	/// </summary>
	private static string NormalizeDuplicateTrbSuffix(string fileName)
	{
		var normalized = fileName.Trim();
		// The length check keeps the slice below from reaching before the start of the string. The
		// loop stops once a single ".trb" remains.
		while (normalized.Length >= ".trb.trb".Length &&
		       normalized.EndsWith(".trb.trb", StringComparison.OrdinalIgnoreCase))
		{
			normalized = normalized[..^".trb".Length];
		}

		return normalized;
	}

	public static async Task<IReadOnlyList<ConnectLicenseSummary>> GetUserLicensesAsync(
		Func<Task<string?>> getAccessTokenAsync,
		CancellationToken cancellationToken = default)
	{
		using var client = await CreateInitializedClientAsync(getAccessTokenAsync, cancellationToken)
			.ConfigureAwait(false);

		var licenses = (await client.GetLicensesAsync(cancellationToken).ConfigureAwait(false))
			?? Enumerable.Empty<License>();

		var result = licenses
			.Select(license => new ConnectLicenseSummary(
				license.Identifier,
				license.Name,
				license.Accounts?
					.Where(account => !string.IsNullOrWhiteSpace(account.AccountId))
					.Select(account => account.AccountId)
					.ToList() ?? new List<string>()))
			.ToList();

		// The logged count is after de-duplication across licenses, so it can be smaller than the
		// sum of the per-license lists.
		Log.Info($"Resolved {AccountIdsOf(result).Count} Connect account(s) for the signed-in user.");
		return result;
	}

	/// <summary>
	/// All non-empty account identifiers from licenses, de-duplicated in order of appearance.
	/// </summary>
	internal static IReadOnlyList<string> AccountIdsOf(IEnumerable<ConnectLicenseSummary> licenses)
	{
		return licenses
			.SelectMany(license => license.AccountIds)
			.Where(accountId => !string.IsNullOrWhiteSpace(accountId))
			.Distinct()
			.ToList();
	}

	private static async Task<TrimbleConnectClient> CreateInitializedClientAsync(
		Func<Task<string?>> getAccessTokenAsync,
		CancellationToken cancellationToken)
	{
		// This is a static setting, so every client created in this process uses the same regions
		// endpoint.
		RegionsConfig.RegionsUri = new Uri("https://app.connect.trimble.com/tc/api/2.0/regions");

		var clientConfig = new TrimbleConnectClientConfig
		{
			ServiceURI = new Uri("https://app.connect.trimble.com/tc/api/2.0"),
			RetryConfig = new RetryConfig { MaxErrorRetry = 1 }
		};

		var credentialsProvider = new TrimbleConnectAccessTokenCredentialsProvider(getAccessTokenAsync);
		var client = new TrimbleConnectClient(clientConfig, credentialsProvider);
		// The user must be initialized before project or license calls are made on this client.
		await client.InitializeTrimbleConnectUserAsync(cancellationToken).ConfigureAwait(false);
		return client;
	}

	private static async Task<IProjectClient> ResolveProjectClientAsync(
		ITrimbleConnectClient client,
		string projectId,
		string? projectLocation,
		CancellationToken cancellationToken)
	{
		var projectContext = await ResolveProjectContextAsync(
				client,
				projectId,
				projectLocation,
				cancellationToken)
			.ConfigureAwait(false);
		return projectContext.ProjectClient;
	}

	private static async Task<ProjectContext> ResolveProjectContextAsync(
		ITrimbleConnectClient client,
		string projectId,
		string? projectLocation,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(projectId))
		{
			throw new ArgumentException("Project identifier is required.", nameof(projectId));
		}

		// When a location is known, the project is built directly and no list call is needed.
		// Otherwise the user's projects are searched and the id must match exactly, including
		// case.
		var project = string.IsNullOrWhiteSpace(projectLocation)
			? await FindProjectAsync(client, projectId, cancellationToken).ConfigureAwait(false)
			: new Project { Identifier = projectId, Location = projectLocation };

		var projectClient = await client.GetProjectClientAsync(project, cancellationToken).ConfigureAwait(false);
		return new ProjectContext(projectClient, project);
	}

	private static async Task<Project> FindProjectAsync(
		ITrimbleConnectClient client,
		string projectId,
		CancellationToken cancellationToken)
	{
		var projects = await client.GetProjectsAsync(cancellationToken).ConfigureAwait(false);
		var project = projects.FirstOrDefault(p => string.Equals(
			p.Identifier,
			projectId,
			StringComparison.Ordinal));

		if (project is null)
		{
			throw new InvalidOperationException(
				"Selected Trimble Connect project was not found for the signed-in user.");
		}

		return project;
	}

	private static async Task<string> ResolveUploadFolderIdAsync(
		ProjectContext projectContext,
		string? folderId,
		CancellationToken cancellationToken)
	{
		// A caller-supplied folder id is used as is, without checking that it exists.
		if (!string.IsNullOrWhiteSpace(folderId))
		{
			return folderId;
		}

		// The root folder id is read from the project object first. A project built from an id and
		// location alone has no root folder id, so the service is asked for it.
		var rootFolderId = projectContext.Project.RootFolderIdentifier;
		if (string.IsNullOrWhiteSpace(rootFolderId))
		{
			var project = await projectContext.ProjectClient.GetAsync(cancellationToken).ConfigureAwait(false);
			rootFolderId = project.RootFolderIdentifier;
		}

		if (string.IsNullOrWhiteSpace(rootFolderId))
		{
			throw new InvalidOperationException(
				"Could not resolve the Trimble Connect root folder for publish.");
		}

		return rootFolderId;
	}

	/// <summary>
	/// Deletes a temp file downloaded from Trimble Connect, then its per-download folder once it
	/// is empty. Failures degrade to leaving temp files behind rather than interrupting the caller.
	/// </summary>
	public static void DeleteDownload(string? filePath)
	{
		if (string.IsNullOrEmpty(filePath))
		{
			return;
		}

		TemporaryFiles.DeleteFileQuietly(filePath);

		try
		{
			var folder = Path.GetDirectoryName(filePath);
			if (folder != null &&
			    IsDownloadFolder(folder) &&
			    Directory.Exists(folder) &&
			    !Directory.EnumerateFileSystemEntries(folder).Any())
			{
				Directory.Delete(folder);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warning($"Could not delete the download folder of '{filePath}': {ex.Message}");
		}
	}

	/// <summary>
	/// True when <paramref name="folder"/> is a direct sub-folder of the shared import root
	/// (each download goes into its own Guid folder there).
	/// </summary>
	internal static bool IsDownloadFolder(string folder)
	{
		// Trailing separators are trimmed on both sides so "root\abc\" and "root\abc" compare the
		// same way. The comparison ignores case, as Windows paths do.
		var parent = Path.GetDirectoryName(Path.GetFullPath(folder)
			.TrimEnd(Path.DirectorySeparatorChar));
		return parent != null &&
		       string.Equals(parent, s_connectImportRoot.TrimEnd(Path.DirectorySeparatorChar),
			       StringComparison.OrdinalIgnoreCase);
	}

	private static void TryDeleteDirectoryQuietly(string dir)
	{
		try
		{
			if (Directory.Exists(dir))
			{
				Directory.Delete(dir, true);
			}
		}
		catch
		{
			// best-effort
		}
	}

	private sealed record ProjectContext(IProjectClient ProjectClient, Project Project);
}
