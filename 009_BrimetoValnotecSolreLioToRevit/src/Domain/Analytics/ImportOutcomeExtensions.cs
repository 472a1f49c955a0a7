/*
 * Turns an import outcome into a lowercase analytics string; any value outside the four named
 * cases, such as a cast integer, gives "unknown".
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class ImportOutcomeExtensions
{
    public static string ToAnalyticsValue(this ImportOutcome outcome) => outcome switch
    {
        ImportOutcome.Succeeded => "succeeded",
        ImportOutcome.Partial => "partial",
        ImportOutcome.Failed => "failed",
        ImportOutcome.Cancelled => "cancelled",
        _ => "unknown"
    };
}
