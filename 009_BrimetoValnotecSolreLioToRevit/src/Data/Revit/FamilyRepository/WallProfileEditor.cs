/*
 * Reshapes the profile sketch of a straight Revit wall so its outline follows the given head and
 * foot sample points, all inside one transaction group that Revit keeps only on success. TryShape
 * opens the group and calls Shape. Shape maps every point to a pair of distance along the wall and
 * height, builds the new outline with WallProfileOutline, and gives the wall a profile sketch if
 * it has none. It then reads the sketch's rectangular outline and its openings, swaps the four
 * outline edges for the new loop in Replace, and checks the rebuilt wall in ReadBack. Each failure
 * becomes a Refused result with a reason, and Close then keeps or rolls back the group.
 */
using System.Globalization;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

/// <summary>Changes the outline of a Revit wall, in a transaction group.</summary>
internal sealed class WallProfileEditor
{
    /// <summary>
    /// Tolerance within which OnIt counts a sketch endpoint as lying on an outline side, in the
    /// model's feet as the ReadBack messages state; an end at along 9.9995 with u1 = 10 counts as
    /// on it.
    /// </summary>
    private const double OnOutline = 0.001;

    /// <summary>
    /// The one dialog identifier handed to the suppression handler in Replace, which is active
    /// while the edit scope commits.
    /// </summary>
    private const string CommitRefusalDialog = "Dialog_Revit_DocWarnDialog";

    /// <summary>
    /// Reason used when the second build fails with planWide set; the first build's refusal spells
    /// out the same text inline.
    /// </summary>
    private const string NoOutline = "the source is not a box, but its outline has no area or meets itself";

    public WallProfileEditor(Autodesk.Revit.DB.Document document, Autodesk.Revit.UI.UIApplication uiApplication)
    {
        _document = document;
        _uiApplication = uiApplication;
    }

    private readonly Autodesk.Revit.DB.Document _document;
    /// <summary>
    /// Used only to build the dialog suppression handlers around each transaction.
    /// </summary>
    private readonly Autodesk.Revit.UI.UIApplication _uiApplication;

    /// <summary>
    /// Returns the outcome rather than throwing: any exception out of Shape becomes Refused, and
    /// Close then decides whether the group's transactions stay. Either sample list may be null.
    /// </summary>
    public WallProfileResult TryShape(
        Autodesk.Revit.DB.Wall wall,
        IReadOnlyList<Autodesk.Revit.DB.XYZ>? head,
        IReadOnlyList<Autodesk.Revit.DB.XYZ>? foot)
    {
        // Collects the id lists that the failure preprocessors reported in committed transactions;
        // they are logged only if the whole edit was kept.
        List<IReadOnlyList<Autodesk.Revit.DB.ElementId>> unjoined = new();
        // The group carries the same name that Replace gives its edit scope and transaction.
        using var group = new Autodesk.Revit.DB.TransactionGroup(_document, UiStrings.TransactionImportCreateWall(wall.WallType.Name));
        WallProfileResult result;
        try
        {
            // Start sits inside the try, so a failed start becomes Refused and Close then finds a
            // group that is not Started.
            group.Start();
            result = Shape(wall, head, foot, unjoined);
        }
        catch (Exception exception)
        {
            result = Refused(exception.GetType().Name + ": " + exception.Message);
        }

        // Close can turn a success into Refused when Revit does not keep the group, so the log
        // check below reads Close's result, not Shape's.
        result = Close(group, wall, result);
        if (result.Outcome is WallProfileOutcome.Shaped or WallProfileOutcome.Approximated)
        {
            WallEditFailuresPreprocessor.LogUnjoined(unjoined, $"give wall {wall.Id.Value} a profile sketch");
        }

        return result;
    }

