namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>The outcome value of the publish-finished event.</summary>
public static class PublishOutcome
{
    /// <summary>A cancellation wins over the success flag.</summary>
    public static string Resolve(bool cancelled, bool success) =>
        cancelled ? "cancelled" : success ? "succeeded" : "failed";
}
