using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Utils = Brimeto.Valnotec.SolreLioToRevit.Domain.Utils;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Makes a native Revit Roof from the measured plates of a ValnoTec roof
    /// (<see cref="RoofPlan"/>): one part, or one roof per part grouped together.
    /// </summary>
    public class RoofRepository
    {
        /// <summary>
        /// How long one attempt may take before another cannot be afforded.
        /// </summary>
        /// <remarks>
        /// An attempt that made nothing and took this long is not retried, as a
        /// retry would cost as long again.
        /// </remarks>
        private static readonly TimeSpan SlowAttempt = TimeSpan.FromSeconds(5);
        private const string NoTemplateReason = "the project has no roof type with a compound structure to make a roof type from";
        private const string CancelledReason = "the import was cancelled";
        private const double WorkPlaneSpan = 10d;
        private readonly Autodesk.Revit.DB.Document _activeDocument;
        private readonly UIApplication _uiApplication;
        private readonly MaterialRepository _materialRepository;
        private readonly ProjectLevels _projectLevels;
        private bool _noTemplateType;
        private readonly List<ElementId> _nativeRoofIds = new();

        public RoofRepository(Autodesk.Revit.DB.Document activeDocument, UIApplication uiApplication,
            MaterialRepository materialRepository, ProjectLevels projectLevels)
        {
            _activeDocument = activeDocument;
            _uiApplication = uiApplication;
            _materialRepository = materialRepository;
            _projectLevels = projectLevels;
        }

        /// <summary>
        /// The native roofs created by this repository.
        /// </summary>
        internal IReadOnlyList<ElementId> NativeRoofIds => _nativeRoofIds;

        /// <summary>
        /// Tries to make a native roof. Returns a non-built result if it cannot, with a
        /// reason that is logged.
        /// </summary>
        public RoofBuildResult TryCreateRoof(RoofBuildRequest request)
        {
            var result = TryCreateWithFallback(request);

            if (!result.Built)
                Log.Info($"[ROOF] no native roof for '{RoofDiagnostics.NameOnce(request.Name)}': {result.Reason}");

            return result;
        }

        /// <summary>
        /// A roof that Revit refuses as drawn may still be made one plane at a time,
        /// which costs a roof and a group for every plane, so it is the last resort
        /// and is only taken when there are at least two planes.
        /// </summary>
        private RoofBuildResult TryCreateWithFallback(RoofBuildRequest request)
        {
            // Two or more parts are built as a group. Otherwise the whole plan is built as one
            // roof.
            var whole = request.Parts.Count >= 2 ? TryCreateAsMeasuredAfterSnapped(request, request.Parts) : TryCreateAsMeasuredAfterSnapped(request, null);

            // The per-plane fallback is only taken with at least two planes. A single plane would
            // just repeat the whole-roof attempt.
            if (whole.Built || request.Fallback.Count < 2)
                return whole;

            // If a cancel comes after the whole-roof attempt fails, that failure is returned
            // instead of starting the fallback.
            if (Cancelled(request))
                return whole;

            Log.Info($"[ROOF] '{RoofDiagnostics.NameOnce(request.Name)}': {whole.Reason}; one roof per plane instead ({request.Fallback.Count} roofs)");

            var planes = TryCreateAsMeasuredAfterSnapped(request, request.Fallback);

            // When the fallback also fails, both reasons are kept.
            return planes.Built ? planes
                : RoofBuildResult.NotBuilt(whole.Reason + "; one roof per plane: " + planes.Reason);
        }

        /// <summary>
        /// One whole roof, or a resolved list of its parts. What was built from a
        /// snapped plan and taken back is tried once more with the plans as
        /// measured.
        /// </summary>
        private RoofBuildResult TryCreateAsMeasuredAfterSnapped(RoofBuildRequest request, IReadOnlyList<RoofPart>? parts)
        {
            var (result, retryable) = parts == null
                ? TryCreateSingleRoof(request)
                : TryCreateParts(request, parts);

            if (result.Built || !retryable || Cancelled(request))
                return result;

            Log.Info($"[ROOF] '{RoofDiagnostics.NameOnce(request.Name)}': Revit took back what was built from its snapped plan ({result.Reason}); again with the plans as measured");

            // The retry drops the snapped plan, so Build has only the measured plan to try. It is
            // attempted once, and its own retryable flag is ignored.
            return parts == null
                ? TryCreateSingleRoof(request with { Plan = request.Plan with { Snapped = null } }).roof
                : TryCreateParts(request, parts.Select(part => part with { Plan = part.Plan with { Snapped = null } }).ToList()).roof;
        }

        /// <returns>The result and whether a retry with the plans measured is worth while.</returns>
        private (RoofBuildResult roof, bool retryable) TryCreateSingleRoof(RoofBuildRequest request)
        {
            var plan = request.Plan;

            var roofProblem = RoofVerification.CanBuild(plan);

            if (roofProblem != null)
                return (RoofBuildResult.NotBuilt(roofProblem), false);

            // Once no template type has been found, every later roof in this repository fails at
            // once, without opening a transaction.
            if (_noTemplateType)
                return (RoofBuildResult.NotBuilt(NoTemplateReason), false);

            var shortCurve = _activeDocument.Application.ShortCurveTolerance;

            var roofShapeProblem = plan.Extrusion is { } extrusion
                ? ProfileProblem(extrusion, shortCurve)
                : ShortFootprintEdge(plan, shortCurve);

            if (roofShapeProblem != null)
                return (RoofBuildResult.NotBuilt(roofShapeProblem), false);

            var roofTypeName = RoofTypeName(request.Material, plan.ThicknessPerpendicular);

            var failures = new RoofFailuresPreprocessor();
            var dialogHandler = new RevitDialogSuppressionHandler(_uiApplication);

            using var roofTx = RevitTransactionHelper.CreateSuppressedTransaction(
                _activeDocument, UiStrings.TransactionImportCreateRoof(roofTypeName), failures);

            Built? built = null;
            long elapsed = 0;
            string? failure = null;

            try
            {
                // Suppression is switched on before the transaction starts and is always switched
                // off in the finally block.
                dialogHandler.EnableSuppression();
                roofTx.Start();
                var stopwatch = Stopwatch.StartNew();

                (built, failure) = Build(request, roofTypeName);

                elapsed = stopwatch.ElapsedMilliseconds;

                if (failure != null)
                {
                    RollBackIfStarted(roofTx);
                }
                else if (roofTx.Commit() != TransactionStatus.Committed)
                {
                    // If the failures preprocessor took the roof back, its reasons explain why.
                    // Otherwise a generic reason is given.
                    failure = failures.TookTheRoofBack
                        ? string.Join("; ", failures.Reasons)
                        : "Revit rolled the roof back when it was committed";
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                failure = failures.TookTheRoofBack
                    ? string.Join("; ", failures.Reasons)
                    : exception.GetType().Name + ": " + exception.Message;
                RollBackIfStarted(roofTx);
            }
            finally
            {
                dialogHandler.DisableSuppression();
            }

            // A commit can report success while Revit has deleted the roof. The roof has to still
            // exist and be valid before it is recorded.
            if (failure == null && (built == null || _activeDocument.GetElement(built.Id) is not { IsValidObject: true }))
                failure = "Revit rolled the roof back when it was committed";

            // Only a roof that was built from a snapped plan and then lost at or after commit is
            // worth a retry. A failure inside Build leaves built null, so it is never retried.
            if (failure != null)
                return (RoofBuildResult.NotBuilt(failure), built?.Snapping != null);

            // Placement and id are recorded only once the roof is confirmed to exist after commit.
            _projectLevels.Record(built!.Placement);
            _nativeRoofIds.Add(built.Id);

            Log.Info($"[ROOF] native roof built for '{RoofDiagnostics.NameOnce(request.Name)}': type '{roofTypeName}', level '{built.LevelName}', " +
                     $"offset {Num(built.Placement.OffsetFeet)} ft; {BuildDetails(plan, built)}; {built.Summary}; {elapsed} ms");

            return (RoofBuildResult.Success(built.Summary), false);
        }

        /// <summary>
        /// Draws each part on its own and groups them. If one of them will not be
        /// drawn or does not verify, none of them is kept, and the reason names the
        /// part.
        /// </summary>
        private (RoofBuildResult roof, bool retryable) TryCreateParts(RoofBuildRequest request, IReadOnlyList<RoofPart> parts)
        {
            // How long the group took as a whole.
            var stopwatch = Stopwatch.StartNew();

            // Every part is checked before the transaction starts, so a part that cannot be built
            // fails the whole group without drawing anything.
            for (var i = 0; i < parts.Count; i++)
            {
                var problem = RoofVerification.CanBuild(parts[i].Plan);

                if (problem != null)
                    return (RoofBuildResult.NotBuilt(PartReason(parts, i, problem)), false);
            }

            if (_noTemplateType)
                return (RoofBuildResult.NotBuilt(NoTemplateReason), false);

            var shortCurve = _activeDocument.Application.ShortCurveTolerance;

            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i].Plan;

                var shapeProblem = part.Extrusion is { } extrusion
                    ? ProfileProblem(extrusion, shortCurve)
                    : ShortFootprintEdge(part, shortCurve);

                if (shapeProblem != null)
                    return (RoofBuildResult.NotBuilt(PartReason(parts, i, shapeProblem)), false);
            }

            var typeNames = parts.Select(part => RoofTypeName(request.Material, part.Plan.ThicknessPerpendicular)).ToList();

            var failures = new RoofFailuresPreprocessor();
            var dialogHandler = new RevitDialogSuppressionHandler(_uiApplication);

            using var tx = RevitTransactionHelper.CreateSuppressedTransaction(
                _activeDocument, UiStrings.TransactionImportCreateRoof(typeNames[0]), failures);

            var built = new List<Built>();
            var elapsedTimes = new List<long>();
            var ids = new List<ElementId>();
            ElementId? group = null;
            string groupedName = string.Empty;
            string? failure = null;
            string current = string.Empty;

            try
            {
                dialogHandler.EnableSuppression();
                tx.Start();

                for (var i = 0; i < parts.Count && failure == null; i++)
                {
                    // Cancellation is checked only between parts, never before the first one. A
                    // cancel rolls back the parts already drawn.
                    if (i > 0 && Cancelled(request))
                    {
                        failure = CancelledReason;
                        break;
                    }

                    // This is the prefix for any exception thrown while this part is drawn. It is
                    // cleared before grouping, so grouping errors carry no part prefix.
                    current = PartReason(parts, i, string.Empty);

                    // A part request has no parts or fallback of its own, so it is built as a
                    // single roof.
                    var partRequest = request with
                    {
                        Name = RoofDiagnostics.NameOnce(request.Name) + " " + parts[i].Role,
                        Plan = parts[i].Plan,
                        Parts = Array.Empty<RoofPart>(),
                        Fallback = Array.Empty<RoofPart>()
                    };

                    var roofStopwatch = Stopwatch.StartNew();
                    var (part, partFailure) = Build(partRequest, typeNames[i]);

                    if (partFailure != null)
                    {
                        failure = PartReason(parts, i, partFailure);
                        break;
                    }

                    built.Add(part!);
                    elapsedTimes.Add(roofStopwatch.ElapsedMilliseconds);
                    ids.Add(part!.Id);
                }

                current = string.Empty;

                if (failure == null)
                {
                    // The work planes of the extrusion roofs go into the group with them.
                    ids.AddRange(built.Where(part => part.WorkPlane != null).Select(part => part.WorkPlane!));

                    var (grouped, groupFailure) = MakeGroup(request, ids);

                    failure = groupFailure;

                    if (grouped != null)
                    {
                        group = grouped.Id;
                        groupedName = grouped.GroupType.Name;
                    }
                }

                if (failure != null)
                    RollBackIfStarted(tx);
                else if (tx.Commit() != TransactionStatus.Committed)
                    failure = failures.TookTheRoofBack
                        ? string.Join("; ", failures.Reasons)
                        : "Revit rolled the roofs back when they were committed";
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                failure = failures.TookTheRoofBack
                    ? string.Join("; ", failures.Reasons)
                    : current + exception.GetType().Name + ": " + exception.Message;
                RollBackIfStarted(tx);
            }
            finally
            {
                dialogHandler.DisableSuppression();
            }

            // Every member is checked here, including the work planes added to the group, and so
            // is the group itself.
            if (failure == null && (group == null || !IsLive(group) || ids.Any(id => !IsLive(id))))
                failure = "Revit rolled the roofs back when they were committed";

            if (failure != null)
                return (RoofBuildResult.NotBuilt(failure), group != null && built.Any(part => part.Snapping != null));

            var name = RoofDiagnostics.NameOnce(request.Name);

            // When no failure occurred, built and elapsedTimes hold one entry per part, in order.
            for (var i = 0; i < parts.Count; i++)
            {
                _projectLevels.Record(built[i].Placement);
                _nativeRoofIds.Add(built[i].Id);

                Log.Info($"[ROOF] native roof built for '{name}' part={i + 1}/{parts.Count} role='{parts[i].Role}': type '{typeNames[i]}', level '{built[i].LevelName}', " +
                         $"offset {Num(built[i].Placement.OffsetFeet)} ft; {BuildDetails(parts[i].Plan, built[i])}; {built[i].Summary}; {elapsedTimes[i]} ms");
            }

            Log.Info($"[ROOF] native roof group '{groupedName}' made for '{name}': {parts.Count} roofs; {stopwatch.ElapsedMilliseconds} ms");

            return (RoofBuildResult.Success($"{parts.Count} roofs in the group '{groupedName}'") with { Roofs = parts.Count }, false);
        }

        /// <summary>
        /// Groups the roofs of one object and names the group type after it.
        /// </summary>
        private (Autodesk.Revit.DB.Group? group, string? failure) MakeGroup(RoofBuildRequest request, ICollection<ElementId> members)
        {
            var groupTypeName = GroupTypeName(request.Name);

            Autodesk.Revit.DB.Group grouped;

            try
            {
                grouped = _activeDocument.Create.NewGroup(members);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return (null, $"Revit would not make a group of the roofs ({exception.GetType().Name}: {exception.Message})");
            }

            if (grouped == null)
                return (null, "Revit made no group of the roofs");

            // With an empty name, the group keeps the type name Revit gave it.
            if (groupTypeName.Length > 0)
            {
                try
                {
                    grouped.GroupType.Name = groupTypeName;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // The group stands; only its name stays Revit's own.
                    Log.Warning($"[ROOF] The group of '{RoofDiagnostics.NameOnce(request.Name)}' could not be named '{groupTypeName}' " +
                                $"({exception.GetType().Name}: {exception.Message}); Revit's name is kept.");
                }
            }

            return (grouped, null);
        }

        /// <summary>
        /// The name of the group the parts are put in, or nothing when the object
        /// has none. A number is added when the name is taken, so two objects of
        /// the same name both get a group.
        /// </summary>
        private string GroupTypeName(string objectName)
        {
            var baseName = RoofDiagnostics.NameOnce(Utils.SanitizeName(objectName));

            if (baseName.Length == 0)
                return baseName;

            using var collector = new FilteredElementCollector(_activeDocument).OfClass(typeof(GroupType));

            var taken = collector.Select(type => type.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var candidate = baseName;

            // Names are compared case-insensitively, and numbering starts at 2. If "Hall" and
            // "Hall 2" are both taken, the name is "Hall 3".
            for (var number = 2; taken.Contains(candidate); number++)
                candidate = $"{baseName} {number}";

            return candidate;
        }

        private bool IsLive(ElementId id)
        {
            var element = _activeDocument.GetElement(id);

            return element != null && element.IsValidObject;
        }

        private static string PartReason(IReadOnlyList<RoofPart> parts, int index, string reason)
        {
            return $"part {index + 1}/{parts.Count} ({parts[index].Role}): {reason}";
        }

        private static string BuildDetails(RoofPlan plan, Built built)
        {
            var snapping = built.Snapping == null ? string.Empty : " snapped='" + built.Snapping + "'";
            var builder = plan.Extrusion == null ? "Footprint" : "Extrusion";
            var surfaceOnly = plan.SurfaceOnly ? " surface_only=True" : string.Empty;
            var topOfSolid = plan.TopOfSolid ? " top_of_solid=True" : string.Empty;
            var steepUnderside = plan.Extrusion is { SteepUndersideDeviation: > 0 } x ? " steep_dev=" + Num(x.SteepUndersideDeviation) : string.Empty;

            return $"builder={builder} attempt={built.Attempt}/{built.Attempts} underside_dev={Num(plan.UndersideDeviation)}{snapping}{surfaceOnly}{topOfSolid}{steepUnderside}";
        }

        /// <summary>
        /// The loops of a roof: its outline's corners first, then each opening.
        /// </summary>
        private static List<IReadOnlyList<Vector3>> Loops(RoofPlan plan)
        {
            // The outline contributes the start point of each edge. Openings are already point
            // loops.
            var loops = new List<IReadOnlyList<Vector3>> { plan.Outline.Select(edge => edge.Start).ToList() };

            loops.AddRange(plan.Openings);

            return loops;
        }

        /// <returns>Why an edge of the footprint is too short for Revit, or null.</returns>
        private static string? ShortFootprintEdge(RoofPlan plan, double shortCurve)
        {
            var loops = Loops(plan);

            for (var loop = 0; loop < loops.Count; loop++)
            {
                for (var i = 0; i < loops[loop].Count; i++)
                {
                    // The modulo closes the loop with the edge from the last point back to the
                    // first. A loop with a single point gives one edge of zero length, which is
                    // refused.
                    var length = DistanceInPlan(loops[loop][i], loops[loop][(i + 1) % loops[loop].Count]);

                    // An edge exactly at the tolerance is refused too.
                    if (length <= shortCurve)
                    {
                        var edge = loop == 0 ? $"edge {i}" : $"edge {i} of opening {loop - 1}";

                        return $"{edge} is {Num(length)} ft long and Revit takes no curve shorter than {Num(shortCurve)} ft";
                    }
                }
            }

            return null;
        }

        /// <returns>Why the profile of an extrusion roof cannot be drawn, or null.</returns>
        private static string? ProfileProblem(RoofExtrusion extrusion, double shortCurve)
        {
            var profile = extrusion.Profile;

            if (profile.Count < 2)
                return $"the profile has {profile.Count} point(s) and an extrusion roof needs at least two";

            // This is written as a negation so that a NaN length is refused as well.
            if (!(extrusion.Length > 0))
                return "the roof runs " + Num(extrusion.Length) + " ft along its direction";

            // The profile is open, so there is no closing segment from the last point back to the
            // first.
            for (var i = 0; i + 1 < profile.Count; i++)
            {
                var length = Distance(profile[i], profile[i + 1]);

                if (length <= shortCurve)
                    return $"segment {i} of the profile is {Num(length)} ft long and Revit takes no curve shorter than {Num(shortCurve)} ft";
            }

            return null;
        }

        /// <summary>
        /// How far apart the offsets of the same edge in two plans may be.
        /// </summary>
        private const double PlateNoise = 0.0001;

        private (Built? built, string? failure) Build(RoofBuildRequest request, string typeName)
        {
            var plan = request.Plan;

            var existingRoofType = FindRoofType(typeName);
            var roofType = existingRoofType ?? CreateRoofType(typeName, request.Material, plan.ThicknessPerpendicular);

            if (roofType == null)
                return (null!, NoTemplateReason);

            // This has to come before the lowest elevation is read, because an existing type found
            // by name can carry a layer of a different thickness than the plan. That re-derives
            // the extrusion's Lowest and Volume.
            plan = WithLayerOf(plan, roofType);

            var extrusion = plan.Extrusion;
            // The level is chosen from the roof's lowest point. For an extrusion that is the
            // predicted lowest edge; for a footprint it is the eave elevation less the vertical
            // thickness.
            var lowestElevation = extrusion?.Lowest ?? plan.EaveElevation - plan.ThicknessVertical;
            var placement = _projectLevels.ChooseRoofFor(lowestElevation);
            var level = _projectLevels.Resolve(_activeDocument, placement.Level);

            if (level == null)
                return (null!, "the level '" + placement.Level.Name + "' is missing from the project");

            var snapped = extrusion == null ? plan.Snapped : null;

            // For a footprint roof with a snapped plan, both plans are tried. The snapped plan
            // goes first only when it keeps every outline edge's offset within PlateNoise of the
            // measured plan; otherwise the measured plan goes first and the snapped plan is the
            // retry. An extrusion roof never has a snapped plan here, so it gets a single attempt.
            var tried = snapped == null
                ? new[] { plan }
                : SamePlates(plan, snapped)
                    ? new[] { snapped, plan }
                    : new[] { plan, snapped };

            var step = 0;
            Attempt attempt;
            Autodesk.Revit.DB.RoofBase roof;

            do
            {
                if (step > 0 && Cancelled(request))
                    return (null!, CancelledReason);

                var stopwatch = Stopwatch.StartNew();
                // Every attempt except the last may be rolled back and retried. The last attempt
                // is committed without MakeAttempt's checks, so Build repeats them itself after
                // the loop.
                attempt = MakeAttempt(request, tried[step], plan, roofType, level, placement, canRetry: step + 1 < tried.Length);
                step++;

                // This names the plan the next attempt would use, for the log and the failure
                // text. When no next attempt exists, it reads as the measured plan.
                var plans = step < tried.Length && ReferenceEquals(tried[step], snapped) ? "the snapped plan" : "the plan as measured";

                // An attempt that made nothing and took longer than an attempt is
                // allowed to take is not retried: another would cost as long.
                if (attempt.Retry && attempt.Empty && stopwatch.Elapsed > SlowAttempt)
                    return (null!, $"attempt {step} took {Num(stopwatch.Elapsed.TotalSeconds)} s and {attempt.Failure}; {plans} is not tried, as it would take as long");

                if (attempt.Retry)
                    Log.Info($"[ROOF] '{RoofDiagnostics.NameOnce(request.Name)}': attempt {step} {attempt.Failure}; attempt {step + 1} with {plans}");
            }
            while (attempt.Retry);

            if (attempt.Failure != null)
                return (null!, attempt.Failure);

            if (attempt.Measurement.Volume <= 0)
                return (null!, "Revit made a roof with no solid");

            // Which plan the roof was made from: the one of the last attempt.
            var measured = tried[step - 1];

            roof = attempt.Roof;

            // A footprint must keep one profile for each loop of the plan it was
            // drawn from.
            if (roof is FootPrintRoof footprint)
            {
                // This check is repeated here because the last attempt is not checked in
                // MakeAttempt. The count includes the outline, so a plan with two openings needs
                // three profiles.
                var kept = footprint.GetProfiles().Size;

                if (kept != Loops(measured).Count)
                    return (null!, $"Revit made a footprint of {kept} loop(s) from an outline and {measured.Openings.Count} opening(s)");
            }

            // Verified against the plan again, also when no retry was left.
            var verification = RoofVerification.Compare(plan, attempt.Measurement);

            if (!verification.Matches)
            {
                Log.Info("[ROOF] The roof made for '" + RoofDiagnostics.NameOnce(request.Name) + "' differs from its plan: " + verification.Summary);

                return (null!, "the roof Revit made differs from the plan: "
                    + string.Join("; ", verification.Differences));
            }

            // An extrusion roof sits on its level without an offset; a footprint
            // roof keeps the offset it was given.
            var extruded = extrusion != null ? placement with { OffsetFeet = 0 } : placement;

            return (new Built(roof.Id, extruded, level.Name, verification.Summary, step, tried.Length,
                ReferenceEquals(measured, plan) ? null : measured.Snapping, attempt.WorkPlane), null);
        }

        /// <summary>
        /// Whether the snapped plan keeps the offset of every outline edge of the
        /// plan, in which case the snapped plan is tried first.
        /// </summary>
        private static bool SamePlates(RoofPlan plan, RoofPlan snapped)
        {
            // Edges are paired by index. Outlines with different edge counts never count as the
            // same plates.
            return plan.Outline.Count == snapped.Outline.Count
                && plan.Outline.Zip(snapped.Outline).All(pair =>
                    Math.Abs(pair.First.Offset - pair.Second.Offset) <= PlateNoise);
        }

        /// <summary>
        /// Re-derives an extrusion roof's volume and lowest edge at the thickness
        /// of the single layer of the roof type it is drawn in, and returns the
        /// plan with them.
        /// </summary>
        private static RoofPlan WithLayerOf(RoofPlan plan, RoofType roofType)
        {
            // Only an extrusion roof drawn in a single-layer type is re-derived.
            if (plan.Extrusion is not { } extrusion || roofType.GetCompoundStructure() is not { LayerCount: 1 } structure)
                return plan;

            var thickness = structure.GetLayerWidth(0);

            // If the type's layer matches the plan's thickness, the plan is kept as it is.
            // Otherwise the volume and lowest edge are predicted again at the layer's width.
            if (Math.Abs(thickness - plan.ThicknessPerpendicular) <= 1e-9)
                return plan;

            var (volume, lowest) = RoofExtrusionAnalysis.Predict(extrusion, thickness);

            return plan with { Extrusion = extrusion with { Volume = volume, Lowest = lowest } };
        }

        /// <summary>
        /// Draws the roof in its own sub-transaction and measures what Revit made,
        /// so a roof that the check refuses is gone before the next is tried.
        /// </summary>
        private Attempt MakeAttempt(RoofBuildRequest request, RoofPlan candidate, RoofPlan measured, RoofType roofType,
            Level level, LevelPlacement placement, bool canRetry)
        {
            // Each attempt runs in its own sub-transaction so that a refused roof is removed
            // before the next plan is drawn within the same outer transaction.
            using var attempt = new SubTransaction(_activeDocument);

            if (attempt.Start() != TransactionStatus.Started)
                return new Attempt(null!, null!, "Revit would not start the sub-transaction of the roof", false);

            try
            {
                var (roof, workPlane, drawFailure) = DrawRoof(request, candidate, roofType, level, placement);

                if (roof == null)
                    return canRetry
                        ? Roll("was refused (" + drawFailure + ")")
                        : new Attempt(null!, null!, drawFailure, false);

                var measurement = RoofMeasurer.Measure(roof);

                // When no retry is left, the empty roof is committed in the sub-transaction. Build
                // then refuses it, and its failure rolls back the outer transaction.
                if (measurement.Volume <= 0 && canRetry)
                    return Roll("made a roof with no solid", empty: true);

                if (canRetry && roof is FootPrintRoof kept && kept.GetProfiles().Size != Loops(candidate).Count)
                    return Roll($"made a footprint of {kept.GetProfiles().Size} loop(s) from {Loops(candidate).Count}");

                if (canRetry)
                {
                    var verification = RoofVerification.Compare(measured, measurement);

                    // Even a snapped candidate is compared with the measured plan. Only the first
                    // difference goes into the retry reason.
                    if (verification != null && !verification.Matches)
                        return Roll("made a roof that differs from the plan (" + verification.Differences[0] + ")");
                }

                if (attempt.Commit() != TransactionStatus.Committed)
                    return new Attempt(null!, null!, "Revit rolled the roof back when its attempt was committed", false);

                return new Attempt(roof, measurement, null, false, workPlane);
            }
            catch (Exception exception) when (canRetry && exception is not OutOfMemoryException)
            {
                return Roll($"failed ({exception.GetType().Name}: {exception.Message})");
            }
            finally
            {
                // Whatever was not committed is rolled back.
                if (attempt.GetStatus() == TransactionStatus.Started)
                    attempt.RollBack();
            }

            // This rolls back before returning, so the refused roof is gone by the time the next
            // attempt draws.
            Attempt Roll(string why, bool empty = false)
            {
                if (attempt.GetStatus() == TransactionStatus.Started)
                    attempt.RollBack();

                return new Attempt(null!, null!, why, true) { Empty = empty };
            }
        }

        /// <summary>
        /// Draws the roof as an extrusion when the plan has one, and as a footprint
        /// otherwise.
        /// </summary>
        private (RoofBase? roof, ElementId? workPlane, string? failure) DrawRoof(
            RoofBuildRequest request, RoofPlan plan, RoofType roofType, Level level, LevelPlacement placement)
        {
            var extrusion = plan.Extrusion;

            if (extrusion != null)
            {
                var (drawn, workPlane, why) = DrawExtrusionRoof(request, extrusion, roofType, level);

                return (drawn, workPlane, why);
            }

            var (footprint, reason) = DrawFootprintRoof(request, plan, roofType, level, placement);

            return (footprint, null, reason);
        }

        /// <summary>
        /// Draws the outline and openings of the plan as a footprint roof on the
        /// level, and sets the slope and offset of each outline edge.
        /// </summary>
        private (FootPrintRoof? roof, string? failure) DrawFootprintRoof(
            RoofBuildRequest request, RoofPlan plan, RoofType roofType, Level level, LevelPlacement placement)
        {
            var loops = Loops(plan);

            var curves = new CurveArray();

            // The outline and every opening go into one curve array. The number of model curves
            // Revit returns must equal the total number of edges across all loops.
            foreach (var loop in loops)
                for (var i = 0; i < loop.Count; i++)
                {
                    var start = loop[i];
                    var end = loop[(i + 1) % loop.Count];

                    curves.Append(Line.CreateBound(
                        new XYZ(start.X, start.Y, level.Elevation),
                        new XYZ(end.X, end.Y, level.Elevation)));
                }

            ModelCurveArray mapping;
            FootPrintRoof roof;

            try
            {
                mapping = new ModelCurveArray();
                roof = _activeDocument.Create.NewFootPrintRoof(curves, level, roofType, out mapping);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return (null, $"Revit would not take the outline as a footprint ({exception.GetType().Name}: {exception.Message})");
            }

            var expectedEdges = loops.Sum(loop => loop.Count);

            if (mapping == null || mapping.Size != expectedEdges)
                return (null, $"Revit made {mapping?.Size ?? 0} footprint edge(s) from {expectedEdges}");

            // Each plan edge is matched to the footprint edge with the same end
            // points, so its slope is set on the right curve.
            var footprint = Enumerable.Range(0, mapping.Size).Select(i => mapping[i].GeometryCurve).ToList();
            var taken = new HashSet<int>();

            // Only outline edges get a slope and an offset. Opening edges keep what Revit gives
            // them.
            for (var i = 0; i < plan.Outline.Count; i++)
            {
                var edge = plan.Outline[i];
                var end = plan.Outline[(i + 1) % plan.Outline.Count].Start;

                var match = FindModelCurve(footprint, edge.Start, end, taken);

                if (match < 0)
                    return (null, $"Revit's footprint has no edge from ({Num(edge.Start.X)}, {Num(edge.Start.Y)}) to ({Num(end.X)}, {Num(end.Y)})");

                taken.Add(match);

                var curve = mapping[match];

                roof.set_DefinesSlope(curve, edge.DefinesSlope);

                if (edge.DefinesSlope)
                {
                    roof.set_SlopeAngle(curve, edge.Slope);

                    // An offset is set only on a slope-defining edge and only when it is non-zero.
                    if (edge.Offset != 0)
                        roof.set_Offset(curve, edge.Offset);
                }
            }

            var baseOffset = roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);

            // If Set returns false, the roof is failed as well, the same as a missing or read-only
            // parameter.
            if (baseOffset == null || baseOffset.IsReadOnly || !baseOffset.Set(placement.OffsetFeet))
                return (null, "the base offset of the roof could not be set");

            WriteTagAndInformation(roof, request);
            // Geometry is regenerated so the measurement that follows sees the roof with its
            // slopes and offsets.
            _activeDocument.Regenerate();

            return (roof, null);
        }

        private (ExtrusionRoof? roof, ElementId? workPlane, string? failure) DrawExtrusionRoof(
            RoofBuildRequest request, RoofExtrusion extrusion, RoofType roofType, Level level)
        {
            var profile = extrusion.Profile;
            var origin = ToXyz(profile[0]);

            // The work plane's direction runs from the first profile point to the last, in plan. A
            // profile whose ends coincide in plan gives no direction and is refused.
            var along = profile[^1].X - profile[0].X;
            var across = profile[^1].Y - profile[0].Y;
            var alongLength = Math.Sqrt(along * along + across * across);

            if (alongLength <= 1e-9)
                return (null, null, "the profile does not run along a vertical plane");

            // The work plane is vertical and runs from the first point of the
            // profile towards its last.
            var direction = new XYZ(along / alongLength, across / alongLength, 0);

            // These three points span a vertical plane: the origin, a point WorkPlaneSpan (10 ft)
            // along the direction, and a point the same distance straight up.
            var (workPlane, why) = MakeWorkPlane(origin, origin + direction * WorkPlaneSpan, origin + XYZ.BasisZ * WorkPlaneSpan);

            if (workPlane == null)
                return (null, null, why);

            var curves = new CurveArray();

            for (var i = 0; i + 1 < profile.Count; i++)
                curves.Append(Line.CreateBound(ToXyz(profile[i]), ToXyz(profile[i + 1])));

            // The roof runs along the extrusion's direction, on whichever side of
            // the work plane that is.
            var normal = workPlane.Normal;
            // The extrusion end takes its sign from the side of the plane's normal that the
            // extrusion's direction lies on. The roof runs from 0 to that end.
            var alongNormal = normal.DotProduct(new XYZ(extrusion.Direction.X, extrusion.Direction.Y, extrusion.Direction.Z))
                > 0 ? extrusion.Length : -extrusion.Length;

            ExtrusionRoof extruded;

            try
            {
                extruded = _activeDocument.Create.NewExtrusionRoof(curves, workPlane, level, roofType, 0, alongNormal);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return (null, null, $"Revit would not take the profile as an extrusion roof ({exception.GetType().Name}: {exception.Message})");
            }

            try
            {
                // The ends of the roof are cut plumb.
                if (extruded.EaveCuts != EaveCutterType.TwoCutPlumb)
                    extruded.EaveCuts = EaveCutterType.TwoCutPlumb;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return (null, null, $"the ends of the roof could not be cut plumb ({exception.GetType().Name}: {exception.Message})");
            }

            WriteTagAndInformation(extruded, request);
            _activeDocument.Regenerate();

            return (extruded, workPlane.Id, null);
        }

        /// <summary>
        /// Makes the plane the roof's profile is drawn on, in the project's floor
        /// plan view or else the active view.
        /// </summary>
        private (ReferencePlane? plane, string? failure) MakeWorkPlane(XYZ bubble, XYZ free, XYZ third)
        {
            var views = new List<View>();

            using (var collector = new FilteredElementCollector(_activeDocument).OfClass(typeof(ViewPlan)))
            {
                var plans = collector.Cast<ViewPlan>().Where(v => !v.IsTemplate).ToList();
                // Template views are skipped. A floor plan is preferred, then any plan view.
                var floorPlan = plans.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan) ?? plans.FirstOrDefault();

                if (floorPlan != null)
                    views.Add(floorPlan);
            }

            var active = _activeDocument.ActiveView;

            // The active view is tried last, and only when it is not the plan already chosen.
            if (active != null && views.All(v => v.Id != active.Id))
                views.Add(active);

            string? reason = null;

            foreach (var view in views)
            {
                try
                {
                    return (_activeDocument.Create.NewReferencePlane2(bubble, free, third, view), null);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // The first failure is kept as the reason, even if later views also fail.
                    reason ??= exception.GetType().Name + ": " + exception.Message;
                }
            }

            return (null, "Revit would not make the work plane of the roof ("
                + (reason ?? "the project has no view to make it in") + ")");
        }

        /// <summary>
        /// Writes the ValnoTec tag into the roof's comments and the product
        /// information into its parameters.
        /// </summary>
        private static void WriteTagAndInformation(Autodesk.Revit.DB.Element roof, RoofBuildRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request.Tag))
            {
                var mark = roof.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                var tag = mark != null && !mark.IsReadOnly && mark.Set("ValnoTec tag: " + request.Tag);

                // Worth a log line rather than the failure: the roof is what was
                // built, and the tag is the only thing that did not stick.
                if (!tag)
                    Log.Warning($"[ROOF] The ValnoTec tag '{request.Tag}' could not be written on the roof of '{RoofDiagnostics.NameOnce(request.Name)}'.");
            }

            EntityProductInformationParameterWriter.Apply(roof, request.Information);
        }

        /// <returns>Which footprint edge is the plan edge from <paramref name="start"/> to <paramref name="end"/>.</returns>
        private static int FindModelCurve(IReadOnlyList<Curve> footprint, Vector3 start, Vector3 end, HashSet<int> taken)
        {
            // Points count as the same within 0.001 ft in plan, with height ignored.
            bool Near(XYZ point, Vector3 expected) =>
                Math.Sqrt((point.X - expected.X) * (point.X - expected.X) +
                          (point.Y - expected.Y) * (point.Y - expected.Y)) <= 0.001;

            for (var i = 0; i < footprint.Count; i++)
            {
                if (taken.Contains(i))
                    continue;

                var curve = footprint[i];

                if (curve == null)
                    continue;

                var endA = curve.GetEndPoint(0);
                var endB = curve.GetEndPoint(1);

                // An edge may match in either direction. Indices already taken are skipped, so two
                // identical plan edges land on two different footprint curves.
                if ((Near(endA, start) && Near(endB, end)) || (Near(endA, end) && Near(endB, start)))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Rolls the transaction back if it is still open.
        /// </summary>
        private static void RollBackIfStarted(Autodesk.Revit.DB.Transaction transaction)
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();
        }

        /// <summary>
        /// A request without a cancellation callback is never cancelled.
        /// </summary>
        private static bool Cancelled(RoofBuildRequest request) =>
            request.IsCancelled?.Invoke() == true;

        /// <returns>The length between <paramref name="a"/> and <paramref name="b"/> across the plan, ignoring the height.</returns>
        private static double DistanceInPlan(Vector3 a, Vector3 b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <returns>The length between <paramref name="a"/> and <paramref name="b"/>.</returns>
        private static double Distance(Vector3 a, Vector3 b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        /// <returns><paramref name="point"/> as a Revit point.</returns>
        private static XYZ ToXyz(Vector3 point)
        {
            return new XYZ(point.X, point.Y, point.Z);
        }

        /// <returns><paramref name="value"/> rounded for a log message.</returns>
        private static string Num(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <returns>The name given to one type of roof for <paramref name="material"/> a roof this thick across.</returns>
        private static string RoofTypeName(Domain.Model.Material material, double thicknessAcross)
        {
            // The thickness is rounded to whole millimetres. For example, 179.6 mm and 180.4 mm
            // both give "... - 180mm Roof", so they share one type.
            var thicknessMm = UnitUtils.ConvertFromInternalUnits(thicknessAcross, UnitTypeId.Millimeters);

            return Utils.SanitizeName(material.Name + " - " + thicknessMm.ToString("0", CultureInfo.InvariantCulture) + "mm Roof");
        }

        private Autodesk.Revit.DB.RoofType? FindRoofType(string roofName)
        {
            using var collector = new FilteredElementCollector(_activeDocument).OfClass(typeof(Autodesk.Revit.DB.RoofType));

            return collector.FirstOrDefault(rt => rt.Name == roofName) as Autodesk.Revit.DB.RoofType;
        }

        /// <summary>
        /// Duplicates a roof type that has a compound structure and gives the copy
        /// a single structural layer of the material at the given thickness.
        /// </summary>
        private Autodesk.Revit.DB.RoofType? CreateRoofType(string roofName, Domain.Model.Material material, double thickness)
        {
            using var collector = new FilteredElementCollector(_activeDocument).OfClass(typeof(Autodesk.Revit.DB.RoofType));

            // The first roof type with a compound structure serves as the template. Its layers are
            // then replaced entirely.
            if (collector.FirstOrDefault(rt => rt is Autodesk.Revit.DB.RoofType { } roofType && roofType.GetCompoundStructure() != null) is not Autodesk.Revit.DB.RoofType template)
            {
                // This flag is never cleared, so the missing template is reported only once per
                // repository.
                _noTemplateType = true;
                Log.Error("Could not find any Roof type with a compound structure to use as a template; no native roof can be created in this project.");
                return null;
            }

            // The throws here happen inside the caller's transaction. The caller catches them,
            // turns them into a failure, and rolls back.
            var newRoofType = template.Duplicate(roofName) as Autodesk.Revit.DB.RoofType
                ?? throw new InvalidOperationException($"Failed to create the roof type \"{roofName}\".");

            var cs = newRoofType.GetCompoundStructure();

            var newRoofMaterial = _materialRepository.GetOrCreateMaterial(_activeDocument, roofName, material);

            cs.SetLayers(new List<CompoundStructureLayer>
            {
                // One layer with the structure function.
                new(thickness, MaterialFunctionAssignment.Structure, newRoofMaterial.Id)
            });

            // This initialisation only satisfies the out parameter. IsValid fills it.
            var errors = default(IDictionary<int, CompoundStructureError>)!;

            if (!cs.IsValid(_activeDocument, out errors, out _))
            {
                Log.Error($"CompoundStructure validation failed for roof '{roofName}' with thickness {thickness}:");

                foreach (var kvp in errors)
                    Log.Error($"  - Layer {kvp.Key}: {kvp.Value}");

                throw new InvalidOperationException($"The compound structure of roof type \"{roofName}\" is not valid.");
            }

            newRoofType.SetCompoundStructure(cs);
            return newRoofType;
        }

        /// <summary>
        /// What is recorded of one roof that was built.
        /// </summary>
        private sealed record Built(ElementId Id, LevelPlacement Placement, string LevelName, string Summary, int Attempt, int Attempts, string? Snapping, ElementId? WorkPlane = null);

        private sealed record Attempt(RoofBase Roof, RoofMeasurement Measurement, string? Failure, bool Retry, ElementId? WorkPlane = null)
        {
            /// <summary>
            /// Whether the attempt made a roof with no solid.
            /// </summary>
            public bool Empty { get; init; }
        }
    }
}
