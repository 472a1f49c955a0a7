using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>
/// Per-run accounting of import anomalies: Revit warning notifications swallowed by the
/// preprocessor, critical Revit errors that were auto-resolved, and geometry the importer could
/// not represent faithfully. Every run can report them through the completion message and the
/// task result, independently of any log sink.
/// </summary>
public sealed class ImportDiagnostics
{
    private int _suppressedWarnings;
    private int _unhandledWarnings;
    private int _autoResolvedErrors;
    private int _criticalErrors;
    private int _geometryFallbacks;
    private int _geometryErrors;
    private int _roofFallbacks;
    private int _nativeRoofObjects;
    private int _nativeRoofElements;
    private int _roofGroups;
    private int _curtainWallFallbacks;
    private int _curtainWallsWithoutDepth;
    private int _geometryDiscards;
    private int _curvedWallsCreated;
    private int _curvedWallChordFallbacks;
    private int _curvedWallsSkipped;
    private int _curvedWallsKeptStraight;
    private int _curvedWallMismatches;
    private int _slantedWallsCreated;
    private int _slantedWallsNotNative;
    private int _slantedWallsRevitRefused;
    private int _wallProfilesSimplified;
    private int _removedFaces;
    private int _filledOpenings;
    private int _skippedInstances;

    /// <summary>
    /// One shared instance for the whole process. Any code that records to it affects the same
    /// tallies.
    /// </summary>
    public static ImportDiagnostics? Current { get; set; }

    public void RecordSuppressedWarning() => Interlocked.Increment(ref _suppressedWarnings);

    // Keyed by description so the completion message can say which warning classes were
    // suppressed. The distinct-kind map is capped so a pathological import cannot spend its
    // memory on diagnostics.
    private const int MaxWarningKinds = 50;
    private const string NoWarningDescription = "(no description)";
    private readonly object _warningKindsGate = new();
    private readonly Dictionary<string, int> _warningKinds = new(StringComparer.Ordinal);
    private int _otherWarningOccurrences;

    /// <summary>
    /// The total counter is always incremented, even when the description lands in the overflow
    /// bucket. SuppressedWarnings therefore counts every occurrence, while the per-kind map may
    /// hold only part of them.
    /// </summary>
    public void RecordSuppressedWarning(string description)
    {
        RecordSuppressedWarning();
        // Blank or null descriptions share one placeholder key. Other descriptions are trimmed, so
        // " X " and "X" count as the same kind.
        var key = string.IsNullOrWhiteSpace(description) ? NoWarningDescription : description.Trim();
        lock (_warningKindsGate)
        {
            // A kind already in the map keeps counting after the cap is reached. Only new kinds
            // are turned away.
            if (_warningKinds.TryGetValue(key, out var seen))
            {
                _warningKinds[key] = seen + 1;
                return;
            }

            // Once 50 distinct kinds are held, each occurrence of any further kind adds to
            // _otherWarningOccurrences, and that kind is never named. The map's size is bounded
            // this way.
            if (_warningKinds.Count < MaxWarningKinds)
                _warningKinds[key] = 1;
            else
                _otherWarningOccurrences++;
        }
    }

