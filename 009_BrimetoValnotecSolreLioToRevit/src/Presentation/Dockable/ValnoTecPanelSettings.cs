using System.IO;
using System.Text.Json;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

public sealed class ValnoTecPanelSettings
{
    /// <summary>
    /// Settable so another location can be substituted; Load and Save read it on each call.
    /// </summary>
    internal static string SettingsPath { get; set; } =
        ProductFolders.UserDataFile("panel-settings.json");

    public bool PanelOpen { get; set; }

    public bool ConnectPanelOpen { get; set; }

    /// <summary>True when the tray is currently collapsed to its header; a section with no
    /// saved entry is open.</summary>
    public bool IsCollapsed(string sectionId) => CollapsedSections?.Contains(sectionId) == true;

    public void SetCollapsed(string sectionId, bool collapsed)
    {
        // Deserialized JSON may set the list to null, so it is recreated before writing.
        CollapsedSections ??= [];
        if (collapsed)
        {
            // Adding only when absent keeps each id at most once.
            if (!CollapsedSections.Contains(sectionId)) CollapsedSections.Add(sectionId);
        }
        else
        {
            // RemoveAll also clears duplicates from a hand-edited file.
            CollapsedSections.RemoveAll(id => id == sectionId);
        }
    }

    public bool ShowEntityInfo { get; set; } = true;
    public bool ShowMaterials { get; set; } = true;
    public bool ShowOutliner { get; set; } = true;

    /// <summary>Top-to-bottom arrangement of the retractable trays. Defaults to
    /// <see cref="ValnoTecPanelSectionIds.DefaultOrder"/>.</summary>
    public List<string> DockerOrder { get; set; } =
        new(ValnoTecPanelSectionIds.DefaultOrder);

    /// <summary>Named outliner filter presets (name → filter state).</summary>
    public Dictionary<string, OutlinerFilterState> OutlinerFilterPresets { get; set; } = new();

    /// <summary>Each retractable tray's share of the panel's height, keyed by
    /// <see cref="ValnoTecPanelSectionIds"/>.</summary>
    public Dictionary<string, double> SectionSizeRatios { get; set; } = new();

    /// <summary>Every tray section currently collapsed to its header, by
    /// <see cref="ValnoTecPanelSectionIds"/>.</summary>
    public List<string> CollapsedSections { get; set; } = new();

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file, or the JSON literal null, yields
    /// defaults.
    /// </summary>
    public static ValnoTecPanelSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<ValnoTecPanelSettings>(File.ReadAllText(SettingsPath)) ?? new ValnoTecPanelSettings();
        }
        catch (System.Exception ex)
        {
            Log.Error("[ValnoTecPanelSettings] Loading settings", ex);
        }

        return new ValnoTecPanelSettings();
    }

    public void Save()
    {
        try
        {
            // The user data folder may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Failures are only logged, so a failed save silently keeps the previous file.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception ex)
        {
            Log.Error("[ValnoTecPanelSettings] Saving settings", ex);
        }
    }
}
