namespace Brimeto.Valnotec.SolreLioToRevit.Infrastructure.Persistence;

using System.IO;
using Domain;

/// <summary>
/// Atomic-replace file writer. Write to a sibling <c>{path}.tmp</c>, then
/// <see cref="File.Move(string, string, bool)"/> with <c>overwrite = true</c> over the destination.
/// The move is atomic on the same volume (NTFS), so a crash mid-write leaves the original file
/// intact rather than producing a truncated hybrid. Temp file is deleted on move failure.
///
/// Synchronous behaviour mirrors <see cref="File.WriteAllText(string, string)"/>; use the async
/// variant on the persistence service's debounced save path so the UI thread never blocks on disk I/O.
/// </summary>
internal static class AtomicFile
{
	public static void WriteAllText(string path, string contents)
	{
		// Concurrent writers to the same path share this temp name.
		string temp = path + ".tmp";
		File.WriteAllText(temp, contents);
		Commit(temp, path);
	}

	public static async Task WriteAllTextAsync(string path, string contents)
	{
		string temp = path + ".tmp";
		await File.WriteAllTextAsync(temp, contents).ConfigureAwait(false);
		// Runs after the await on a thread-pool thread because of ConfigureAwait(false).
		Commit(temp, path);
	}

	private static void Commit(string temp, string path)
	{
		try
		{
			File.Move(temp, path, overwrite: true);
		}
		catch (Exception ex)
		{
			Log.Error($"[AtomicFile] Failed to replace '{path}'", ex);
			// Cleanup failure is logged but the original move exception is the one rethrown.
			try { File.Delete(temp); }
			catch (Exception cleanupEx) { Log.Error($"[AtomicFile] Cleaning up temp file '{temp}'", cleanupEx); }
			throw;
		}
	}
}
