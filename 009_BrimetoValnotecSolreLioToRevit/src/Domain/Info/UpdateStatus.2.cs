namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

/// <summary>
/// State of the update check shown to the user.
/// </summary>
public enum UpdateStatus
{
  Unknown,
  Checking,
  UpToDate,
  UpdateAvailable,
  CheckFailed,
}
