using System.Globalization;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using BimLevelPlacer = Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.LevelPlacer;
using LevelCandidate = Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.LevelCandidate;
using LevelPlacement = Brimeto.Valnotec.SolreLioToRevit.Domain.BIM.LevelPlacement;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit;

/// <summary>
/// The Revit project's levels, read once at the start of an import, with the import's level
/// assignment rule (<see cref="BimLevelPlacer"/>) made of them.
/// </summary>
/// <remarks>
/// Reading the levels and the import's level setting is kept apart from the picture a build
/// draws of them per element: the reading is Revit work done once per import, while the
/// per-element picture is made by the <see cref="BimLevelPlacer"/> and needs no document.
/// </remarks>
public sealed class ProjectLevels
{
    private readonly BimLevelPlacer _placer;

    private ProjectLevels(BimLevelPlacer placer)
    {
        _placer = placer;
    }

    /// <summary>
    /// The import's level setting resolved against the project.
    /// </summary>
    public LevelCandidate ImportLevel => _placer.ImportLevel;

    /// <summary>
    /// Reads the project's levels and the import's level setting off the document.
    /// </summary>
    public static ProjectLevels Read(Document document, IImportSettings settings)
    {
        var levels = RevitUtils.GetProjectLevels(document)
            .Select(level => (candidate: new LevelCandidate(level.Id.Value, level.Name, level.ProjectElevation), IsBuildingStory: IsBuildingStory(level)))
            .ToList();

        long importLevelId = settings.ImportLevelElementId;
        LevelCandidate importLevel = levels.Select(l => l.candidate).FirstOrDefault(l => l.Id == importLevelId) ?? new LevelCandidate(importLevelId, "(missing)", 0);
        if (levels.Select(l => l.candidate).All(l => l.Id != importLevelId))
        {
            Domain.Log.Warning($"[Level] The import level (element {importLevelId}) is not among the project levels.");
        }

        // Only building-story levels take part in elevation matching; other levels appear in the
        // log only.
        var buildingStories = levels.Where(l => l.IsBuildingStory).Select(l => l.candidate).ToList();

        var placer = new BimLevelPlacer(settings.LevelAssignmentMode, settings.LevelElevationToleranceMm, buildingStories, importLevel);

        // Sorted by elevation, with ties broken by id, so the log order stays the same from run to
        // run.
        Domain.Log.Info($"[Level] Revit project levels ({levels.Count}): " +
            string.Join("; ", levels.OrderBy(l => l.candidate.ElevationFeet).ThenBy(l => l.candidate.Id).Select(l => Describe(l.candidate, l.IsBuildingStory, importLevel))));

        if (placer.Mode == Domain.LevelAssignmentMode.ByElevation)
        {
            Domain.Log.Info($"[Level] Level assignment by elevation, tolerance {placer.ToleranceMm} mm, " +
                $"among {buildingStories.Count} building story level(s); anything below them goes on the import level '{importLevel.Name}'.");

            if (buildingStories.Count == 0)
            {
                Domain.Log.Warning("[Level] No project level is a building story, so every element goes on the import level.");
            }
        }

        return new ProjectLevels(placer);
    }

    /// <summary>
    /// The level for an element whose reference point is at this elevation (feet).
    /// </summary>
    public LevelPlacement ChooseFor(double referenceElevationFeet)
    {
        return _placer.Choose(referenceElevationFeet);
    }

    /// <summary>
    /// The level for an object that surrounds the story above it (a ceiling), by its top face.
    /// </summary>
    public LevelPlacement ChooseCeilingFor(double referenceElevationFeet)
    {
        // Ceilings and roofs go on the level at or below the given elevation, so a roof underside
        // exactly on a level goes on that level and not the one under it.
        return _placer.ChooseAtOrBelow(referenceElevationFeet);
    }

    /// <summary>
    /// The level for an object that surrounds the story at or below its underside (a roof),
    /// by that underside.
    /// </summary>
    public LevelPlacement ChooseRoofFor(double undersideElevationFeet)
    {
        return _placer.ChooseAtOrBelow(undersideElevationFeet);
    }

    /// <summary>
    /// Records one element's placement decision.
    /// </summary>
    public void Record(LevelPlacement placement)
    {
        _placer.Record(placement);
    }

    /// <summary>
    /// The project level for the placement's candidate.
    /// </summary>
    public Level Resolve(Document document, LevelCandidate level)
    {
        Level? revitLevel = document.GetElement(new ElementId(level.Id)) as Level;
        if (revitLevel is null)
        {
            Domain.Log.Error($"[Level] '{level.Name}' (ElementId={level.Id}) is missing or invalid in the project document.");
        }

        // Returns null when the level is missing, after logging it; callers must be ready for
        // that.
        return revitLevel!;
    }

    /// <summary>
    /// One line describing how levels are assigned.
    /// </summary>
    public string Describe()
    {
        return _placer.Describe();
    }

    /// <summary>
    /// Logs the level-assignment description.
    /// </summary>
    public void LogSummary()
    {
        Domain.Log.Info(Describe());
    }

    internal static bool IsBuildingStory(Level level)
    {
        // A missing parameter counts as not a building story.
        return level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() == 1;
    }

    private static string Describe(LevelCandidate level, bool isBuildingStory, LevelCandidate importLevel)
    {
        return $"'{level.Name}' at {level.ElevationFeet.ToString("0.###", CultureInfo.InvariantCulture)} ft" +
            (level.Id == importLevel.Id ? " (import level)" : string.Empty) +
            (isBuildingStory ? string.Empty : " (not a building story)");
    }
}
