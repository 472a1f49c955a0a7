/*
 * Builds the level choices for the import settings and turns a choice into ImportLevelSettings. A
 * choice is either the by-elevation option, which has no Revit level, or one Revit level with its
 * display name. Levels named like L3 are shown under a localized alias.
 */
using System.Windows.Controls;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

internal sealed class ImportLevelOption
{
    private ImportLevelOption(string displayName, Autodesk.Revit.DB.Level? level)
    {
        DisplayName = displayName;
        Level = level;
    }

    public string DisplayName { get; }
    public Autodesk.Revit.DB.Level? Level { get; }
    /// <summary>
    /// A null level is what marks the by-elevation option.
    /// </summary>
    public bool IsByElevation => Level is null;

    public static ImportLevelOption ByElevation()
    {
        return new ImportLevelOption(UiStrings.ImportSettingsLevelByElevation, null);
    }

    public static ImportLevelOption For(Autodesk.Revit.DB.Level level, string displayName)
    {
        return new ImportLevelOption(displayName, level);
    }
}

internal static class ImportLevelChoice
{
    /// <summary>
    /// Returns one display name per input, in input order. A name of the form L3 or l3 gets its
    /// alias unless that alias text equals another entry's candidate. For example, L1 and l1 map to
    /// the same alias, so both keep their Revit names. Count includes the entry itself, so only a
    /// result above 1 means a clash.
    /// </summary>
    public static IReadOnlyList<string> DisplayNames(IReadOnlyList<string> revitNames)
    {
        var candidates = revitNames
            .Select(name => Alias(name) ?? name)
            .ToList();

        return revitNames
            .Select((name, index) => Alias(name) is not null &&
                                     candidates.Count(candidate => string.Equals(candidate, candidates[index], StringComparison.Ordinal)) > 1
                ? name
                : candidates[index])
            .ToList();
    }

    /// <summary>
    /// By elevation keeps the previously saved level name and ignores the chosen one. Otherwise the
    /// chosen level becomes the single target level.
    /// </summary>
    public static ImportLevelSettings SettingsFor(bool byElevation, string chosenLevelName, string savedImportLevelName) =>
        byElevation
            ? new ImportLevelSettings(LevelAssignmentMode.ByElevation, savedImportLevelName)
            : new ImportLevelSettings(LevelAssignmentMode.SingleLevel, chosenLevelName);

    private static string? Alias(string revitName)
    {
        var match = NumberedLevel.Match(revitName);
        return match.Success
            ? UiStrings.ImportSettingsLevelAlias(match.Groups[1].Value)
            : null;
    }

    /// <summary>
    /// Matches only a whole name of L or l followed by digits, and captures the digits for the
    /// alias text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumberedLevel =
        new("^[Ll](\\d+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