    /// <summary>
    /// Ordered by count, highest first, with ordinal name order breaking ties, so the same
    /// recordings always give the same list and the same summary text.
    /// </summary>
    public IReadOnlyList<(string Description, int Count)> SuppressedWarningKinds
    {
        get
        {
            lock (_warningKindsGate)
            {
                return _warningKinds
                    .OrderByDescending(pair => pair.Value)
                    .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => (Description: pair.Key, pair.Value))
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Returns null only when neither the map nor the overflow bucket holds anything. With 12 kinds
    /// and maxKinds 5, five kinds are listed, followed by "; 7 more kind(s)".
    /// </summary>
    public string? DescribeSuppressedWarnings(int maxKinds = 5)
    {
        var kinds = SuppressedWarningKinds;
        int otherOccurrences;
        lock (_warningKindsGate)
            otherOccurrences = _otherWarningOccurrences;
        if (kinds.Count == 0 && otherOccurrences == 0)
            return null;

        var builder = new StringBuilder();
        // The "kind(s)" figure counts only the mapped kinds. Kinds turned away by the cap are
        // reported separately, as occurrences.
        builder.Append(FormattableString.Invariant($"{SuppressedWarnings} Revit warning(s) suppressed in {kinds.Count} kind(s)"));
        var shown = kinds.Take(maxKinds).ToList();
        if (shown.Count > 0)
            builder.Append(": ").Append(string.Join("; ", shown.Select(kind => FormattableString.Invariant($"{kind.Count} x '{kind.Description}'"))));
        // A maxKinds of zero or less lists no kind. All kinds then fall into the "more kind(s)"
        // tail.
        if (kinds.Count > shown.Count)
            builder.Append(FormattableString.Invariant($"; {kinds.Count - shown.Count} more kind(s)"));
        if (otherOccurrences > 0)
            builder.Append(FormattableString.Invariant($"; {otherOccurrences} more occurrence(s) of other kinds"));
        return builder.ToString();
    }

    public void RecordUnhandledWarning() => Interlocked.Increment(ref _unhandledWarnings);

    public void RecordAutoResolvedError() => Interlocked.Increment(ref _autoResolvedErrors);

    public void RecordCriticalError() => Interlocked.Increment(ref _criticalErrors);

    public void RecordGeometryFallbacks(int count) => Interlocked.Add(ref _geometryFallbacks, count);

    public void RecordGeometryErrors(int count) => Interlocked.Add(ref _geometryErrors, count);

    /// <summary>
    /// A roof fallback also counts as a geometry fallback, so GeometryFallbacks already includes
    /// RoofFallbacks.
    /// </summary>
    public void RecordRoofFallback()
    {
        Interlocked.Increment(ref _roofFallbacks);
        Interlocked.Increment(ref _geometryFallbacks);
    }

    /// <summary>
    /// A roof mesh that became native Revit roof elements instead of being extruded as generic
    /// mesh solids.
    /// </summary>
    /// <param name="roofs">The number of roof elements the object produced.</param>
    public void RecordNativeRoof(int roofs)
    {
        // Objects and elements are counted separately. An object that produced three roofs adds 1
        // to objects, 3 to elements and 1 to groups.
        Interlocked.Increment(ref _nativeRoofObjects);
        Interlocked.Add(ref _nativeRoofElements, roofs);
        // An object that cannot become one element may still become a joined group of several
        // roofs; only that case is counted as a group.
        if (roofs >= 2)
            Interlocked.Increment(ref _roofGroups);
    }

    /// <summary>
    /// A glazed facade band that fell back to a generic solid instead of a native curtain wall.
    /// </summary>
    public void RecordCurtainWallFallback() => Interlocked.Increment(ref _curtainWallFallbacks);

    /// <summary>
    /// A glazing band that had to become a generic Curtain Wall type because no wall type
    /// matching its footprint depth exists, so its depth could not be honoured.
    /// </summary>
    public void RecordCurtainWallWithoutDepth() => Interlocked.Increment(ref _curtainWallsWithoutDepth);

    /// <summary>
    /// A degenerate face whose removal was deliberate and is reported no further.
    /// </summary>
    public void RecordGeometryDiscard() => Interlocked.Increment(ref _geometryDiscards);

    /// <summary>
    /// Records what Revit did with a vertical curved Valnotec band; see CurvedWallOutcome.
    /// </summary>
    /// <param name="outcome">What Revit did with the band.</param>
    public void RecordCurvedWall(CurvedWallOutcome outcome)
    {
        // A read-back mismatch still counts as created, so CurvedWallMismatches is a subset of
        // CurvedWallsCreated. Chords, skips and kept-straight bands each also add to
        // GeometryFallbacks.
        switch (outcome)
        {
            case CurvedWallOutcome.Created:
                Interlocked.Increment(ref _curvedWallsCreated);
                break;
            case CurvedWallOutcome.CreatedWithReadBackMismatch:
                Interlocked.Increment(ref _curvedWallsCreated);
                Interlocked.Increment(ref _curvedWallMismatches);
                break;
            case CurvedWallOutcome.FellBackToChords:
                Interlocked.Increment(ref _curvedWallChordFallbacks);
                Interlocked.Increment(ref _geometryFallbacks);
                break;
            case CurvedWallOutcome.Skipped:
                Interlocked.Increment(ref _curvedWallsSkipped);
                Interlocked.Increment(ref _geometryFallbacks);
                break;
            case CurvedWallOutcome.KeptStraight:
                Interlocked.Increment(ref _curvedWallsKeptStraight);
                Interlocked.Increment(ref _geometryFallbacks);
                break;
            // An outcome value this switch does not know throws rather than being silently dropped
            // from the counts.
            default:
                throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null);
        }
    }

    /// <summary>
    /// Records what Revit did with a leaning Valnotec band meant to become a native tilted wall.
    /// </summary>
    /// <param name="outcome">What Revit did with the band.</param>
    public void RecordSlantedWall(SlantedWallOutcome outcome)
    {
        // Unlike the curved outcomes, slanted fallbacks are not added to GeometryFallbacks.
        switch (outcome)
        {
            case SlantedWallOutcome.Created:
                Interlocked.Increment(ref _slantedWallsCreated);
                break;
            case SlantedWallOutcome.NotNative:
                Interlocked.Increment(ref _slantedWallsNotNative);
                break;
            case SlantedWallOutcome.RevitRefused:
                Interlocked.Increment(ref _slantedWallsRevitRefused);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null);
        }
    }

