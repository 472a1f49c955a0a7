namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

/// <summary>Result of comparing the installed version with the latest advertised one.</summary>
public enum UpdateStatus
{
    /// <summary>No check has completed yet.</summary>
    Unknown = 0,

    /// <summary>The installed build is the latest advertised release.</summary>
    UpToDate = 1,

    /// <summary>A newer release is advertised.</summary>
    UpdateAvailable = 2,

    /// <summary>The last attempt failed.</summary>
    CheckFailed = 3,

    /// <summary>A check is running.</summary>
    Checking = 4,
}

/// <summary>
/// Kept apart from the enum names so renaming a member does not change the logged values.
/// </summary>
public static class UpdateStatusExtensions
{
    /// <summary>The value logged for the update-check event.</summary>
    public static string ToAnalyticsValue(this UpdateStatus status) => status switch
    {
        UpdateStatus.UpToDate => "up_to_date",
        UpdateStatus.UpdateAvailable => "update_available",
        UpdateStatus.CheckFailed => "check_failed",
        _ => "unknown",
    };
}
