using System.Globalization;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit;


/// <summary>
/// Moves the second building story level onto the height of a storey of the imported model.
/// </summary>
/// <remarks>
/// A model cut per storey imports onto the import level. When the level above it sits at no
/// storey, the body falls between two levels and Revit assigns it to whichever is nearer. That
/// second level is moved onto the height of the storey, so the body lands on a level of its own.
/// The import level is never moved.
/// </remarks>
public static class StoreyLevelAdjuster
{
    /// <summary>
    /// Revit stores lengths in feet, so 1 ft is 304.8 mm; a level at 10 ft is logged as 3048 mm.
    /// </summary>
    const double MillimetresPerFoot = 304.8;
    /// <summary>
    /// A level counts as reached within 0.0001 ft, about 0.03 mm, since a committed elevation need
    /// not equal the requested value exactly.
    /// </summary>
    const double ReachedToleranceFeet = 0.0001;

    /// <param name="sourceElements">The decoded source elements, scanned for storeys.</param>
    public static void Apply(Document document, IImportSettings settings, IEnumerable<IElement> sourceElements)
    {
        // Levels are matched to storeys by height only when elements are assigned to levels by
        // elevation; any other mode leaves the levels alone.
        if (settings.LevelAssignmentMode != LevelAssignmentMode.ByElevation)
            return;

        // Moving a Revit level must never cost the import.
        try
        {
            // Any exception from the scan, the rule or the transaction is caught here and logged,
            // so the import keeps running with the levels unchanged.
            AdjustSecondLevel(document, settings, sourceElements);
        }
        catch (Exception exception)
        {
            Log.Error("[Level] The second level could not be adjusted to the model storey; the import goes on with the levels as they are.", exception);
        }
    }

    static void AdjustSecondLevel(Document document, IImportSettings settings, IEnumerable<IElement> sourceElements)
    {
        var storeys = StoreyScan.Find(sourceElements);

        var revitLevelById = new Dictionary<long, Level>();
        var levelCandidates = new List<LevelCandidate>();
        LevelCandidate importLevel = null;

        // Every project level is indexed by ID so the decision, which only carries candidates, can
        // be mapped back to the Revit level to move.
        foreach (var level in RevitUtils.GetProjectLevels(document))
        {
            var candidate = new LevelCandidate(level.Id.Value, level.Name, level.ProjectElevation);
            revitLevelById[candidate.Id] = level;

            // The import level is looked up among all levels, even if it is not a building story,
            // because the rule measures storeys against its height.
            if (candidate.Id == settings.ImportLevelElementId)
                importLevel = candidate;

            if (ProjectLevels.IsBuildingStory(level))
                levelCandidates.Add(candidate);
        }

        // Without the configured import level there is no reference height, so nothing is decided
        // or moved.
        if (importLevel is null)
            return;

        var decision = StoreyLevelRule.Decide(storeys, levelCandidates, importLevel, settings.LevelElevationToleranceMm);

        switch (decision.Outcome)
        {
            case StoreyLevelOutcome.NoStorey:
                Log.Info("[Level] The second level was not adjusted: the model has no IFCBUILDINGSTOREY.");
                break;

            case StoreyLevelOutcome.NoSecondLevel:
                Log.Info($"[Level] The second level was not adjusted: no building story level is above the import level '{importLevel.Name}'.");
                break;

            case StoreyLevelOutcome.NoStoreyAboveFirstLevel:
                Log.Info($"[Level] Level '{decision.Level.Name}' was not adjusted: no storey is above the import level '{importLevel.Name}' by more than {settings.LevelElevationToleranceMm} mm (storeys: {Describe(storeys)}).");
                break;

            case StoreyLevelOutcome.AlreadyAtStorey:
                Log.Info($"[Level] Level '{decision.Level.Name}' is already at the height of storey '{decision.Storey.Name}' ({Millimetres(decision.Storey.ElevationFeet)} mm).");
                break;

            case StoreyLevelOutcome.BelongsToLevelAbove:
                Log.Info($"[Level] Level '{decision.Level.Name}' was not adjusted: storey '{decision.Storey.Name}' at {Millimetres(decision.Storey.ElevationFeet)} mm is within the tolerance of the level above it, '{decision.LevelAbove.Name}'.");
                break;

            case StoreyLevelOutcome.Move:
                // Only this outcome changes the document; every other outcome only logs why the
                // level stays where it is.
                Move(document, revitLevelById[decision.Level.Id], decision.Storey);
                break;
        }
    }