    public void RecordWallProfileSimplified() => Interlocked.Increment(ref _wallProfilesSimplified);

    /// <summary>Internal face triangles removed by the owner-matched glazing repair.</summary>
    /// <param name="count">Triangles removed.</param>
    public void RecordRemovedFaces(int count) => Interlocked.Add(ref _removedFaces, count);

    /// <summary>Unmatched glazing areas filled by the conservative fallback.</summary>
    /// <param name="count">Glazing areas filled.</param>
    public void RecordFilledOpenings(int count) => Interlocked.Add(ref _filledOpenings, count);

    /// <summary>Component instances that could not be imported.</summary>
    /// <param name="count">Skipped instances.</param>
    public void RecordSkippedInstances(int count) => Interlocked.Add(ref _skippedInstances, count);

    // Wall segments the importer could not create because the Valnotec geometry is shorter than
    // the minimum length Revit allows for a wall.
    private const int MaxShortWallSegmentObjects = 10;
    private int _shortWallSegments;
    private double _shortWallSegmentMinimumFeet;
    private readonly OrderedNames _shortWallSegmentObjects = new();

    /// <summary>
    /// A wall segment that Revit refused to create because it is shorter than the minimum
    /// allowed wall length, and that the caller cannot repair.
    /// </summary>
    /// <param name="minimumLengthFeet">The minimum wall length Revit accepts, measured in feet.</param>
    /// <param name="objectName">The Valnotec component the segment came from.</param>
    public void RecordShortWallSegment(double minimumLengthFeet, string objectName)
    {
        // Each call overwrites the minimum, so the summary reports the value passed by the most
        // recent call.
        Interlocked.Exchange(ref _shortWallSegmentMinimumFeet, minimumLengthFeet);
        // Names are de-duplicated and blank names are dropped, while the count below rises on
        // every call. Five segments from one object give a count of 5 and one name.
        _shortWallSegmentObjects.Add(objectName);
        Interlocked.Increment(ref _shortWallSegments);
    }

    /// <summary>A one-line account of short wall segments, or <c>null</c> when there were none.</summary>
    public string? ShortWallSegmentSummary
    {
        get
        {
            var count = ShortWallSegments;
            if (count == 0) return null;

            var minimumFeet = Volatile.Read(ref _shortWallSegmentMinimumFeet);
            var objects = _shortWallSegmentObjects.Items;
            var objectList = string.Empty;
            if (objects.Count > 0)
            {
                // At most ten names are listed. With 13 distinct objects, ten are quoted, followed
                // by ", and 3 more object(s)".
                objectList = ": " + string.Join(", ",
                    objects.Take(MaxShortWallSegmentObjects).Select(name => $"'{name}'"));
                if (objects.Count > MaxShortWallSegmentObjects)
                    objectList += FormattableString.Invariant($", and {objects.Count - MaxShortWallSegmentObjects} more object(s)");
            }

            // 304.8 is the number of millimetres in one international foot. For example, a minimum
            // of 0.5 ft reads as 152.4 mm.
            var millimetres = minimumFeet * UnitConversion.MillimetresPerFoot;
            return FormattableString.Invariant($"[WALL] {count} wall segment(s) were not created because they are shorter than the minimum length Revit allows for a wall ({millimetres:0.##} mm / {minimumFeet:0.####} ft){objectList}. Review and correct these elements in your Valnotec model before re-importing.");
        }
    }

    /// <summary>
    /// A slab or ceiling that arrived thinner than the importer's minimum thickness, so it was
    /// created at that minimum instead of the thickness the model carries.
    /// </summary>
    /// <param name="minimumThicknessFeet">The minimum thickness the element was raised to.</param>
    /// <param name="objectName">The Valnotec component the element came from.</param>
    /// <param name="withoutThicknessInModel">True when the object's metadata had no thickness
    /// at all.</param>
    public void RecordFloorAtMinimumThickness(
        double minimumThicknessFeet, string objectName, bool withoutThicknessInModel)
    {
        // As with short walls, the last call's minimum is the one reported.
        Interlocked.Exchange(ref _floorMinimumThicknessFeet, minimumThicknessFeet);
        _floorMinimumThicknessObjects.Add(objectName);
        if (withoutThicknessInModel)
            Interlocked.Increment(ref _floorsWithoutThickness);
        Interlocked.Increment(ref _floorsAtMinimumThickness);
    }

    private const int MaxFloorMinimumThicknessObjects = 10;
    private int _floorsAtMinimumThickness;
    private int _floorsWithoutThickness;
    private double _floorMinimumThicknessFeet;
    private readonly OrderedNames _floorMinimumThicknessObjects = new();

    /// <summary>The number of slabs or ceilings that were lifted to the minimum thickness.</summary>
    public int FloorsAtMinimumThickness => Volatile.Read(ref _floorsAtMinimumThickness);

