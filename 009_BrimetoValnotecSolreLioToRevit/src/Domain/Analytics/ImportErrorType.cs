/*
 * Holds the fixed set of lowercase snake_case failure codes for import analytics, which
 * ImportFailureClassifier returns and ImportOutcomeResolver attaches to cancelled, partial and
 * failed outcomes.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Normalized, machine-readable failure classes for import analytics.
    /// </summary>
    public record ImportErrorType
    {
        public const string UserCancelled = "user_cancelled";
        public const string PartialImport = "partial_import";
        public const string FileNotFound = "file_not_found";
        public const string TrbParseFailed = "trb_parse_failed";
        public const string ConverterPluginsMissing = "converter_plugins_missing";
        public const string ConverterLibrariesMissing = "converter_libraries_missing";
        public const string ConverterFailed = "converter_failed";
        public const string TemplateMissing = "template_missing";
        public const string RevitDocumentLocked = "revit_document_locked";
        public const string RevitNameConflict = "revit_name_conflict";
        public const string RevitOperationFailed = "revit_operation_failed";
        public const string Timeout = "timeout";
        /// <summary>
        /// ConversionFailed is the fallback MapErrorType uses when an exception is present but no
        /// rule matches it, while Unknown is returned only when there is no exception at all.
        /// </summary>
        public const string ConversionFailed = "conversion_failed";
        public const string Unknown = "unknown";
    }
}
