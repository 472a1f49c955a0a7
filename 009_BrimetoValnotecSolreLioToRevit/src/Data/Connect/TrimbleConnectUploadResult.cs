namespace Brimeto.Valnotec.SolreLioToRevit.Data.Connect;

/// <summary>
/// Result of a successful Trimble Connect file upload. Identifies the file for subsequent operations.
/// </summary>
/// <param name="FileId">Unique identifier of the file in Trimble Connect.</param>
/// <param name="VersionId">Identifier of the uploaded version.</param>
/// <param name="Name">File name that was used for the upload (e.g. for display).</param>
public sealed record TrimbleConnectUploadResult(
    string FileId,
    string VersionId,
    string Name);
