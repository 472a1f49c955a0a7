namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

/// <summary>
/// Stable identifiers for the unified panel's retractable tray sections, shared by the
/// settings record and the panel's render code.
/// </summary>
internal static class ValnoTecPanelSectionIds
{
    /// <summary>
    /// These strings are persisted in the settings JSON in order, size and collapse lists, so
    /// renaming one orphans saved entries.
    /// </summary>
    public const string EntityInfo = "EntityInfo";
    public const string Materials = "Materials";
    public const string Outliner = "Outliner";

    /// <summary>Trimble Connect connection section.</summary>
    public const string TrimbleConnect = "TrimbleConnect";

    /// <summary>Default arrangement for the panel's retractable trays, top to bottom.</summary>
    public static readonly IReadOnlyList<string> DefaultOrder = [EntityInfo, Materials, Outliner];

    /// <summary>
    /// The tray's user-facing label. Unknown ids fall back to the raw id string rather than
    /// throwing.
    /// </summary>
    public static string GetDisplayName(string id) => id switch
    {
        EntityInfo => Domain.Localization.UiStrings.EntityInfoHeader,
        Materials => Domain.Localization.UiStrings.MaterialsHeader,
        Outliner => Domain.Localization.UiStrings.OutlinerHeader,
        TrimbleConnect => Domain.Localization.UiStrings.ConnectHeader,
        _ => id
    };
}
