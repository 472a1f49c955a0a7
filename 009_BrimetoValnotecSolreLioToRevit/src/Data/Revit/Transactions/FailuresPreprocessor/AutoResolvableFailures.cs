using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor
{
    /// <summary>
    /// The Revit errors that are resolved with the resolution Revit offers for them.
    /// </summary>
    /// <remarks>
    /// Such a failure is an error, so leaving it in place rolls the transaction back. Taking the
    /// resolution Revit offers lets the transaction commit.
    /// </remarks>
    internal static class AutoResolvableFailures
    {
        /// <summary>
        /// The join failures, which Revit raises under more than one ID.
        /// </summary>
        internal static readonly IReadOnlyList<FailureDefinitionId> JoinElements =
        [
            BuiltInFailures.JoinElementsFailures.CannotKeepJoined,
            BuiltInFailures.JoinElementsFailures.CannotJoinElements,
            BuiltInFailures.JoinElementsFailures.CannotJoinElementsError,
            BuiltInFailures.JoinElementsFailures.CannotJoinElementsWarn,
            BuiltInFailures.JoinElementsFailures.CannotJoinElementsStructural,
            BuiltInFailures.JoinElementsFailures.CannotJoinElementsStructuralError,
            BuiltInFailures.JoinElementsFailures.CannotJoinElementsMultiPlaneError,
        ];

        /// <summary>
        /// The failures that are resolved by identity.
        /// </summary>
        /// <remarks>
        /// Besides the join failures, these are the stair component join failures, reversed
        /// elements and the failures to cut an instance.
        /// </remarks>
        internal static readonly IReadOnlyList<FailureDefinitionId> Known =
        [
            .. JoinElements,
            BuiltInFailures.StairRampFailures.StairsComponentJoinFailure,
            BuiltInFailures.StairRampFailures.MultistoryStairsComponentJoinFailure,
            BuiltInFailures.EditingFailures.ElementReversed,
            BuiltInFailures.CutFailures.CannotCutInstanceOut,
            BuiltInFailures.CutFailures.CannotCutInstanceOutError,
            BuiltInFailures.CutFailures.CannotCutInstanceOutWarn,
            BuiltInFailures.CutFailures.CannotCutInstanceOutGen,
            BuiltInFailures.CutFailures.CannotCutInstanceOutGenError,
            BuiltInFailures.CutFailures.CannotCutInstanceOutGenWarn,
        ];

        /// <summary>
        /// Known IDs are compared by Guid, so equal IDs from separate FailureDefinitionId instances
        /// still match.
        /// </summary>
        static readonly HashSet<Guid> KnownGuids = Known.Select(id => id.Guid).ToHashSet();

        /// <summary>
        /// True when the failure carries a resolution and its ID is one of the known failures.
        /// </summary>
        public static bool CanAutoResolve(FailureMessageAccessor failure)
            => failure.HasResolutions() && KnownGuids.Contains(failure.GetFailureDefinitionId().Guid);
    }
}
