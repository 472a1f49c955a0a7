using System;
using System.IO;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

/// <summary>
/// Removal of intermediate files.
/// </summary>
public static class TemporaryFiles
{
    /// <summary>
    /// Deletes <paramref name="path"/>, downgrading an I/O or access refusal to a warning.
    /// No-op for null or empty paths.
    /// </summary>
    public static void DeleteFileQuietly(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // The Exists check makes an already missing file a no-op rather than a logged warning.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Log.Warning("Could not delete the temporary file '" + path + "': " + ex.Message);
        }
    }
}
