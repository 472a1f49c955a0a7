using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

/// <summary>
/// Fits the walls the import created to the roofs above them.
/// A vertical wall whose head lies under a roof is attached to that roof; any
/// other wall is given the profile of its source.
/// The roofs are read once from the document for each run.
/// </summary>
internal sealed class WallRoofFitter
{
    private readonly Document _document;
    private readonly Action<Wall, ElementId> _attach;
    private readonly WallProfileEditor _profileEditor;

    /// <param name="attach">
    /// How a wall is attached to a roof; Revit's top attachment when no action
    /// is given.
    /// </param>
    public WallRoofFitter(
        Document document,
        UIApplication uiApplication,
        Action<Wall, ElementId>? attach = null)
    {
        _document = document;
        // The default attaches the wall's top, which makes Revit extend the wall up to the roof.
        _attach = attach ?? ((wall, roofId) => wall.AddAttachment(
            roofId, AttachmentLocation.Top));
        _profileEditor = new WallProfileEditor(document, uiApplication);
    }

    /// <summary>
    /// Fits each wall to the roofs and returns how many walls ended up in each
    /// outcome.
    /// The run stops when the import is cancelled or when the document no
    /// longer accepts changes.
    /// </summary>
    public WallFitSummary Run(
        IReadOnlyList<WallToFit> walls,
        IReadOnlyList<ElementId> roofIds,
        IProgressReporter? progress = null)
    {
        // With no walls, the roofs are not read at all.
        if (walls.Count == 0)
        {
            return new WallFitSummary(0, 0, 0, 0, 0);
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var roofs = new List<RoofSurface>();
        var outcomes = new List<Outcome>();
        try
        {
            foreach (var id in roofIds)
            {
                var roof = ReadRoof(id);
                if (roof is not null)
                {
                    roofs.Add(roof);
                }
            }

            for (var index = 0; index < walls.Count; index++)
            {
                var item = walls[index];
                if (progress is not null && progress.IsCancelled)
                {
                    Log.Info("[WALL] the fitting of walls stopped: the import was cancelled");
                    break;
                }

                // Progress is set to the reporter's own count rather than to the wall index.
                progress?.SetProgress(progress.Count);

                if (_document.GetElement(item.WallId) is not Wall wall
                    || !wall.IsValidObject)
                {
                    // A wall that no longer exists or is invalid is skipped without an outcome, so
                    // it is missing from the summary.
                    continue;
                }

                try
                {
                    outcomes.Add(Fit(wall, item, roofs));
                }
                catch (Exception ex)
                {
                    outcomes.Add(Outcome.Failed);
                    // A failed wall is recorded under the same diagnostic as an approximated or
                    // refused profile.
                    ImportDiagnostics.Current?.RecordWallProfileSimplified();
                    Log.Warning(
                        $"[WALL] wall {item.WallId.Value} could not be fitted: "
                        + $"{ex.GetType().Name}: {ex.Message}");
                }

                // The document is probed after each wall. A failure inside Fit may leave the
                // document unable to start transactions, and that is only noticed here.
                if (AcceptsChanges())
                {
                    continue;
                }

                // Once the document takes no further transaction, every later
                // wall would fail the same way, so the remaining walls are
                // counted as failed and the round stops.
                var rest = walls.Count - index - 1;
                // The remaining walls are counted as failed, so the counts in the summary always
                // add up to the number of walls. The one exception is walls skipped because they
                // are missing or invalid, which are counted nowhere.
                for (var left = 0; left < rest; left++)
                {
                    outcomes.Add(Outcome.Failed);
                    ImportDiagnostics.Current?.RecordWallProfileSimplified();
                }

                Log.Warning(
                    $"[WALL] the document takes no change after wall {item.WallId.Value}, "
                    + $"so the fitting of walls stops: {rest} wall(s) are left as they are");
                break;
            }
        }
        finally
        {
            // The roofs' solids are disposed on every exit, including a cancelled run and an
            // exception thrown out of the loop.
            foreach (var roof in roofs)
            {
                roof.Dispose();
            }
        }

        stopwatch.Stop();
        var summary = new WallFitSummary(
            Count(Outcome.Attached),
            Count(Outcome.Shaped),
            Count(Outcome.Approximated),
            Count(Outcome.Kept),
            Count(Outcome.Failed));
        Log.Info(
            $"[WALL] {summary.Attached} wall(s) attached to a native roof, {summary.Shaped} given the "
            + $"profile of their source, {summary.Approximated} given it with the head held above the "
            + $"foot, {summary.Kept} left as boxes, {summary.Failed} could not be fitted, in "
            + $"{stopwatch.ElapsedMilliseconds} ms");
        return summary;

        int Count(Outcome outcome)
        {
            return outcomes.Count(o => o == outcome);
        }
    }

    /// <summary>
    /// Whether the document still lets a transaction start; the probing
    /// transaction is rolled back at once.
    /// </summary>
    private bool AcceptsChanges()
    {
        try
        {
            // The probe uses a suppressed transaction, so failures raised while it starts produce
            // no dialog.
            using var probe = RevitTransactionHelper.CreateSuppressedTransaction(
                _document,
                UiStrings.TransactionImportCreateWallProfileSketch);
            if (probe.Start() != TransactionStatus.Started)
            {
                return false;
            }

            // The probe only tests whether a transaction can start. Rolling it back leaves the
            // document unchanged.
            probe.RollBack();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private RoofSurface? ReadRoof(ElementId id)
    {
        var element = _document.GetElement(id);
        if (element is null || !element.IsValidObject)
        {
            return null;
        }

        try
        {
            return new RoofSurface(element);
        }
        catch (Exception ex)
        {
            Log.Warning(
                $"[WALL] roof {id.Value} cannot be read, so no wall is fitted to it: "
                + $"{ex.GetType().Name}: {ex.Message}");
            // An unreadable roof is left out of the list, so no wall is evaluated against it.
            return null;
        }
    }

    private Outcome Fit(Wall wall, WallToFit item, IReadOnlyList<RoofSurface> roofs)
    {
        // A slanted wall is never attached to a roof; it is shaped instead.
        if (!WallLocationCurve.IsSlanted(wall) && item.Head is { Count: > 0 } head
                && TryAttachToRoofs(wall, head, roofs))
        {
            // An attached wall keeps no edited profile, so a known foot is dropped and only
            // logged.
            if (item.Foot is not null)
            {
                Log.Info(
                    $"[WALL] wall {wall.Id.Value} is attached to a roof, so the change of its foot is "
                    + $"not drawn: Revit does not attach a wall that has an edited profile");
            }

            return Outcome.Attached;
        }

        return Shape(wall, item);
    }

    /// <summary>
    /// Tries to attach the wall to every roof whose bands cover at least one of
    /// its head samples.
    /// Returns whether the wall was attached to at least one roof.
    /// </summary>
    private bool TryAttachToRoofs(
        Wall wall,
        IReadOnlyList<XYZ> headPoints,
        IReadOnlyList<RoofSurface> roofs)
    {
        var head = headPoints.Select(p => DomainToRevitMapper.AsVector3(p)).ToList();
        var handled = false;
        foreach (var roof in roofs)
        {
            var evaluation = WallRoofFit.Evaluate(
                head, p => roof.BandAt(p.X, p.Y));
            if (evaluation.Covered == 0)
            {
                continue;
            }

            // A roof whose bands do not follow the head is rejected with the evaluation's reason
            // and never attached. One that does is attached and checked, and a rejection from that
            // check is logged like the evaluation's.
            var rejected = evaluation.Follows ? TryAttach(wall, roof, head) : evaluation.Reason;
            if (rejected is not null)
            {
                Log.Info(
                    $"[WALL] wall {wall.Id.Value} is not attached to roof {roof.Id.Value}: {rejected}");
                continue;
            }

            handled = true;
            Log.Info(string.Create(
                CultureInfo.InvariantCulture,
                $"[WALL] wall {wall.Id.Value} attached to roof {roof.Id.Value}: "
                + $"{evaluation.Covered} of {evaluation.Samples} head sample(s) are under it, "
                + $"{evaluation.Worst:0.###} ft the worst outside it"));
        }

        return handled;
    }

    /// <summary>
    /// Gives the wall the profile of its source through the profile editor and
    /// maps the editor's result to an outcome.
    /// </summary>
    private Outcome Shape(Wall wall, WallToFit item)
    {
        var result = _profileEditor.TryShape(wall, item.Head, item.Foot);
        switch (result.Outcome)
        {
            case WallProfileOutcome.Shaped:
                Log.Info(string.Create(
                    CultureInfo.InvariantCulture,
                    $"[WALL] wall {wall.Id.Value} has the profile of its source: "
                    + $"{result.Corners} corner(s), {result.WorstDeviation:0.###} ft the worst difference"));
                return Outcome.Shaped;

            case WallProfileOutcome.Approximated:
                ImportDiagnostics.Current?.RecordWallProfileSimplified();
                Log.Info(string.Create(
                    CultureInfo.InvariantCulture,
                    $"[WALL] wall {wall.Id.Value} has the profile of its source with the head held above the "
                    + $"foot: {result.Corners} corner(s), {result.WorstDeviation:0.###} ft the worst difference"));
                return Outcome.Approximated;

            case WallProfileOutcome.Refused:
                ImportDiagnostics.Current?.RecordWallProfileSimplified();
                Log.Info($"[WALL] wall {wall.Id.Value} stays a box: {result.Reason}");
                return Outcome.Kept;
        }

        // An outcome the switch does not list leaves the wall as a box, but unlike Refused it is
        // not recorded in the diagnostics.
        return Outcome.Kept;
    }

    /// <summary>
    /// Attaches the wall to the roof inside a transaction group, keeps the
    /// attachment only if the wall then stays under the roof at every head
    /// sample, and rolls it back otherwise.
    /// Returns the reason it was rolled back, or null when it was kept.
    /// </summary>
    private string? TryAttach(Wall wall, RoofSurface roof, IReadOnlyList<Vector3> head)
    {
        if (!Wall.IsValidTargetAttachment(_document, roof.Id))
        {
            return "Revit takes this roof as no attachment target";
        }

        var warnings = new List<IReadOnlyList<ElementId>>();
        using var group = new TransactionGroup(
            _document,
            UiStrings.TransactionImportCreateWall(wall.WallType.Name));
        // The group holds the attachment so that it can be rolled back as one step when the check
        // after attaching rejects it. Assimilate merges the kept change into a single undo entry.
        group.Start();

        var failure = _profileEditor.InTransaction(
            UiStrings.TransactionImportCreateWall(wall.WallType.Name),
            () => _attach(wall, roof.Id),
            warnings);
        if (failure is null)
        {
            string? rejected;
            try
            {
                // The check runs after the attachment transaction has ended, so it reads the
                // wall's geometry as Revit regenerated it after attaching.
                rejected = StandingAbove(wall, roof, head);
            }
            catch (Exception ex)
            {
                rejected = $"the wall could not be checked ({ex.GetType().Name}: {ex.Message})";
            }

            if (rejected is null)
            {
                // When Assimilate fails, this returns without RollBack. Disposing the group is
                // then left to the using declaration.
                if (group.Assimilate() != TransactionStatus.Committed)
                {
                    return "Revit did not keep the attachment";
                }

                // The attachment is kept, so the joins Revit reported while
                // attaching are logged.
                WallEditFailuresPreprocessor.LogUnjoined(
                    warnings,
                    $"attach wall {wall.Id.Value} to roof {roof.Id.Value}");
                return null;
            }

            failure = rejected + ", so the attachment is taken back";
        }

        // This is reached on three paths: the transaction failed, the check rejected the wall, or
        // the check threw. Every path rolls back the whole group, so the wall keeps its earlier
        // top.
        group.RollBack();
        return failure;
    }

    /// <summary>
    /// Returns why the attached wall rises more than 0.05 ft above the roof's
    /// underside at one of the head samples, or null when it stays under the
    /// roof everywhere.
    /// </summary>
    private static string? StandingAbove(
        Wall wall, RoofSurface roof, IReadOnlyList<Vector3> head)
    {
        // A roof already marked unreadable cannot be checked, so the attachment is refused rather
        // than kept unchecked.
        if (roof.Unreadable)
        {
            return "the roof could not be read to check the wall";
        }

        using var wallSolids = new SolidSet(wall);
        if (wallSolids.Box is null)
        {
            return "the wall has no geometry to check";
        }

        foreach (var point in head)
        {
            var band = roof.BandAt(point.X, point.Y);
            if (band is null)
            {
                // Head samples outside the roof's bands, or where the wall has no z-range, are
                // skipped. The check passes when no sample can be compared at all.
                continue;
            }

            var reachesRoof = wallSolids.ZRangeAt(point.X, point.Y);
            if (reachesRoof is null)
            {
                continue;
            }

            // Only the top of the wall's z-range at this point is compared with the roof's
            // underside, with 0.05 ft of tolerance. For example, a wall top at 10.04 ft under an
            // underside at 10.00 ft stands 0.04 ft above and passes, while a top at 10.06 ft is
            // rejected.
            var standsAbove = reachesRoof.Value.Item2 - band.Value.Underside;
            if (standsAbove > 0.05)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"the wall stands {standsAbove:0.###} ft above the "
                    + $"underside of the roof at "
                    + $"({point.X:0.###}, {point.Y:0.###})");
            }
        }

        // Reading the roof may have failed while the samples were checked.
        return roof.Unreadable ? "the roof could not be read to check the wall" : null;
    }

    private enum Outcome
    {
        Attached,
        Shaped,
        Approximated,
        Kept,
        Failed
    }

    /// <summary>
    /// A roof of the document, read as solids, with its band cached by the
    /// point asked about.
    /// </summary>
    private sealed class RoofSurface : IDisposable
    {
        private readonly SolidSet _solids;
        private readonly Dictionary<(double X, double Y), RoofBand?> _bands = new();

        public RoofSurface(Element roof)
        {
            Id = roof.Id;
            _solids = new SolidSet(roof);
        }

        public ElementId Id { get; }

        public bool Unreadable { get; private set; }

        /// <summary>
        /// The band of the roof at the given point, or null when the point lies
        /// outside the roof's box, the roof has no band there, or the roof cannot
        /// be read.
        /// </summary>
        public RoofBand? BandAt(double x, double y)
        {
            // When the roof has no box, no bounds check is made, and every point goes to the
            // solids.
            if (Unreadable || (_solids.Box is { } box
                && (x < box.Min.X || x > box.Max.X || y < box.Min.Y || y > box.Max.Y)))
            {
                return null;
            }

            // The cache is keyed by the exact coordinates, so it pays off only when the same point
            // is asked about again, as when the evaluation and then the check after attaching read
            // the same head samples. A cached null also stands for a point with no band.
            if (_bands.TryGetValue((x, y), out var band))
            {
                return band;
            }

            try
            {
                band = _solids.ZRangeAt(x, y) is (var underside, var roof)
                    ? new RoofBand(underside, roof)
                    : null;
                _bands[(x, y)] = band;
                return band;
            }
            catch (Exception ex)
            {
                // Once one read fails, the roof stays unreadable for the rest of the run. Every
                // later BandAt then returns null, so no further wall is attached to this roof, and
                // StandingAbove rejects any attachment already made to it.
                Unreadable = true;
                Log.Warning(
                    $"[WALL] roof {Id.Value} cannot be read, so no wall is fitted to it: "
                    + $"{ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            _solids.Dispose();
        }
    }
}

/// <summary>
/// A wall the import created that may be fitted to a roof.
/// The head and the foot are the wall's sample points; either is null when it
/// is not known.
/// </summary>
internal sealed record WallToFit(
    ElementId WallId,
    IReadOnlyList<XYZ>? Head,
    IReadOnlyList<XYZ>? Foot);

/// <summary>
/// What the wall fitting did with the walls it was given.
/// </summary>
internal sealed record WallFitSummary(
    int Attached,
    int Shaped,
    int Approximated,
    int Kept,
    int Failed);
