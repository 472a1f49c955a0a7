namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>The outcome value of the 3D Warehouse download-finished event.</summary>
public static class WarehouseDownloadOutcome
{
    /// <summary>
    /// A download the user cancelled counts as cancelled even when it completed (the file is
    /// discarded); an interruption the user caused counts as cancelled, any other as failed.
    /// </summary>
    public static string Resolve(bool completed, bool cancelledByUser, bool interruptedByUser) =>
        cancelledByUser || (!completed && interruptedByUser) ? "cancelled"
        : completed ? "succeeded"
        : "failed";
}
