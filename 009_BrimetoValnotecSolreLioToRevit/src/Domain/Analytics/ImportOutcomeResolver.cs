using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Maps the import pipeline's terminal state to an <see cref="ImportOutcome"/>.
    ///
    /// A run with an exception, an incomplete run or a run that left nothing in
    /// Revit is <see cref="ImportOutcome.Failed"/>; any other problem is treated
    /// as <see cref="ImportOutcome.Partial"/>.
    /// </summary>
    public static class ImportOutcomeResolver
    {
        /// <returns>The outcome and the <c>error_type</c> to attach to it.</returns>
        public static (ImportOutcome Outcome, string ErrorType) Resolve(
            Status status,
            bool anyObjectInRevit,
            bool runIncomplete,
            Exception? topException)
        {
            // Cancellation is checked first, so a cancelled run is reported as cancelled even if
            // it also threw or left nothing in Revit.
            if (status == Status.Cancelled)
                return (ImportOutcome.Cancelled, ImportErrorType.UserCancelled);

            // A successful run carries no error type; callers get null here despite the
            // non-nullable string.
            if (status == Status.Succeeded)
                return (ImportOutcome.Succeeded, null!);

            // The import reported a problem: an exception, an incomplete run or
            // an empty result is a failure; anything else is a partial import.
            if (topException is not null || runIncomplete || !anyObjectInRevit)
                return (ImportOutcome.Failed,
                        ImportFailureClassifier.MapErrorType(topException));

            // Reached only when the status is neither OK nor Cancelled, no exception was thrown,
            // the run completed and at least one object reached Revit.
            return (ImportOutcome.Partial, ImportErrorType.PartialImport);
        }

        /// <summary>Whether anything ended up in Revit.</summary>
        public static bool AnyObjectInRevit(int cleanElements, int incompleteObjects) =>
            cleanElements + incompleteObjects > 0;
    }
}
