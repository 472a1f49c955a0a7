using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services
{
    /// <summary>
    /// fieldId→label lookup for <see cref="EntityEditHandler"/>'s
    /// rejection TaskDialog. The ids stay codes; the display name localizes
    /// through <see cref="UiStrings.FieldName"/>. Any id outside the
    /// vocabulary renders verbatim.
    /// </summary>
    internal static class EntityInfoFieldLabels
    {
        // The exact ids EntityEditHandler.Execute appends to failedCounts.
        private static readonly Dictionary<string, Func<string>> ById =
            new Dictionary<string, Func<string>>(StringComparer.Ordinal)
            {
                ["Category"] = () => UiStrings.EntityInfoCategory,
                ["Base Offset"] = () => UiStrings.EntityInfoBaseOffset,
                ["Top Offset"] = () => UiStrings.EntityInfoTopOffset,
                ["IFC Class"] = () => UiStrings.EntityInfoIfcClass,
                ["Type"] = () => UiStrings.EntityInfoType,
                ["Level"] = () => UiStrings.EntityInfoLevel,
                ["Family Name"] = () => UiStrings.EntityInfoFamily,
                ["Phase"] = () => UiStrings.EntityInfoPhase,
            };

        /// <summary>
        /// Unknown ids, such as length-parameter names, are returned unchanged. The label is built
        /// when requested, so it follows the current UI language.
        /// </summary>
        internal static string Resolve(string fieldId) =>
            ById.TryGetValue(fieldId, out var str) ? UiStrings.FieldName(str()) : fieldId;
    }
}