    /// <summary>
    /// A one-line account of clamped floors, or <c>null</c> when none was clamped.
    /// </summary>
    public string? FloorMinimumThicknessSummary
    {
        get
        {
            var count = FloorsAtMinimumThickness;
            if (count == 0) return null;

            var withoutThickness = Volatile.Read(ref _floorsWithoutThickness);
            var minimumFeet = Volatile.Read(ref _floorMinimumThicknessFeet);
            var millimetres = minimumFeet * UnitConversion.MillimetresPerFoot;
            var objects = _floorMinimumThicknessObjects.Items;
            var objectList = string.Empty;
            if (objects.Count > 0)
            {
                objectList = " Objects: "
                    + string.Join(", ", objects.Take(MaxFloorMinimumThicknessObjects).Select(name => $"'{name}'"));
                if (objects.Count > MaxFloorMinimumThicknessObjects)
                    objectList += FormattableString.Invariant($", and {objects.Count - MaxFloorMinimumThicknessObjects} more object(s)");
                objectList += ".";
            }

            // The "thinner" figure is the total minus those without any thickness. For example, 8
            // clamped floors with 3 lacking thickness read as 5 thinner and 3 with no thickness.
            return FormattableString.Invariant($"[FLOOR-THICKNESS] {count} floor(s) created at the importer's minimum thickness of {millimetres:0.#} mm ({minimumFeet:0.####} ft): {count - withoutThickness} thinner in the Valnotec model, {withoutThickness} with no thickness.{objectList}");
        }
    }

    private readonly object _failedObjectsGate = new();
    private readonly List<string> _failedObjects = new();
    private readonly HashSet<string> _failedObjectNames = new(StringComparer.Ordinal);

    /// <summary>Names of the Valnotec components that could not be imported, in order.</summary>
    public IReadOnlyList<string> FailedObjects
    {
        get
        {
            lock (_failedObjectsGate)
                return _failedObjects.ToList();
        }
    }

    /// <summary>Records a Valnotec component that was skipped or otherwise failed to build.</summary>
    /// <param name="name">The component's Valnotec name.</param>
    public void RecordFailedObject(string? name)
    {
        // Blank names are ignored, and duplicates are dropped by ordinal comparison. The list
        // keeps the order in which each name was first recorded.
        if (string.IsNullOrWhiteSpace(name))
            return;

        lock (_failedObjectsGate)
        {
            if (_failedObjectNames.Add(name))
                _failedObjects.Add(name);
        }
    }

    private int _categoryFallbacks;
    private readonly OrderedNames _fallbackCategories = new();
    private readonly OrderedNames _categoryFailedObjects = new();

    /// <summary>
    /// The number of objects whose requested category was unloaded in this model and which were
    /// built as Generic Models instead.
    /// </summary>
    public int CategoryFallbacks => Volatile.Read(ref _categoryFallbacks);

    /// <summary>Distinct requested categories behind <see cref="CategoryFallbacks"/>, in file order.</summary>
    public IReadOnlyList<string> FallbackCategories => _fallbackCategories.Items;

    /// <summary>Objects that named no substitute category either and were skipped outright.</summary>
    public IReadOnlyList<string> CategoryFailedObjects => _categoryFailedObjects.Items;

    /// <summary>Records one object served by the Generic Models fallback.</summary>
    /// <param name="requestedCategory">The category its metadata asked for.</param>
    public void RecordCategoryFallback(string requestedCategory)
    {
        Interlocked.Increment(ref _categoryFallbacks);
        _fallbackCategories.Add(requestedCategory);
    }

    /// <summary>Records an object skipped because its category was unloaded and nothing substituted.</summary>
    /// <param name="name">The object's Valnotec name.</param>
    public void RecordCategoryFailedObject(string name) => _categoryFailedObjects.Add(name);

    // Recorded once per object that built at least one element.
    private readonly object _objectsGate = new();
    private readonly HashSet<long> _objectsWithGeometry = new();
    /// <summary>
    /// Objects whose geometry imported, but whose analysis metadata was only partly recorded.
    /// </summary>
    private readonly HashSet<long> _incompleteObjects = new();
    /// <summary>
    /// Objects whose elements Revit did not keep, together with every object nested under them.
    /// </summary>
    private readonly HashSet<long> _notPlacedObjects = new();
    /// <summary>
    /// Parent object id to the children nested under it, in file order.
    /// </summary>
    private readonly Dictionary<long, List<(long ObjectId, string? Name)>> _nestedObjects = new();

    /// <summary>
    /// Objects whose geometry placed cleanly.
    /// </summary>
    private readonly HashSet<long> _cleanObjects = new();

    public void RecordCleanObject(long objectId)
    {
        lock (_objectsGate)
            _cleanObjects.Add(objectId);
    }