    /// <summary>
    /// Commits <paramref name="wall"/>'s edit of its profile, or takes it back.
    /// </summary>
    private static WallProfileResult Close(
        Autodesk.Revit.DB.TransactionGroup group, Autodesk.Revit.DB.Wall wall, WallProfileResult result)
    {
        // A group that never started has nothing to keep or undo.
        if (group.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Started)
        {
            return result;
        }

        // Only a Shaped or Approximated outcome is merged into one undoable step; every other
        // outcome rolls back whatever Shape had committed.
        bool assimilate = result.Outcome is WallProfileOutcome.Shaped or WallProfileOutcome.Approximated;
        try
        {
            if (!assimilate)
            {
                group.RollBack();
                return result;
            }

            return group.Assimilate() == Autodesk.Revit.DB.TransactionStatus.Committed
                ? result
                : Refused("Revit did not keep the edit");
        }
        catch (Exception exception)
        {
            // A failed rollback leaves the original outcome standing, while a failed assimilate
            // turns the result into Refused.
            Log.Warning($"[WALL] the edit of the profile of wall {wall.Id.Value} could not be " +
                $"{(assimilate ? "kept" : "taken back")}: {exception.GetType().Name}: {exception.Message}");
            return assimilate
                ? Refused($"the edit could not be kept ({exception.GetType().Name}: {exception.Message})")
                : result;
        }
    }

    /// <summary>
    /// OnIt(4.0008, 4) is true and OnIt(4.002, 4) is false.
    /// </summary>
    private static bool OnIt(double value, double side) => Math.Abs(value - side) <= OnOutline;

