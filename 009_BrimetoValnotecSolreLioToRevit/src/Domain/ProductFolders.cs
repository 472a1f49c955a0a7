using System;
using System.IO;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

/// <summary>
/// Where the Revit import keeps its own files.
/// </summary>
public static class ProductFolders
{
    /// <summary>Folder name under %LOCALAPPDATA%\Temp.</summary>
    public const string ProductName = "Trimble ValnoTec for Revit";

    /// <summary>
    /// Resolved once per process; a changed environment after load is not picked up.
    /// </summary>
    private static readonly string s_localAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Per-user data folder.
    /// </summary>
    public static string UserDataFolder { get; } =
        Path.Combine(s_localAppData, "Temp", ProductName);

    /// <summary>Full path of a file directly inside <see cref="UserDataFolder"/>.</summary>
    public static string UserDataFile(string fileName) =>
        Path.Combine(UserDataFolder, fileName);
}
