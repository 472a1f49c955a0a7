namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// Everything the window shows that is known before it opens: the installed version, a
/// human readable build line, the license name, the log folder and the license detail.
/// </summary>
/// <param name="InstalledVersion">The assembly version.</param>
/// <param name="Build">A human readable build line.</param>
/// <param name="LicenseName">The product name the license belongs to.</param>
/// <param name="LogFolder">Where the import logs are written.</param>
/// <param name="LicenseDetail">Toolkit status, when the user has a license.</param>
public sealed record InfoWindowFacts(System.Version InstalledVersion, string Build, string LicenseName, string LogFolder, string? LicenseDetail = null);