    /// <summary>
    /// Objects recorded as clean that were not later recorded as not placed.
    /// </summary>
    public int CleanObjectsInRevit
    {
        get
        {
            lock (_objectsGate)
            {
                // Clean objects later marked as not placed are excluded. The count is computed on
                // each read.
                return _cleanObjects.Count(id => !_notPlacedObjects.Contains(id));
            }
        }
    }

    /// <summary>
    /// Records that <paramref name="childId"/> was nested under <paramref name="parentId"/>
    /// when its geometry was placed. A child is recorded under a given parent only once.
    /// </summary>
    /// <param name="parentId">The recorded object that groups the child.</param>
    /// <param name="childId">The nested object.</param>
    /// <param name="childName">The nested object's name, when its metadata had one.</param>
    public void RecordNestedIn(long parentId, long childId, string? childName)
    {
        lock (_objectsGate)
        {
            if (!_nestedObjects.TryGetValue(parentId, out var children))
                _nestedObjects[parentId] = children = new List<(long, string?)>();
            // A child already listed under this parent is not added again. The same child may
            // still be listed under other parents.
            if (children.Any(c => c.ObjectId == childId))
                return;
            children.Add((childId, childName));
        }
    }

    /// <summary>
    /// Records the outcome of placing a subtree's root geometry: each root that committed is
    /// recorded along with the element it produced, and each that did not is recorded as not
    /// placed along with its name.
    /// </summary>
    /// <param name="placed">Each root's object id, the element it produced, and its name.</param>
    /// <param name="elementExists">Whether an element identifier still names an element.</param>
    /// <returns><c>true</c> when the roots produced no resolvable elements at all.</returns>
    public bool RecordRootPlacements(
        IReadOnlyList<(long ObjectId, long ElementId, string? Name)> placed,
        Func<long, bool> elementExists)
    {
        var resolved = 0;
        foreach (var (objectId, elementId, name) in placed)
        {
            if (elementExists(elementId))
            {
                resolved++;
                // The root element is kept separately from the object's element list.
                // AffectedObjects uses these root ids alone for an object later marked as not
                // placed.
                RecordRootElement(objectId, elementId);
                // This has an effect only if the object was already recorded as affected.
                // Otherwise the element is dropped from the per-object list, although it remains
                // among the root elements.
                RecordObjectElements(objectId, new[] { elementId });
            }
            else
                RecordObjectNotPlaced(objectId, name);
        }

        // An empty list returns false. "Produced nothing" is reported only when there was at least
        // one root and none of them resolved.
        return placed.Count > 0 && resolved == 0;
    }

    /// <summary>
    /// Elements Revit kept for each root geometry object, in placement order.
    /// </summary>
    private readonly Dictionary<long, List<long>> _rootElementIds = new();

    private void RecordRootElement(long objectId, long elementId)
    {
        lock (_objectsGate)
        {
            if (!_rootElementIds.TryGetValue(objectId, out var ids))
                _rootElementIds[objectId] = ids = new List<long>();
            if (!ids.Contains(elementId))
                ids.Add(elementId);
        }
    }

    private readonly Dictionary<long, string?> _objectNames = new();
    private readonly List<long> _objectOrder = new();
    private readonly Dictionary<long, List<long>> _objectElementIds = new();

    /// <summary>Records that an object built at least one element.</summary>
    public void RecordObjectGeometry(long objectId)
    {
        lock (_objectsGate)
            _objectsWithGeometry.Add(objectId);
    }

    /// <summary>
    /// Records the Revit elements that represent an already recorded object; elements of an
    /// object that was never recorded are ignored.
    /// </summary>
    public void RecordObjectElements(long objectId, IReadOnlyList<long> elementIds)
    {
        lock (_objectsGate)
        {
            // An empty id list, or an object not yet recorded, leaves everything untouched.
            // Elements must therefore be recorded after the object itself.
            if (elementIds.Count == 0 || !_objectNames.ContainsKey(objectId))
                return;

            if (!_objectElementIds.TryGetValue(objectId, out var ids))
                _objectElementIds[objectId] = ids = new List<long>();
            foreach (var elementId in elementIds)
            {
                if (!ids.Contains(elementId))
                    ids.Add(elementId);
            }
        }
    }

    /// <summary>
    /// Records that a component's geometry imported but its analysis metadata was only partly
    /// recorded.
    /// </summary>
    public void RecordIncompleteObject(long objectId, string? name) => RecordAffectedObject(objectId, name, missing: false);

    /// <summary>Records a component that Revit did not build at all.</summary>
    public void RecordMissingObject(long objectId, string? name) => RecordAffectedObject(objectId, name, missing: true);

