/*
 * Decides, for each failure Revit raises while a roof is made, whether the roof is rolled back,
 * the warning is deleted, or the failure is left to Revit. PreprocessFailures asks Classify for
 * each message's verdict, keeps a description of every rollback failure in the reason list, and
 * records and deletes each dismissible warning. Any kept reason makes TookTheRoofBack true, and
 * the transaction then ends with ProceedWithRollBack instead of Continue. Reasons from earlier
 * calls on the same instance stay in the list and still count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor
{
    internal sealed class RoofFailuresPreprocessor : IFailuresPreprocessor
    {
        private readonly List<string> _reasons = new List<string>();

        // Failures that change the geometry of a roof. Any of them rolls the roof
        // back, whatever its severity.
        internal static readonly IReadOnlyList<FailureDefinitionId> GeometryChanging = new[]
        {
            BuiltInFailures.RoofFailures.HadToAlignEaves,
            BuiltInFailures.RoofFailures.RoofCutoffRemoved,
            BuiltInFailures.RoofFailures.OnlyUpwardFacesUsed,
            BuiltInFailures.RoofFailures.HoleInRoofFailed,
            BuiltInFailures.RoofFailures.CurveRoofSkippedLoops,
            BuiltInFailures.RoofFailures.CurveRoofSkippedLoopsWarn,
            BuiltInFailures.RoofFailures.InvalidArcSegmentation,
            BuiltInFailures.RoofFailures.RoofSlopeExceedsThreshold,
            BuiltInFailures.RoofFailures.RoofExceedsMaxHeight,
            BuiltInFailures.RoofFailures.UptoHeightTooLow,
            BuiltInFailures.SketchFailures.ShortCurveInSketchRoof,
            BuiltInFailures.SketchFailures.InvalidRoofCurveloop,
            BuiltInFailures.SketchFailures.NonMonotoneRoof,
            BuiltInFailures.SketchFailures.TooManySlopes,
            BuiltInFailures.CreationFailures.CannotDrawRoof,
            BuiltInFailures.CreationFailures.CannotMakeRoofFromVerticalFace,
        };

        /// <summary>
        /// The Guids of GeometryChanging, kept in a set so Classify can test a bare failure id.
        /// </summary>
        private static readonly HashSet<Guid> GeometryChangingGuids =
            GeometryChanging.Select(static id => id.Guid).ToHashSet();

        public System.Collections.Generic.IReadOnlyList<string> Reasons => _reasons;

        /// <summary>
        /// True once any failure has been classified for rollback on this instance.
        /// </summary>
        public bool TookTheRoofBack => _reasons.Count > 0;

        // The verdict for one failure, named apart from its Revit type so it can be
        // tested without a failure message to ask.
        internal static RoofFailureAction Classify(Guid failureId, FailureSeverity severity)
        {
            // Corruption is checked first, so it is left to Revit even when its id is in the
            // geometry list.
            if (severity == FailureSeverity.DocumentCorruption)
            {
                return RoofFailureAction.Leave;
            }

            // For example, a Warning with the HadToAlignEaves id rolls back, while a Warning with
            // any id outside the list is dismissed.
            if (severity == FailureSeverity.Error || GeometryChangingGuids.Contains(failureId))
            {
                return RoofFailureAction.RollBack;
            }

            return severity == FailureSeverity.Warning
                ? RoofFailureAction.Dismiss
                : RoofFailureAction.Leave;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                FailureDefinitionId id = failure.GetFailureDefinitionId();
                FailureSeverity severity = failure.GetSeverity();
                // The description, id and severity are joined once and reused by both the rollback
                // log and the dismiss log.
                string message = $"{failure.GetDescriptionText()} (id {id.Guid}, {severity})";

                switch (Classify(id.Guid, severity))
                {
                    case RoofFailureAction.RollBack:
                        _reasons.Add(message);
                        Log.Info($"[ROOF] Revit raised a failure that changes the roof, so it is taken back: {message}");
                        break;
                    case RoofFailureAction.Dismiss:
                        // The warning is counted in the diagnostics of the running import, when
                        // there is one, before Revit deletes it.
                        ImportDiagnostics.Current?.RecordSuppressedWarning(failure.GetDescriptionText());
                        Log.Info($"[ROOF] Revit warning deleted, it does not change the roof: {message}");
                        failuresAccessor.DeleteWarning(failure);
                        break;
                    // Failures that are neither warnings nor rollbacks are left for Revit to
                    // handle as it would.
                    case RoofFailureAction.Leave:
                        break;
                }
            }

            // A single kept reason, from this call or an earlier one, rolls the whole roof back.
            return TookTheRoofBack
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }
    }
}
