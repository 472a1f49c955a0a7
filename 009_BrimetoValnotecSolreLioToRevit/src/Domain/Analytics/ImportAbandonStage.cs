using Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Vocabulary for an abandoned import's <c>analytics.stage</c> attribute.
    /// A constant set, not an enum: the value is sent as-is, so the spelling is the contract
    /// (see <see cref="FailureStage"/>). Every name describes an attempt that *failed*.
    /// </summary>
    /// <remarks>
    /// Pure Domain: no Revit and no ValnoTec type appears here. The classification works from the
    /// conversion's own result.
    /// </remarks>
    public static class ImportAbandonStage
    {
        /// <summary>The import ended at the preview gate.</summary>
        public const string PreviewCancelled = "preview_cancelled";

        /// <summary>The Revit-to-ValnoTec conversion failed.</summary>
        public const string ConversionFailed = "conversion_failed";

        /// <summary>The Revit-to-ValnoTec conversion was cancelled.</summary>
        public const string ConversionCancelled = "conversion_cancelled";

        /// <summary>Settings resolution was abandoned.</summary>
        public const string SettingsUnresolved = "settings_unresolved";

        /// <summary>Placement was abandoned.</summary>
        public const string PlacementCancelled = "placement_cancelled";

        /// <summary>
        /// The conversion result the pull loop observed. A missing result is sealed as cancelled
        /// when the lifecycle closed while it was resolving, and stays null otherwise.
        /// </summary>
        public static SkpConversionResult? ObservedConversion(SkpConversionResult? observed, bool closedWhileResolving)
            => observed ?? (closedWhileResolving ? SkpConversionResult.Cancel() : null);

        /// <summary>The abandon stage for a preview that ended without a scene to commit - cancelled, or failed.</summary>
        public static string FromPreview(SkpConversionResult? conversion)
            => conversion is null || conversion.Success
                ? PreviewCancelled
                : conversion.Cancelled ? ConversionCancelled : ConversionFailed;
    }
}
