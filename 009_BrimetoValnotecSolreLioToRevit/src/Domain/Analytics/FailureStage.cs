namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Closed vocabulary for the <c>Failure Stage</c> analytics parameter - the pipeline
    /// stage a conversion ended in. A string constant set, not an enum: the value is sent
    /// as a string, so no caller may mint a new spelling at the emit site. Five stable values.
    /// </summary>
    public record FailureStage
    {
        /// <summary>The Revit-to-ValnoTec export step failed before the file was opened.</summary>
        public const string Conversion = "conversion";

        /// <summary>The converted <c>.skp</c> could not be parsed into segments.</summary>
        public const string Parse = "parse";

        /// <summary>
        /// One element failed inside the per-element loop - that element is skipped and
        /// the import still ends <c>Success</c>, so this is not an entry condition for
        /// <see cref="ImportOutcome.Error"/>.
        /// </summary>
        public const string ElementProcessing = "element_processing";

        /// <summary>
        /// Writing geometry into the Revit document threw - the per-segment transaction
        /// failure and the element-placement failure alike.
        /// </summary>
        public const string RevitWrite = "revit_write";

        /// <summary>
        /// The catch-all for a failure that did not pass through one of the four stages above.
        /// This is the value that indicates an unclassified failure path.
        /// </summary>
        public const string Unknown = "unknown";
    }
}