    /// <summary>
    /// Replaces the profile of <paramref name="wall"/>'s sketch.
    /// </summary>
    private WallProfileResult Shape(
        Autodesk.Revit.DB.Wall wall,
        IReadOnlyList<Autodesk.Revit.DB.XYZ>? head,
        IReadOnlyList<Autodesk.Revit.DB.XYZ>? foot,
        List<IReadOnlyList<Autodesk.Revit.DB.ElementId>> unjoined)
    {
        //===================
        // WALL'S DIRECTION
        //===================

        if (wall.Location is not Autodesk.Revit.DB.LocationCurve { Curve: Autodesk.Revit.DB.Line direction })
        {
            return Refused("the wall is not straight"); // an arc wall's outline is not a rectangle at all
        }

        // Any attachment to the wall body stops the edit before anything in the model is changed.
        if (wall.GetAttachmentIds(Autodesk.Revit.DB.AttachmentLocation.Body).Any())
        {
            return Refused("the wall is attached to a roof, and Revit edits no wall that is attached");
        }

        //=====================
        // HEAD/FOOT IN U/Z
        //=====================

        // Along the wall is place relative to its start; across it is not part of the question.
        Autodesk.Revit.DB.XYZ origin = direction.GetEndPoint(0);
        // Only X and Y count, so length is the plan length, and (ux, uy) is a horizontal unit
        // direction even if the line's ends differ in Z.
        Autodesk.Revit.DB.XYZ delta = direction.GetEndPoint(1) - origin;
        double length = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y));
        // Guards the divisions below.
        if (length < 1e-6)
        {
            return Refused("the wall has no length");
        }

        double ux = delta.X / length;
        double uy = delta.Y / length;
        // Along gives a point's signed plan distance from the wall's start, measured along the
        // wall; with start (0,0) and end (10,0), the point (3,2,5) gives 3. Reading pairs that
        // with Z, so each sample becomes a 2D (along, height) corner.
        double Along(Autodesk.Revit.DB.XYZ p) => ((p.X - origin.X) * ux) + ((p.Y - origin.Y) * uy);
        Tekla.Common.Geometry.Vector2 Reading(Autodesk.Revit.DB.XYZ p) => new(Along(p), p.Z);

        // The box's lowest and highest Z give the heights for the first build, which runs before
        // any sketch exists.
        Autodesk.Revit.DB.BoundingBoxXYZ? extent = wall.get_BoundingBox(null);
        if (extent is null)
        {
            return Refused("the wall has no geometry");
        }

        var headCorners = head is not null
            ? head.Select(Reading).ToList()
            : null;

        var footCorners = foot is not null
            ? foot.Select(Reading).ToList()
            : null;

        //==============
        // GEOMETRIES
        //==============

        WallProfileShape? shape = WallProfileOutline.Build(headCorners, footCorners, 0, length, extent.Min.Z, extent.Max.Z, out bool planWide);
        // This first build uses the wall line's own span and box heights, so an unusable source,
        // or a wall that needs no change, is settled before a profile sketch is created. A null
        // shape with planWide false returns Unchanged.
        if (shape is null)
        {
            return planWide
                ? Refused("the source is not a box, but its outline has no area or meets itself")
                : Unchanged;
        }

        //===============================
        // PROFILE (what Revit's own is)
        //===============================

        if (wall.SketchId == Autodesk.Revit.DB.ElementId.InvalidElementId)
        {
            // The sketch is created in its own transaction inside the group; a failure comes back
            // as text, not as an exception.
            string? stirring = InTransaction(
                UiStrings.TransactionImportCreateWallProfileSketch,
                () => wall.CreateProfileSketch(),
                unjoined);
            if (stirring is not null)
            {
                return Refused("Revit could not give the wall a profile sketch: " + stirring);
            }
        }

        // SketchId is read again here because before the creation above it held InvalidElementId.
        if (_document.GetElement(wall.SketchId) is not Autodesk.Revit.DB.Sketch sketch)
        {
            return Refused("the wall has no profile sketch");
        }

        string? outlined = FindOutline(sketch, Along, out ProfileOutline outline);
        if (outlined is not null)
        {
            return Refused(outlined);
        }

        // Inserts are read before the sketch changes, so ReadBack can compare their count
        // afterwards and skip foot samples that lie under them.
        Inserts inserts = ReadInserts(wall, Along);

        //==========
        // OUTLINE
        //==========

        WallProfileShape? built = WallProfileOutline.Build(headCorners, footCorners, outline.U0, outline.U1, outline.Bottom, outline.Top, out planWide);
        // Decides whether ReadBack checks foot samples; it becomes false when the foot is dropped
        // below.
        bool overshoot = footCorners is not null;
        // If the shaped foot would leave an opening outside the outline or run under an insert,
        // the outline is rebuilt from the head samples alone.
        if (built is not null && footCorners is not null && !LeavesOpeningsAlone(built, outline, inserts))
        {
            built = WallProfileOutline.Build(headCorners, null, outline.U0, outline.U1, outline.Bottom, outline.Top, out planWide);
            overshoot = false;
        }

        if (built is null)
        {
            return planWide
                ? Refused(NoOutline)
                : Unchanged;
        }

        // Checked again because a head-only outline can cut an opening too, and the fallback above
        // runs only when foot samples exist.
        if (!Encloses(built, outline))
        {
            return Refused("an opening of the profile would cross the new outline");
        }

        //========
        // BUILD
        //========

        Autodesk.Revit.DB.Plane plane = sketch.SketchPlane.GetPlane();
        // For a slanted wall, points reach the sketch plane by a horizontal move, so they keep
        // their height; otherwise they are projected along the plane's normal.
        bool slanted = WallLocationCurve.IsSlanted(wall);
        // Corners go back to 3D through At, in build order, so Replace can join them into one
        // closed loop.
        string? edited = Replace(
            wall,
            sketch,
            outline.Edges,
            built.Corners.Select(v => At(v.X, v.Y)).ToList());
        if (edited is not null)
        {
            return Refused(edited);
        }

        (string? refusal, double moved) = ReadBack(wall, built, OntoSketchPlane(head), overshoot ? OntoSketchPlane(foot) : null, Along, outline, inserts);
        if (refusal is not null)
        {
            return Refused(refusal + ", so the wall is left as it was");
        }

        // The result carries the corner count and the largest deviation that ReadBack measured.
        return new WallProfileResult(
            built.Approximated ? WallProfileOutcome.Approximated : WallProfileOutcome.Shaped,
            null,
            built.Corners.Count,
            moved);

        // Rebuilds a model point from along and level on the wall line, then puts it on the sketch
        // plane. For a plane through the origin with normal (0,1,0), the point (3, 0.5, 2) becomes
        // (3, 0, 2).
        Autodesk.Revit.DB.XYZ At(double along, double level)
        {
            var on = new Autodesk.Revit.DB.XYZ(origin.X + (ux * along), origin.Y + (uy * along), level);
            return slanted
                ? OntoPlaneHorizontally(on, plane)
                : on - ((on - plane.Origin).DotProduct(plane.Normal) * plane.Normal);
        }

        IReadOnlyList<Autodesk.Revit.DB.XYZ>? OntoSketchPlane(IReadOnlyList<Autodesk.Revit.DB.XYZ>? samples)
        {
            // Samples are returned as given unless the wall is slanted.
            return !slanted || samples is null
                ? samples
                : samples
                    .Select(p => OntoPlaneHorizontally(p, plane))
                    .ToArray();
        }
    }

    /// <returns>
    /// <paramref name="point"/>, moved only horizontally, onto <paramref name="plane"/>.
    /// </returns>
    private static Autodesk.Revit.DB.XYZ OntoPlaneHorizontally(Autodesk.Revit.DB.XYZ point, Autodesk.Revit.DB.Plane plane)
    {
        // The plane's normal, kept horizontal, so every point moves only in X and Y.
        var flat = new Autodesk.Revit.DB.XYZ(plane.Normal.X, plane.Normal.Y, 0);
        // along equals nx² + ny², the share of the normal that the horizontal move can cancel.
        double along = flat.DotProduct(plane.Normal);
        // A horizontal plane cannot be reached by a horizontal move, so the point stays where it
        // is.
        if (Math.Abs(along) < 1e-9)
        {
            return point;
        }

        // Moving by t·flat with t = ((p − o)·n) / along cancels the distance to the plane. With n
        // = (0.6, 0, 0.8), along is 0.36, and a distance of 0.72 gives t = 2, so the point moves
        // by (−1.2, 0, 0).
        return point - (flat * (((point - plane.Origin).DotProduct(plane.Normal) / along)));
    }

    /// <summary>
    /// Whether <paramref name="shape"/> encloses each of <paramref name="outline"/>'s openings.
    /// </summary>
    private static bool Encloses(WallProfileShape shape, ProfileOutline outline)
    {
        // With no openings this is true.
        return outline.Openings.All(curve => WallProfileOutline.Encloses(shape.Corners, curve));
    }

    private static bool LeavesOpeningsAlone(WallProfileShape shape, ProfileOutline outline, Inserts inserts)
    {
        // A shape with a foot is accepted only if it still encloses every opening and no insert's
        // extent lies over a raised foot.
        return Encloses(shape, outline) && !inserts.Extents.Any(insert => WallProfileOutline.InsertOverRaisedFoot(shape.Corners, outline.Bottom, insert));
    }

    private string? FindOutline(Autodesk.Revit.DB.Sketch sketch, Func<Autodesk.Revit.DB.XYZ, double> along, out ProfileOutline outline)
    {
        outline = default;

        // Only the sketch's model curves count; of these, only the straight lines are outline
        // candidates.
        var curves = sketch.GetAllElements()
            .Select(id => _document.GetElement(id))
            .OfType<Autodesk.Revit.DB.ModelCurve>()
            .ToList();
        var lines = curves
            .Where(curve => curve.GeometryCurve is Autodesk.Revit.DB.Line)
            .Select(curve => (Id: curve.Id, A: curve.GeometryCurve.GetEndPoint(0), B: curve.GeometryCurve.GetEndPoint(1)))
            .ToList();

        if (lines.Count < 4)
        {
            return "the profile of the wall has fewer than four edges";
        }

        // The outline's span and heights come from the endpoints of straight edges only, so an arc
        // cannot widen the rectangle.
        var points = lines.SelectMany(line => new[] { line.A, line.B }).ToList();
        double u0 = points.Min(along);
        double u1 = points.Max(along);
        double bottom = points.Min(p => p.Z);
        double top = points.Max(p => p.Z);

        // A line is on the outline when both of its ends sit on the same side of the rectangle,
        // within the OnOutline tolerance.
        bool OnOutline((Autodesk.Revit.DB.ElementId Id, Autodesk.Revit.DB.XYZ A, Autodesk.Revit.DB.XYZ B) line)
        {
            double a = along(line.A);
            double b = along(line.B);
            return OnIt(a, u0) && OnIt(b, u0)
                || OnIt(a, u1) && OnIt(b, u1)
                || OnIt(line.A.Z, bottom) && OnIt(line.B.Z, bottom)
                || OnIt(line.A.Z, top) && OnIt(line.B.Z, top);
        }

        var ids = lines.Where(OnOutline).Select(line => line.Id).ToList();
        // Exactly four such lines are needed, since Replace deletes these and nothing else; an
        // outline side split into two lines therefore fails here.
        if (ids.Count != 4)
        {
            return "the profile of the wall does not have a plain rectangle for an outline";
        }

        // Every other curve, arcs included, becomes an opening polyline of (along, Z) points.
        var openings = curves
            .Where(curve => !ids.Contains(curve.Id))
            .Select(curve => (IReadOnlyList<Tekla.Common.Geometry.Vector2>)curve.GeometryCurve.Tessellate().Select(p => new Tekla.Common.Geometry.Vector2(along(p), p.Z)).ToList())
            .ToList();

        outline = new ProfileOutline(ids, u0, u1, bottom, top, openings);
        return null;
    }

    private Inserts ReadInserts(Autodesk.Revit.DB.Wall wall, Func<Autodesk.Revit.DB.XYZ, double> along)
    {
        // The same query runs again in ReadBack, so the two counts can be compared.
        IList<Autodesk.Revit.DB.ElementId> ids = wall.FindInserts(true, false, false, false);

        var extents = new List<WallInsertExtent>();
        foreach (Autodesk.Revit.DB.ElementId id in ids)
        {
            Autodesk.Revit.DB.Element? element = _document.GetElement(id);
            var points = new List<Autodesk.Revit.DB.XYZ>();
            Autodesk.Revit.DB.BoundingBoxXYZ? box = element?.get_BoundingBox(null);

            if (box is not null)
            {
                // All eight corners of the box are taken through its transform, so the along and Z
                // ranges hold for a box that is not aligned with the axes.
                foreach (double x in new[] { box.Min.X, box.Max.X })
                {
                    foreach (double y in new[] { box.Min.Y, box.Max.Y })
                    {
                        foreach (double z in new[] { box.Min.Z, box.Max.Z })
                        {
                            points.Add(box.Transform.OfPoint(new Autodesk.Revit.DB.XYZ(x, y, z)));
                        }
                    }
                }
            }
            else if (element is Autodesk.Revit.DB.Opening { IsRectBoundary: true } opening)
            {
                // An insert without a bounding box can still give an extent when it is a
                // rectangular Opening.
                points.AddRange(opening.BoundaryRect);
            }

            if (points.Count > 0)
            {
                extents.Add(new WallInsertExtent(
                    points.Min(along),
                    points.Max(along),
                    points.Min(p => p.Z),
                    points.Max(p => p.Z)));
            }
        }

        // Count includes inserts that gave no extent, while Extents holds only those that had
        // points.
        return new Inserts(ids.Count, extents);
    }

    private (string? Complaint, double Moved) ReadBack(
        Autodesk.Revit.DB.Wall wall,
        WallProfileShape shape,
        IReadOnlyList<Autodesk.Revit.DB.XYZ>? head,
        IReadOnlyList<Autodesk.Revit.DB.XYZ>? foot,
        Func<Autodesk.Revit.DB.XYZ, double> along,
        ProfileOutline outline,
        Inserts inserts)
    {
        double moved = 0; // how far off the left wall is, reported even when the complaint is empty
        List<(double From, double To)> bounds;

        try
        {
            // The solids are disposed when the check ends, on every path out of the try.
            using var set = new SolidSet(wall);
            if (set.Box is null)
            {
                return ("the wall has no geometry to check", 0);
            }

            //==========
            // CORNERS
            //==========

            foreach (Autodesk.Revit.DB.XYZ v in head ?? Array.Empty<Autodesk.Revit.DB.XYZ>())
            {
                double position = along(v);
                // A head sample is compared only when the new outline has a head edge within
                // ReadWindow of the sample and the solids have a Z range at that plan point.
                if (WallProfileOutline.HeadBetween(shape.Corners, position - ReadWindow, position + ReadWindow) is { } left
                    && set.ZRangeAt(v.X, v.Y) is { } sides)
                {
                    double height = WallProfileOutline.Outside(left, sides.Item2);
                    moved = Math.Max(moved, Math.Abs(height));
                    // Beyond 0.05 ft the edit is refused; a gap of 0.07 is reported as "+0.07 ft".
                    if (Math.Abs(height) > 0.05)
                    {
                        return ($"the head of the wall is {height.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)} ft from the outline at ({v.X.ToString("0.###", CultureInfo.InvariantCulture)}, {v.Y.ToString("0.###", CultureInfo.InvariantCulture)})", moved);
                    }
                }
            }

            // Plan spans in along of the inserts and of the openings, taken from the X of each
            // opening polyline, which holds along.
            bounds = inserts.Extents
                .Select(insert => (insert.From, insert.To))
                .Concat(outline.Openings.Where(curve => curve.Count > 0).Select(curve => (curve.Min(p => p.X), curve.Max(p => p.X))))
                .ToList();

            foreach (Autodesk.Revit.DB.XYZ v in foot ?? Array.Empty<Autodesk.Revit.DB.XYZ>())
            {
                double position = along(v);
                // A foot sample above an insert or an opening is skipped, since there the solid's
                // lowest Z is not the wall's foot.
                if (bounds.Any(span => position >= span.From && position <= span.To))
                {
                    continue;
                }

                if (WallProfileOutline.FootBetween(shape.Corners, position - ReadWindow, position + ReadWindow) is { } left
                    && set.ZRangeAt(v.X, v.Y) is { } sides)
                {
                    // The foot uses the lower end of the Z range, where the head used the upper
                    // end.
                    double height = WallProfileOutline.Outside(left, sides.Item1);
                    moved = Math.Max(moved, Math.Abs(height));
                    if (Math.Abs(height) > 0.05)
                    {
                        return ($"the foot of the wall is {height.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)} ft from the outline at ({v.X.ToString("0.###", CultureInfo.InvariantCulture)}, {v.Y.ToString("0.###", CultureInfo.InvariantCulture)})", moved);
                    }
                }
            }

            //==========
            // OPENINGS
            //==========

            int count = wall.FindInserts(true, false, false, false).Count;
            // The edit is refused if the reshaping lost or gained an insert.
            if (count != inserts.Count)
            {
                return ($"the wall has {count} opening(s) where it had {inserts.Count}", moved);
            }

            return (null, moved);
        }
        catch (Exception exception)
        {
            // Any exception during the check becomes a complaint and reports no deviation.
            return ($"the wall could not be checked ({exception.GetType().Name}: {exception.Message})", 0);
        }
    }

    /// <summary>
    /// A Box outcome is kept out of assimilation by Close, so a wall that needs no change has its
    /// group rolled back.
    /// </summary>
    private static WallProfileResult Unchanged => new(WallProfileOutcome.Box, null, 0, 0);

    private static WallProfileResult Refused(string reason) => new(WallProfileOutcome.Refused, reason, 0, 0);

    /// <summary>
    /// Runs change in one transaction with dialogs suppressed; it returns null on commit and reason
    /// text otherwise. Ids reported as unjoined are kept only from a committed transaction.
    /// </summary>
    internal string? InTransaction(string name, Action change, List<IReadOnlyList<Autodesk.Revit.DB.ElementId>> unjoined)
    {
        var preprocessor = new WallEditFailuresPreprocessor(true);
        using Autodesk.Revit.DB.Transaction transaction =
            RevitTransactionHelper.CreateSuppressedTransaction(_document, name, preprocessor);

        var suppression = new RevitDialogSuppressionHandler(_uiApplication, null);
        try
        {
            suppression.EnableSuppression();
            transaction.Start();

            change();

            if (transaction.Commit() == Autodesk.Revit.DB.TransactionStatus.Committed)
            {
                unjoined.AddRange(preprocessor.Unjoined);
                return null;
            }

            // The preprocessor's recorded failure, if any, is preferred over the generic message.
            return preprocessor.Failure ?? "Revit rolled the change back";
        }
        catch (Exception exception)
        {
            // A transaction that is still open after an exception is rolled back here, before it
            // is disposed.
            if (transaction.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started)
            {
                transaction.RollBack();
            }

            return exception.GetType().Name + ": " + exception.Message;
        }
        finally
        {
            // Suppression is switched off on every path, including the early returns.
            suppression.DisableSuppression();
        }
    }

    /// <summary>
    /// Swaps the outline edges listed in remove for a closed loop through the points in loop,
    /// within a sketch edit scope. It returns null on success or the reason Revit refused.
    /// </summary>
    private string? Replace(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Sketch sketch, IReadOnlyList<Autodesk.Revit.DB.ElementId> remove, IReadOnlyList<Autodesk.Revit.DB.XYZ> loop)
    {
        string name = UiStrings.TransactionImportCreateWall(wall.WallType.Name);

        var preprocessor = new WallEditFailuresPreprocessor(false);
        var suppression = new RevitDialogSuppressionHandler(_uiApplication, [CommitRefusalDialog]);

        using var editScope = new Autodesk.Revit.DB.SketchEditScope(_document, name);
        try
        {
            // The scope opens before suppression starts, and the edits run in a transaction inside
            // the open scope.
            editScope.Start(wall.SketchId);
            suppression.EnableSuppression();

            string? rewritten = null;
            using (var transaction = RevitTransactionHelper.CreateSuppressedTransaction(_document, name, preprocessor))
            {
                transaction.Start();
                foreach (Autodesk.Revit.DB.ElementId id in remove)
                {
                    _document.Delete(id);
                }

                for (int i = 0; i < loop.Count; i++)
                {
                    // The modulo closes the loop: four corners give the edges 0→1, 1→2, 2→3 and
                    // 3→0.
                    _ = _document.Create.NewModelCurve(
                        Autodesk.Revit.DB.Line.CreateBound(loop[i], loop[(i + 1) % loop.Count]),
                        sketch.SketchPlane);
                }

                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    rewritten = preprocessor.Failure ?? "Revit rolled the edit of the profile back";
                }
            }

            // A failed inner commit returns before the scope commits, so the finally block cancels
            // the scope.
            if (rewritten is not null)
            {
                return rewritten;
            }

            try
            {
                // The scope's commit is where Revit judges the new profile, and the same
                // preprocessor is passed so its failure text is used.
                editScope.Commit(preprocessor);
            }
            catch (Exception exception)
            {
                return "Revit refused the profile: " + (preprocessor.Failure ?? exception.Message);
            }

            // The commit may finish while the preprocessor has still recorded a failure, which
            // also counts as a refusal.
            return preprocessor.Failure is { } refused
                ? "Revit refused the profile: " + refused
                : null;
        }
        finally
        {
            // The scope is still active only when it was not committed, and cancelling it discards
            // the sketch edits.
            if (editScope.IsActive)
            {
                try
                {
                    editScope.Cancel();
                }
                catch (Exception exception)
                {
                    Log.Warning($"[WALL] the edit of the profile of wall {wall.Id.Value} could not be cancelled: " +
                        exception.Message);
                }
            }

            suppression.DisableSuppression();
        }
    }

    /// <summary>
    /// Holds the sketch's rectangular outline: the ids of its four edges, the span in along (U0 to
    /// U1), the Z range, and each remaining curve as an (along, Z) polyline.
    /// </summary>
    private readonly record struct ProfileOutline(
        IReadOnlyList<Autodesk.Revit.DB.ElementId> Edges,
        double U0,
        double U1,
        double Bottom,
        double Top,
        IReadOnlyList<IReadOnlyList<Tekla.Common.Geometry.Vector2>> Openings);

    /// <summary>
    /// Count covers every insert found, and Extents holds only the inserts that had a box or a
    /// rectangular boundary.
    /// </summary>
    private readonly record struct Inserts(int Count, IReadOnlyList<WallInsertExtent> Extents);

    /// <summary>
    /// Half-width in along of the window that ReadBack searches for the new outline's edge around
    /// each sample.
    /// </summary>
    private const double ReadWindow = 0.01;
}