    /// <summary>
    /// Every affected object also enters the flat failed-object list, under its name. Unnamed
    /// objects are tracked here by id only.
    /// </summary>
    private void RecordAffectedObject(long objectId, string? name, bool missing)
    {
        // The flat failed-object roll-up.
        RecordFailedObject(name);

        lock (_objectsGate)
        {
            // The first recording fixes the object's position in the order. A later call can still
            // fill in a name that was null, but never replaces one that is set.
            if (!_objectNames.ContainsKey(objectId))
            {
                _objectNames[objectId] = name;
                _objectOrder.Add(objectId);
            }
            else if (_objectNames[objectId] is null)
                _objectNames[objectId] = name;

            // A missing recording does not clear an earlier incomplete mark. Whether an object is
            // shown as missing is decided when AffectedObjects is read.
            if (!missing)
                _incompleteObjects.Add(objectId);
        }
    }

    /// <summary>
    /// Records that Revit could not commit an element built for this object, and marks every
    /// object nested under it as not placed too.
    /// </summary>
    public void RecordObjectNotPlaced(long objectId, string? name)
    {
        // The object itself is always recorded as affected, even if it never built geometry.
        RecordAffectedObject(objectId, name, missing: true);

        // Descendants are collected breadth-first under the gate and recorded after it is
        // released.
        var descendants = new List<(long objectId, string? name)>();
        lock (_objectsGate)
        {
            _notPlacedObjects.Add(objectId);

            // The seen set keeps the walk finite when nesting repeats a child or loops back to an
            // ancestor.
            var seen = new HashSet<long> { objectId };
            var queue = new Queue<long>();
            queue.Enqueue(objectId);
            while (queue.Count > 0)
            {
                if (!_nestedObjects.TryGetValue(queue.Dequeue(), out var children))
                    continue;

                foreach (var child in children)
                {
                    if (!seen.Add(child.ObjectId))
                        continue;

                    descendants.Add((child.ObjectId, child.Name));
                    // Every descendant is marked as not placed, whether or not it built anything.
                    _notPlacedObjects.Add(child.ObjectId);
                    queue.Enqueue(child.ObjectId);
                }
            }
        }

        // Recording happens outside the outer lock, so RecordAffectedObject's separate
        // failed-objects gate is not taken while _objectsGate is held.
        foreach (var (childId, childName) in descendants)
        {
            bool built;
            lock (_objectsGate)
                built = _objectsWithGeometry.Contains(childId) || _objectNames.ContainsKey(childId);

            // Only descendants that built geometry or were already recorded enter the affected
            // list. Others are counted as not placed but are never listed.
            if (built)
                RecordAffectedObject(childId, childName, missing: true);
        }
    }

    /// <summary>
    /// Distinct Revit element ids belonging to affected objects that exist in Revit, for the
    /// caller to select after the run.
    /// </summary>
    public IReadOnlyList<long> SelectableElementIds
    {
        get
        {
            // Objects can share elements, so ids are de-duplicated. Missing objects carry no ids
            // and are skipped.
            return AffectedObjects
                .Where(affected => !affected.Missing)
                .SelectMany(affected => affected.ElementIds)
                .Distinct()
                .ToList();
        }
    }

    /// <summary>
    /// Every recorded object once, with the elements that represent it in Revit; objects that
    /// are missing come last.
    /// </summary>
    public IReadOnlyList<AffectedObject> AffectedObjects
    {
        get
        {
            lock (_objectsGate)
            {
                var affected = new List<AffectedObject>();
                var missing = new List<AffectedObject>();

                // Objects reach _objectOrder only together with an entry in _objectNames, so the
                // indexer lookups below always find a key.
                foreach (var objectId in _objectOrder)
                {
                    // A not-placed object counts as present only through the root elements
                    // Revit kept for it.
                    if (_notPlacedObjects.Contains(objectId))
                    {
                        // A not-placed object is present only through the root elements Revit kept
                        // for it. Elements recorded for it in other ways are not offered.
                        if (_rootElementIds.TryGetValue(objectId, out var rootIds) && rootIds.Count > 0)
                        {
                            affected.Add(new AffectedObject(
                                objectId,
                                _objectNames[objectId],
                                Missing: false,
                                ElementIds: rootIds.ToList()));
                        }
                        else
                        {
                            missing.Add(new AffectedObject(
                                objectId, _objectNames[objectId], Missing: true, ElementIds: Array.Empty<long>()));
                        }
                        continue;
                    }

                    var placed = _objectsWithGeometry.Contains(objectId);
                    // A not-placed object that was also recorded as incomplete has already been
                    // handled above, so the incomplete mark matters only for placed objects.
                    if (_incompleteObjects.Contains(objectId) || placed)
                    {
                        var ids = _objectElementIds.TryGetValue(objectId, out var collected)
                            ? collected.ToList()
                            : new List<long>();
                        affected.Add(new AffectedObject(
                            objectId, _objectNames[objectId], Missing: false, ElementIds: ids));
                    }
                    else
                        missing.Add(new AffectedObject(
                            objectId, _objectNames[objectId], Missing: true, ElementIds: Array.Empty<long>()));
                }

                // Missing last, so the view can queue them after every repairable item.
                affected.AddRange(missing);
                return affected;
            }
        }
    }

