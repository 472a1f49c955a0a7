namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Payload for the <c>import_finished</c> event.
    /// </summary>
    public record ImportFinished(
        string ImportId,
        ImportSource Source,
        HashedProjectId? TcProjectId,
        ImportOutcome Outcome,
        long DurationMs,
        int ElementsTotal,
        int ElementsSucceeded,
        int ElementsFailed,
        string ErrorType,
        string FailureStage,
        string ExceptionType,
        string ThrowSite,
        ImportHealth Health,
        IReadOnlyDictionary<string, int> FailedByKind,
        IReadOnlyDictionary<string, int> SucceededByKind,
        IReadOnlyList<FingerprintCount> TopFingerprints)
    {
    }
}
