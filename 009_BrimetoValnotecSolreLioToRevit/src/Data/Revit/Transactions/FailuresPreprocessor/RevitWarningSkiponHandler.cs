using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor
{
    /// <summary>
    /// The failures preprocessor for sketch edits that must not go through with a warning.
    /// </summary>
    /// <remarks>
    /// An error that <see cref="AutoResolvableFailures"/> knows is resolved with the resolution
    /// Revit offers. Any other warning or error sets <see cref="HasWarningsOccurred"/> and rolls
    /// the transaction back.
    /// </remarks>
    public class RevitWarningSkiponHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Set only when a warning or an error that cannot be resolved caused a rollback; it is
        /// never reset, so a reused instance keeps reporting true.
        /// </summary>
        public bool HasWarningsOccurred { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var failMessages = failuresAccessor.GetFailureMessages();
            var taken = false;

            foreach (var failure in failMessages)
            {
                var severity = failure.GetSeverity();

                // Known errors are resolved before the severity check below, so they do not cause
                // a rollback.
                if (severity == FailureSeverity.Error && AutoResolvableFailures.CanAutoResolve(failure))
                {
                    Log.Info($"Resolving a Revit error raised by a wall sketch edit: {failure.GetDescriptionText()} | id: {failure.GetFailureDefinitionId().Guid}");
                    failuresAccessor.ResolveFailure(failure);
                    taken = true;
                    continue;
                }

                if (severity == FailureSeverity.Warning || severity == FailureSeverity.Error)
                {
                    HasWarningsOccurred = true;
                    // The first warning or unknown error stops the loop and rolls back at once;
                    // fixes already made are rolled back with it.
                    return FailureProcessingResult.ProceedWithRollBack;
                }
            }

            // ProceedWithCommit asks Revit to run failure processing again after the resolutions
            // are applied; Continue leaves the rest to Revit's default handling.
            return taken
                ? FailureProcessingResult.ProceedWithCommit
                : FailureProcessingResult.Continue;
        }
    }
}
