using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor
{
    /// <summary>
    /// Processes the failures Revit raises while a wall edit is made. Warnings are
    /// deleted. Errors roll the change back, and their reasons are reported in
    /// <see cref="Failure"/>. When unjoining is allowed, a join failure that still
    /// has an untried resolution is resolved instead, which unjoins the walls, and
    /// the change is committed.
    /// </summary>
    internal class WallEditFailuresPreprocessor : IFailuresPreprocessor
    {
        // The join failures that may be resolved by unjoining the failing walls.
        private static readonly HashSet<Guid> JoinFailures =
            AutoResolvableFailures.JoinElements.Select(static id => id.Guid).ToHashSet();

        /// <summary>
        /// Off by default, so without the flag every join error rolls back.
        /// </summary>
        private readonly bool _unjoin;
        private readonly List<string> _reasons = new List<string>();
        private readonly List<IReadOnlyList<ElementId>> _unjoined = new List<IReadOnlyList<ElementId>>();

        public WallEditFailuresPreprocessor(bool unjoin = false)
        {
            _unjoin = unjoin;
        }

        /// <summary>Why the change failed; null when the preprocessor raised no failure.</summary>
        public string? Failure => _reasons.Count == 0 ? null : string.Join("; ", _reasons);

        /// <summary>
        /// The walls Revit unjoined to resolve a failure during the change, one list per failure.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<ElementId>> Unjoined => _unjoined;

        // The verdict for one failure, named apart from its Revit type so it can be
        // tested without a failure message to ask.
        internal static WallEditFailureAction Classify(FailureSeverity severity, bool unjoinable = false)
        {
            // Errors are unjoined when that is allowed and possible; otherwise the
            // rollback stands.
            return severity switch
            {
                FailureSeverity.Warning => WallEditFailureAction.Dismiss,
                FailureSeverity.Error when unjoinable => WallEditFailureAction.Unjoin,
                FailureSeverity.Error => WallEditFailureAction.RollBack,
                _ => WallEditFailureAction.Leave
            };
        }

        /// <summary>
        /// Reasons accumulate over calls; a fresh instance per transaction keeps Failure to one
        /// edit.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            bool unjoined = false;

            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                // Unjoinable is only asked when unjoining is allowed, which also skips its
                // resolution queries otherwise.
                switch (Classify(
                            failure.GetSeverity(),
                            _unjoin && Unjoinable(failuresAccessor, failure)))
                {
                    case WallEditFailureAction.Dismiss:
                        ImportDiagnostics.Current?.RecordSuppressedWarning(failure.GetDescriptionText());
                        failuresAccessor.DeleteWarning(failure);
                        break;
                    case WallEditFailureAction.Unjoin:
                        // Revit's default resolution unjoins the failing walls.
                        failuresAccessor.ResolveFailure(failure);
                        // The failing ids are copied now, as the accessor is not kept past this
                        // call.
                        _unjoined.Add(failure.GetFailingElementIds().ToList());
                        unjoined = true;
                        break;
                    case WallEditFailureAction.RollBack:
                        _reasons.Add($"{failure.GetDescriptionText()} (id {failure.GetFailureDefinitionId().Guid})");
                        break;
                }
            }

            // Without rollback reasons, a resolved failure needs ProceedWithCommit so Revit reruns
            // processing after the resolution; Continue would leave it unresolved.
            if (_reasons.Count == 0)
            {
                return unjoined
                    ? FailureProcessingResult.ProceedWithCommit
                    : FailureProcessingResult.Continue;
            }

            // Roll the change back and clear the failures afterwards, so no error
            // dialog follows; the reasons are reported through Failure.
            FailureHandlingOptions handling = failuresAccessor.GetFailureHandlingOptions();
            // Set only on the rollback path, so a commit keeps the default handling.
            handling.SetClearAfterRollback(true);
            failuresAccessor.SetFailureHandlingOptions(handling);
            return FailureProcessingResult.ProceedWithRollBack;
        }

        // A join failure that has resolutions, none of which has been attempted yet.
        // Unjoining is tried once, so a failure Revit did not clear that way stands.
        private static bool Unjoinable(FailuresAccessor failuresAccessor, FailureMessageAccessor failure)
        {
            // An empty attempted-resolution list means no resolution was tried; once one was, the
            // failure rolls back on the next pass.
            return JoinFailures.Contains(failure.GetFailureDefinitionId().Guid)
                   && failure.HasResolutions()
                   && failuresAccessor.GetAttemptedResolutionTypes(failure).Count == 0;
        }

        /// <summary>Writes the walls Revit unjoined during the change to the import log.</summary>
        internal static void LogUnjoined(IEnumerable<IReadOnlyList<ElementId>> unjoined, string edit)
        {
            foreach (IReadOnlyList<ElementId> pair in unjoined)
            {
                ImportDiagnostics.Current?.RecordAutoResolvedError();
                // Each list holds the failing element ids of one failure, joined as "a and b".
                Log.Info($"[WALL] Revit unjoined walls {string.Join(" and ", pair.Select(id => id.Value))} to {edit}");
            }
        }
    }
}
