using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

internal static partial class ElementLevelResolver
{
    /// <summary>
    ///     Recorded level fallbacks: the schedule "Level" parameter, then a level name stored as text,
    ///     then the name of the work plane hosting the element.
    /// </summary>
    private static ResolvedLevel ResolveRecordedLevel(Document doc, Element element,
        IReadOnlyDictionary<string, Level>? levelsByName, Dictionary<ElementId, Element>? elementCache)
    {
        // Tried before the text name, so a level the schedule parameter points at wins over a
        // stored name.
        Level? scheduleLevel = ReadParameter(doc, element, RevitElementUtils.ScheduleLevelParam, elementCache); // "Level"
        if (scheduleLevel is not null) return new ResolvedLevel(scheduleLevel, LevelSource.ImportScheduleLevel);

        // A string record is the original level name: match the exact name.
        try
        {
            // Only a non-blank text value is looked up; an empty or whitespace name is skipped.
            Parameter? name = element.get_Parameter((BuiltInParameter)(-1007101));
            if (name is not null && name.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(name.AsString()))
            {
                Level? byName = FindLevelByName(doc, name.AsString(), levelsByName);
                if (byName is not null) return new ResolvedLevel(byName, LevelSource.NameParameter);
            }
        }
        catch (Exception)
        {
        }

        // An element hosted on a work plane named after its original level.
        try
        {
            // The work plane's name is taken as the original level name, e.g. a plane named "Level
            // 2" maps to the level "Level 2".
            if (element is FamilyInstance { Host: SketchPlane plane })
            {
                Level? planeLevel = FindLevelByName(doc, plane.Name, levelsByName);
                if (planeLevel is not null) return new ResolvedLevel(planeLevel, LevelSource.ImportWorkPlane);
            }
        }
        catch (Exception)
        {
        }

        return ResolvedLevel.None;
    }

    private static Level? FindLevelByName(Document doc, string? name, IReadOnlyDictionary<string, Level>? levelsByName)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // With an index, the match follows that dictionary's own comparer, and a miss there does
        // not fall through to a document scan.
        if (levelsByName is not null) return levelsByName.TryGetValue(name, out Level? level) ? level : null;
        using FilteredElementCollector levels = new FilteredElementCollector(doc).OfClass(typeof(Level));
        // Without an index, the first level whose name matches ignoring case is returned, so
        // duplicate names resolve to whichever the collector yields first.
        return levels.Cast<Level>().FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