    /// <summary>Affected objects that exist in Revit.</summary>
    public int IncompleteObjectCount => AffectedObjects.Count(o => !o.Missing);

    /// <summary>Affected objects that Revit does not hold at all.</summary>
    public int MissingObjectCount => AffectedObjects.Count(o => o.Missing);

    /// <summary>Revit warnings suppressed by the preprocessor instead of being displayed.</summary>
    public int SuppressedWarnings => Volatile.Read(ref _suppressedWarnings);

    /// <summary>
    /// Revit warnings that reached the application-level warning handler.
    /// </summary>
    public int UnhandledWarnings => Volatile.Read(ref _unhandledWarnings);

    /// <summary>Critical Revit errors that were auto-resolved.</summary>
    public int AutoResolvedErrors => Volatile.Read(ref _autoResolvedErrors);

    /// <summary>Critical Revit errors that could not be resolved.</summary>
    public int CriticalErrors => Volatile.Read(ref _criticalErrors);

    /// <summary>Geometry pieces that fell back to a less faithful representation.</summary>
    public int GeometryFallbacks => Volatile.Read(ref _geometryFallbacks);

    /// <summary>Geometry pieces that could not be converted.</summary>
    public int GeometryErrors => Volatile.Read(ref _geometryErrors);

    /// <summary>Sloped roof pieces placed as mesh solids instead of roof elements.</summary>
    public int RoofFallbacks => Volatile.Read(ref _roofFallbacks);

    /// <summary>Roof meshes that were built as native roof elements.</summary>
    public int NativeRoofObjects => Volatile.Read(ref _nativeRoofObjects);

    /// <summary>Native roof elements produced, counting a multi-slope roof once per piece.</summary>
    public int NativeRoofElements => Volatile.Read(ref _nativeRoofElements);

    /// <summary>Roofs that needed two or more native pieces.</summary>
    public int RoofGroups => Volatile.Read(ref _roofGroups);

    /// <summary>Facade bands that fell back to building a generic solid.</summary>
    public int CurtainWallFallbacks => Volatile.Read(ref _curtainWallFallbacks);

    /// <summary>Curtain Wall bands given a generic type instead of one matching their footprint depth.</summary>
    public int CurtainWallsWithoutDepth => Volatile.Read(ref _curtainWallsWithoutDepth);

    /// <summary>Degenerate faces discarded.</summary>
    public int GeometryDiscards => Volatile.Read(ref _geometryDiscards);

    /// <summary>Vertical curved bands rebuilt as native curved Revit walls.</summary>
    public int CurvedWallsCreated => Volatile.Read(ref _curvedWallsCreated);

    /// <summary>
    /// Curved bands approximated by chords after Revit refused a curved wall.
    /// </summary>
    public int CurvedWallChordFallbacks => Volatile.Read(ref _curvedWallChordFallbacks);

    /// <summary>Curved bands that were skipped.</summary>
    public int CurvedWallsSkipped => Volatile.Read(ref _curvedWallsSkipped);

    /// <summary>Curved bands left as chords because their bending could not be read safely.</summary>
    public int CurvedWallsKeptStraight => Volatile.Read(ref _curvedWallsKeptStraight);

    /// <summary>Subset of <see cref="CurvedWallsCreated"/> that mismatched on read-back.</summary>
    public int CurvedWallMismatches => Volatile.Read(ref _curvedWallMismatches);

    /// <summary>
    /// Curved bands that did not become native walls: rebuilt as chords, skipped, or left
    /// straight.
    /// </summary>
    public int CurvedWallFallbacks => CurvedWallChordFallbacks + CurvedWallsSkipped + CurvedWallsKeptStraight;

    /// <summary>Curved bands requested as curved walls, whatever Revit did with them.</summary>
    public int CurvedWallsRequested => CurvedWallsCreated + CurvedWallChordFallbacks + CurvedWallsSkipped;

    /// <summary>
    /// The curved-wall account as one line, or null when the model had no curved band.
    /// </summary>
    public string? CurvedWallSummary =>
        CurvedWallsRequested + CurvedWallsKeptStraight == 0
            ? null
            : FormattableString.Invariant($"[CURVED-WALL] summary: requested={CurvedWallsRequested} created={CurvedWallsCreated} ") +
              FormattableString.Invariant($"chords={CurvedWallChordFallbacks} skipped={CurvedWallsSkipped} ") +
              FormattableString.Invariant($"bandsStraight={CurvedWallsKeptStraight} mismatches={CurvedWallMismatches}");

    /// <summary>Slanted Valnotec bands imported as native tilted Revit walls.</summary>
    public int SlantedWallsCreated => Volatile.Read(ref _slantedWallsCreated);

