using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor
{
    /// <summary>
    /// Implementation of IFailuresPreprocessor that suppresses Revit warnings
    /// </summary>
    internal class RevitWarningSuppressionHandler : IFailuresPreprocessor
    {
        private readonly HashSet<FailureDefinitionId> _suppressedWarnings;
        private readonly bool _logSuppressedWarnings;
        private readonly bool _suppressAllWarnings;

        /// <summary>
        /// Initializes a new instance of the RevitWarningSuppressionHandler class
        /// </summary>
        /// <param name="logSuppressedWarnings">Whether to log suppressed warnings</param>
        /// <param name="suppressAllWarnings">Whether to suppress all warnings by default</param>
        public RevitWarningSuppressionHandler(bool logSuppressedWarnings = true, bool suppressAllWarnings = true)
        {
            _logSuppressedWarnings = logSuppressedWarnings;
            _suppressAllWarnings = suppressAllWarnings;
            _suppressedWarnings = [];
        }

        /// <summary>
        /// Processes failures and suppresses warnings while resolving errors
        /// </summary>
        /// <param name="failuresAccessor">Access to Revit failures</param>
        /// <returns>Processing result indicating whether to continue</returns>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var failMessages = failuresAccessor.GetFailureMessages();
            var hasResolvableErrors = false;

            foreach (var failure in failMessages)
            {
                var severity = failure.GetSeverity();

                // Handle warnings - suppress them completely
                if (severity == FailureSeverity.Warning)
                {
                    var failureType = failure.GetFailureDefinitionId();

                    if (ShouldSuppressWarning(failureType))
                    {
                        ImportDiagnostics.Current?.RecordSuppressedWarning(failure.GetDescriptionText());

                        if (_logSuppressedWarnings)
                        {
                            Log.Debug($"Suppressed warning: {failure.GetDescriptionText()}");
                        }

                        // Delete the warning to ensure no user visibility
                        failuresAccessor.DeleteWarning(failure);
                    }
                    else
                    {
                        // Log warnings that are not suppressed
                        ImportDiagnostics.Current?.RecordUnhandledWarning();
                        Log.Error($"Unhandled Revit warning: {failure.GetDescriptionText()}");
                    }
                }
                // Handle errors - resolve them when possible
                else if (severity == FailureSeverity.Error)
                {
                    if (AutoResolvableFailures.CanAutoResolve(failure))
                    {
                        // Take the resolution Revit offers instead of rolling back.
                        ImportDiagnostics.Current?.RecordAutoResolvedError();

                        if (_logSuppressedWarnings)
                        {
                            Log.Debug($"Resolving Revit error: {failure.GetDescriptionText()}");
                        }

                        failuresAccessor.ResolveFailure(failure);
                        hasResolvableErrors = true;
                    }
                    else if (CanResolveError(failure))
                    {
                        ImportDiagnostics.Current?.RecordAutoResolvedError();
                        ResolveError(failuresAccessor, failure);
                        hasResolvableErrors = true;
                    }
                    else
                    {
                        // Log unresolved errors for debugging
                        ImportDiagnostics.Current?.RecordCriticalError();
                        Log.Error($"Critical Revit error: {failure.GetDescriptionText()} | id: {failure.GetFailureDefinitionId().Guid} | elements: {FormatFailingElements(failuresAccessor, failure)} | hasResolutions: {failure.HasResolutions()}");
                        // One unresolved error rolls back the whole transaction, and failures
                        // later in the list are not looked at.
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                }
            }

            // When any error was resolved, commit is asked for so Revit runs failure processing
            // again with the changes in place.
            return hasResolvableErrors ?
                FailureProcessingResult.ProceedWithCommit :
                FailureProcessingResult.Continue;
        }

        /// <summary>
        /// Names the elements a failure cites, so the log points at what can be removed.
        /// </summary>
        static string FormatFailingElements(FailuresAccessor accessor, FailureMessageAccessor failure)
        {
            var ids = failure.GetFailingElementIds();
            if (ids is null || ids.Count == 0)
                return "none";

            var document = accessor.GetDocument();
            var parts = new List<string>();
            var shown = 0;

            foreach (var id in ids)
            {
                // At most five elements are named; the rest are only counted, for example 8 IDs
                // log five entries and "(+3 more)".
                if (shown >= 5)
                    break;

                // An element that cannot be found, or has no category, is shown with "?" so the
                // log line is still written.
                var category = document?.GetElement(id)?.Category?.Name ?? "?";
                parts.Add($"[{id.Value} {category}]");
                shown++;
            }

            if (ids.Count > shown)
                parts.Add($"(+{ids.Count - shown} more)");

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Determines if a warning should be suppressed based on its type
        /// </summary>
        /// <param name="failureType">The type of failure</param>
        /// <returns>True if the warning should be suppressed, false otherwise</returns>
        private bool ShouldSuppressWarning(FailureDefinitionId failureType)
        {
            // With suppress-all on, which is the shared default, the per-ID set is never checked.
            if (_suppressAllWarnings)
                return true;

            if (_suppressedWarnings.Contains(failureType))
                return true;

            return false;
        }

        /// <summary>
        /// Determines if an error can be automatically resolved
        /// </summary>
        /// <param name="failure">The failure to analyze</param>
        /// <returns>True if the error can be resolved, false otherwise</returns>
        private bool CanResolveError(FailureMessageAccessor failure)
        {
            var failureId = failure.GetFailureDefinitionId();

            return false;
        }

        /// <summary>
        /// Attempts to resolve an error automatically
        /// </summary>
        /// <param name="accessor">Failures accessor</param>
        /// <param name="failure">The failure to resolve</param>
        private void ResolveError(FailuresAccessor accessor, FailureMessageAccessor failure)
        {
            Log.Info("Attempting to resolve error: " + failure.GetDescriptionText());

            var failureId = failure.GetFailureDefinitionId();
            Log.Error($"Error type: {failureId}");
        }
    }
}