    static void Move(Document document, Level level, StoreyHeight storey)
    {
        var fromFeet = level.ProjectElevation;
        var toFeet = storey.ElevationFeet;

        // The count is taken before the transaction starts, so a level in use never opens a
        // transaction at all.
        var attached = CountAttachedElements(document, level);
        if (attached > 0)
        {
            // Moving a level carries everything attached to it, so a level in use stays where it is.
            Log.Warning($"[Level] Level '{level.Name}' stays at {Millimetres(fromFeet)} mm: {attached} element(s) are on it, so it was not moved to {Millimetres(toFeet)} mm to match storey '{storey.Name}'.");
            return;
        }

        // The transaction uses the default handler, which deletes warnings and rolls back on
        // unresolved errors, so a failed move shows up as a status that is not Committed.
        using var transaction = RevitTransactionHelper.CreateSuppressedTransaction(document, UiStrings.TransactionImportAdjustLevel);
        transaction.Start();
        // Elevation is moved by the difference in project elevation, so the level lands on the
        // storey height even if Elevation is measured from another base; from 3.0 ft to 3.5 ft
        // adds 0.5 ft.
        level.Elevation += toFeet - level.ProjectElevation;
        // Regenerating before the commit makes the new position settle, and lets any failures it
        // causes reach the handler inside this transaction.
        document.Regenerate();

        if (transaction.Commit() != TransactionStatus.Committed)
        {
            Log.Warning($"[Level] Level '{level.Name}' was not moved to {Millimetres(toFeet)} mm: the transaction did not commit.");
            return;
        }

        var derivation = storey.FromWrittenElevation ? "the height written in the storey" : "the position of the storey";
        // The logged end height is read back from the level, not taken from the request, so the
        // log shows where the level actually ended up.
        Log.Info($"[Level] Level '{level.Name}' moved from {Millimetres(fromFeet)} mm to {Millimetres(level.ProjectElevation)} mm to match storey '{storey.Name}' ({derivation}).");

        if (Math.Abs(level.ProjectElevation - toFeet) > ReachedToleranceFeet)
            Log.Warning($"[Level] Level '{level.Name}' is at {Millimetres(level.ProjectElevation)} mm, not at the {Millimetres(toFeet)} mm that was asked for.");
    }

    /// <summary>
    /// Counts what the level would carry on along with it.
    /// </summary>
    /// <remarks>
    /// Levels, grids and every view are contained in a document, and none of them has to sit on a
    /// level to exist or to be used. They are not something the import put on this level, so they
    /// are not something moving it would strand.
    /// </remarks>
    static int CountAttachedElements(Document document, Level level)
    {
        // The level filter returns everything tied to this level, including the level itself and
        // views, which the Count below leaves out.
        using var collector = new FilteredElementCollector(document)
            .WherePasses(new ElementLevelFilter(level.Id));

        return collector
            .WhereElementIsNotElementType()
            .Count(element => element.Id != level.Id
                           && element is not View
                           && element.Category?.CategoryType == CategoryType.Model);
    }

    static string Describe(IReadOnlyList<StoreyHeight> storeys)
        => string.Join(", ", storeys.Select(s => $"'{s.Name}' {Millimetres(s.ElevationFeet)} mm"));

    static string Millimetres(double feet)
        => (feet * MillimetresPerFoot).ToString("0.#", CultureInfo.InvariantCulture);
}