    /// <summary>Leaning bands that were not made native walls.</summary>
    public int SlantedWallsNotNative => Volatile.Read(ref _slantedWallsNotNative);

    /// <summary>Leaning-band walls Revit refused.</summary>
    public int SlantedWallsRevitRefused => Volatile.Read(ref _slantedWallsRevitRefused);

    /// <summary>Leaning bands that did not become native tilted walls.</summary>
    public int SlantedWallFallbacks => SlantedWallsNotNative + SlantedWallsRevitRefused;

    /// <summary>
    /// The leaning-band account as one line, or null when the model had no leaning band.
    /// </summary>
    public string? SlantedWallSummary =>
        SlantedWallsCreated + SlantedWallFallbacks == 0
            ? null
            : FormattableString.Invariant($"[WALL] slanted summary: created={SlantedWallsCreated} notNative={SlantedWallsNotNative} revitRefused={SlantedWallsRevitRefused}");

    /// <summary>Wall profiles that had to be simplified.</summary>
    public int WallProfilesSimplified => Volatile.Read(ref _wallProfilesSimplified);

    /// <summary>Internal face triangles removed by the glazing repair.</summary>
    public int RemovedFaces => Volatile.Read(ref _removedFaces);

    /// <summary>Glazing areas filled by the conservative fallback.</summary>
    public int FilledOpenings => Volatile.Read(ref _filledOpenings);

    /// <summary>Component instances that could not be imported.</summary>
    public int SkippedInstances => Volatile.Read(ref _skippedInstances);

    /// <summary>Wall segments shorter than Revit's minimum length that could not be created.</summary>
    public int ShortWallSegments => Volatile.Read(ref _shortWallSegments);

    /// <summary>
    /// These are plain counters. The 2.5x figure appears only in the report text, not in any check
    /// here.
    /// </summary>
    private int _collinearGapsFilled;
    private int _collinearGapsLeftOpen;
    private int _lowMemoryReached;

    /// <summary>Records the gaps between collinear wall pieces that were filled or left open.</summary>
    /// <param name="filled">Gaps joined into one wall.</param>
    /// <param name="leftOpen">Gaps whose pieces stayed separate walls.</param>
    public void RecordCollinearWallGaps(int filled, int leftOpen)
    {
        Interlocked.Add(ref _collinearGapsFilled, filled);
        Interlocked.Add(ref _collinearGapsLeftOpen, leftOpen);
    }

    /// <summary>Gaps between collinear wall pieces that were joined into one wall.</summary>
    public int CollinearGapsFilled => Volatile.Read(ref _collinearGapsFilled);

    /// <summary>Gaps between collinear wall pieces that were left open.</summary>
    public int CollinearGapsLeftOpen => Volatile.Read(ref _collinearGapsLeftOpen);

    /// <summary>A one-line account of gaps left open, or <c>null</c> when there were none.</summary>
    public string? CollinearGapsLeftOpenLine
    {
        get
        {
            var count = CollinearGapsLeftOpen;
            if (count == 0) return null;

            return FormattableString.Invariant($"[WALL] Collinear gaps left open: {count} empty gap(s) wider than 2.5x the wall thickness between pieces of one wall; the importer's merge rule imported those pieces as separate walls.");
        }
    }

    /// <summary>A one-line account of gaps filled, or <c>null</c> when there were none.</summary>
    public string? CollinearGapsFilledLine
    {
        get
        {
            var count = CollinearGapsFilled;
            if (count == 0) return null;

            return FormattableString.Invariant($"[WALL] Collinear gaps filled: {count} empty gap(s) of at most 2.5x the wall thickness between pieces of one wall; the importer's merge rule joined those pieces into one wall.");
        }
    }

    /// <summary>Records that the import ran low on memory.</summary>
    public void RecordLowMemory() => Volatile.Write(ref _lowMemoryReached, 1);

    /// <summary>Whether the import ran low on memory.</summary>
    public bool LowMemoryReached => Volatile.Read(ref _lowMemoryReached) != 0;

    /// <summary>
    /// All counters start at zero and all name lists start empty.
    /// </summary>
    public ImportDiagnostics()
    {
    }

    /// <summary>Distinct, non-blank names in the order they were first added.</summary>
    private sealed class OrderedNames
    {
        private readonly object _gate = new();
        private readonly List<string> _names = new();
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

        /// <summary>
        /// Blank names are ignored. Duplicates are judged by ordinal comparison, so names differing
        /// only in case are both kept.
        /// </summary>
        public void Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            lock (_gate)
            {
                if (_seen.Add(name))
                    _names.Add(name);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while recording continues on other threads.
        /// </summary>
        public IReadOnlyList<string> Items
        {
            get
            {
                lock (_gate)
                    return _names.ToList();
            }
        }
    }
}
