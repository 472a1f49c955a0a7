using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Tells an import's family instances apart from the ones already in the project, so a
    /// re-import that lands on an existing one can be recognised.
    ///
    /// <para>
    /// The ids of the instances already in the document are recorded when the index is created.
    /// Their positions, grouped by family symbol, are read once, on the first query, and only for
    /// the instances that were recorded.
    /// </para>
    ///
    /// <para>
    /// A placement counts as already made only when a recorded instance of the same symbol sits
    /// within the tolerance of it. Without the position check, a new thing placed on top of an
    /// existing one's type would be taken for it.
    /// </para>
    /// </summary>
    public sealed class PreImportInstanceIndex
    {
        /// <summary>~1 mm, in feet.</summary>
        private const double SamePlaceTolerance = 0.0032808398950131233;

        private readonly Document _document;
        private readonly System.Collections.Generic.HashSet<long> _preImportInstanceIds;
        private System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<XYZ>>? _pointsBySymbol;

        public PreImportInstanceIndex(Document document)
        {
            _document = document;
            _preImportInstanceIds = new System.Collections.Generic.HashSet<long>();

            try
            {
                using var collector = new FilteredElementCollector(document);
                // Only ids are read here, which is cheap. Reading positions waits for the first
                // query.
                foreach (var id in collector.OfClass(typeof(FamilyInstance)).ToElementIds())
                    _preImportInstanceIds.Add(id.Value);
            }
            catch (System.Exception ex)
            {
                // After a failure the set may be empty or partly filled. When it is empty, every
                // query returns false.
                Log.Warning($"PreImportInstanceIndex: could not record the document's existing instances: {ex.Message}");
            }

            Log.Info($"PreImportInstanceIndex: {_preImportInstanceIds.Count} family instance(s) already in the document");
        }

        /// <summary>
        /// Whether an instance of the given symbol had already been placed where the import is
        /// about to place one.
        /// </summary>
        public bool WasAlreadyPlaced(ElementId symbolId, XYZ location)
        {
            // Nothing was captured, or it could not be read. Either way there is no position to
            // confirm, and acting on an unconfirmed match is worse than creating the instance.
            if (_preImportInstanceIds.Count == 0 || location is null)
                return false;

            // The position index is built once, on the first query, and kept for the life of this
            // object, so it is never refreshed. If building it fails part way, the partial result
            // is kept and later queries only see what was gathered.
            if ((_pointsBySymbol ??= BuildIndex(_document))
                .TryGetValue(symbolId.Value, out var points) == false)
                return false;

            // The same symbol is not enough: only an existing instance of it at the same point
            // counts as already placed.
            foreach (var point in points)
            {
                // DistanceTo is a 3D distance, so a different elevation alone breaks the match.
                // The bound is inclusive: 1 mm / 304.8 mm per ft ≈ 0.00328 ft.
                if (point.DistanceTo(location) <= SamePlaceTolerance)
                    return true;
            }
            return false;
        }

        private System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<XYZ>> BuildIndex(Document document)
        {
            // Keyed by family-symbol id, not by type name; only the instances recorded when the
            // index was created are taken in.
            var index = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<XYZ>>();
            try
            {
                using var collector = new FilteredElementCollector(document);
                foreach (var instance in collector.OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    // Instances this import has created before the first query are in the document
                    // by then. This id check keeps them out, so an import never matches its own
                    // placements.
                    if (!_preImportInstanceIds.Contains(instance.Id.Value))
                        continue;

                    // Only point-based instances take part. Those without a LocationPoint, such as
                    // curve-driven ones, never count as already placed.
                    var location = (instance.Location as LocationPoint)?.Point;
                    var symbolId = instance.Symbol?.Id;
                    if (location is null || symbolId is null)
                        continue;

                    if (!index.TryGetValue(symbolId.Value, out var points))
                    {
                        points = new System.Collections.Generic.List<XYZ>();
                        // The list is stored before it is filled. The dictionary holds the same
                        // instance, so the Add below reaches it.
                        index[symbolId.Value] = points;
                    }
                    points.Add(location);
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning($"PreImportInstanceIndex: could not index the document's existing instances: {ex.Message}");
            }
            return index;
        }
    }
}
