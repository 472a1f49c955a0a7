// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.
// Failures: a document can hold failure messages posted during a transaction; at commit the
// transaction's preprocessor sees them. The stand-in posts none of its own; the ids are this stand-in's.

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }

    public enum FailureResolutionType { Default, DeleteElements, DetachElements, FixElements, SkipElements, SetValue, UnlockConstraints, MoveElements, ShowElements, SaveDocument, QuitRevit, Others }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>Identifies a kind of failure; equal by its GUID.</summary>
    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;

        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);

        public override int GetHashCode() => Guid.GetHashCode();

        /// <summary>A fixed id made from a name, so the same name gives the same id.</summary>
        internal static FailureDefinitionId Named(string name) =>
            new FailureDefinitionId(new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name))));
    }

    /// <summary>One failure posted in the document.</summary>
    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureDefinitionId id, FailureSeverity severity, string description, ICollection<ElementId> failingElements, bool hasResolutions)
        {
            this.id = id;
            this.severity = severity;
            this.description = description;
            this.failingElements = failingElements;
            this.hasResolutions = hasResolutions;
        }

        private readonly FailureDefinitionId id;
        private readonly FailureSeverity severity;
        private readonly string description;
        private readonly ICollection<ElementId> failingElements;
        private readonly bool hasResolutions;

        public FailureDefinitionId GetFailureDefinitionId() => id;

        public FailureSeverity GetSeverity() => severity;

        public string GetDescriptionText() => description;

        public ICollection<ElementId> GetFailingElementIds() => failingElements.ToList();

        public bool HasResolutions() => hasResolutions;
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }

        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;

        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) => this;
    }

    /// <summary>What a preprocessor sees of the failures of the transaction being committed.</summary>
    public class FailuresAccessor
    {
        private readonly Document document;
        private readonly List<FailureMessageAccessor> messages;
        private FailureHandlingOptions options;

        internal FailuresAccessor(Document document, List<FailureMessageAccessor> messages, FailureHandlingOptions options)
        {
            this.document = document;
            this.messages = messages;
            this.options = options;
        }

        public Document GetDocument() => document;

        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();

        public void DeleteWarning(FailureMessageAccessor failure) => messages.Remove(failure);

        public void ResolveFailure(FailureMessageAccessor failure) => messages.Remove(failure);

        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor failure) => new List<FailureResolutionType>();

        public FailureHandlingOptions GetFailureHandlingOptions() => options;

        public void SetFailureHandlingOptions(FailureHandlingOptions failureHandlingOptions) => options = failureHandlingOptions;
    }

    public static class BuiltInFailures
    {
        public static class CreationFailures
        {
            public static FailureDefinitionId CannotDrawRoof { get; } = FailureDefinitionId.Named("CreationFailures.CannotDrawRoof");
            public static FailureDefinitionId CannotMakeRoofFromVerticalFace { get; } = FailureDefinitionId.Named("CreationFailures.CannotMakeRoofFromVerticalFace");
        }

        public static class CutFailures
        {
            public static FailureDefinitionId CannotCutInstanceOut { get; } = FailureDefinitionId.Named("CutFailures.CannotCutInstanceOut");
            public static FailureDefinitionId CannotCutInstanceOutError { get; } = FailureDefinitionId.Named("CutFailures.CannotCutInstanceOutError");
            public static FailureDefinitionId CannotCutInstanceOutGen { get; } = FailureDefinitionId.Named("CutFailures.CannotCutInstanceOutGen");
            public static FailureDefinitionId CannotCutInstanceOutGenError { get; } = FailureDefinitionId.Named("CutFailures.CannotCutInstanceOutGenError");
            public static FailureDefinitionId CannotCutInstanceOutGenWarn { get; } = FailureDefinitionId.Named("CutFailures.CannotCutInstanceOutGenWarn");
            public static FailureDefinitionId CannotCutInstanceOutWarn { get; } = FailureDefinitionId.Named("CutFailures.CannotCutInstanceOutWarn");
        }

        public static class EditingFailures
        {
            public static FailureDefinitionId ElementReversed { get; } = FailureDefinitionId.Named("EditingFailures.ElementReversed");
        }

        public static class JoinElementsFailures
        {
            public static FailureDefinitionId CannotJoinElements { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotJoinElements");
            public static FailureDefinitionId CannotJoinElementsError { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotJoinElementsError");
            public static FailureDefinitionId CannotJoinElementsMultiPlaneError { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotJoinElementsMultiPlaneError");
            public static FailureDefinitionId CannotJoinElementsStructural { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotJoinElementsStructural");
            public static FailureDefinitionId CannotJoinElementsStructuralError { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotJoinElementsStructuralError");
            public static FailureDefinitionId CannotJoinElementsWarn { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotJoinElementsWarn");
            public static FailureDefinitionId CannotKeepJoined { get; } = FailureDefinitionId.Named("JoinElementsFailures.CannotKeepJoined");
        }

        public static class RoofFailures
        {
            public static FailureDefinitionId CurveRoofSkippedLoops { get; } = FailureDefinitionId.Named("RoofFailures.CurveRoofSkippedLoops");
            public static FailureDefinitionId CurveRoofSkippedLoopsWarn { get; } = FailureDefinitionId.Named("RoofFailures.CurveRoofSkippedLoopsWarn");
            public static FailureDefinitionId HadToAlignEaves { get; } = FailureDefinitionId.Named("RoofFailures.HadToAlignEaves");
            public static FailureDefinitionId HoleInRoofFailed { get; } = FailureDefinitionId.Named("RoofFailures.HoleInRoofFailed");
            public static FailureDefinitionId InvalidArcSegmentation { get; } = FailureDefinitionId.Named("RoofFailures.InvalidArcSegmentation");
            public static FailureDefinitionId OnlyUpwardFacesUsed { get; } = FailureDefinitionId.Named("RoofFailures.OnlyUpwardFacesUsed");
            public static FailureDefinitionId RoofCutoffRemoved { get; } = FailureDefinitionId.Named("RoofFailures.RoofCutoffRemoved");
            public static FailureDefinitionId RoofExceedsMaxHeight { get; } = FailureDefinitionId.Named("RoofFailures.RoofExceedsMaxHeight");
            public static FailureDefinitionId RoofSlopeExceedsThreshold { get; } = FailureDefinitionId.Named("RoofFailures.RoofSlopeExceedsThreshold");
            public static FailureDefinitionId UptoHeightTooLow { get; } = FailureDefinitionId.Named("RoofFailures.UptoHeightTooLow");
        }

        public static class SketchFailures
        {
            public static FailureDefinitionId InvalidRoofCurveloop { get; } = FailureDefinitionId.Named("SketchFailures.InvalidRoofCurveloop");
            public static FailureDefinitionId NonMonotoneRoof { get; } = FailureDefinitionId.Named("SketchFailures.NonMonotoneRoof");
            public static FailureDefinitionId ShortCurveInSketchRoof { get; } = FailureDefinitionId.Named("SketchFailures.ShortCurveInSketchRoof");
            public static FailureDefinitionId TooManySlopes { get; } = FailureDefinitionId.Named("SketchFailures.TooManySlopes");
        }

        public static class StairRampFailures
        {
            public static FailureDefinitionId MultistoryStairsComponentJoinFailure { get; } = FailureDefinitionId.Named("StairRampFailures.MultistoryStairsComponentJoinFailure");
            public static FailureDefinitionId StairsComponentJoinFailure { get; } = FailureDefinitionId.Named("StairRampFailures.StairsComponentJoinFailure");
        }
    }
}
