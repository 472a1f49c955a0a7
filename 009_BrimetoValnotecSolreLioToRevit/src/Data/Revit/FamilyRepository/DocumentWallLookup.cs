using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Lists the document's straight basic walls that are not grouped, once per instance; both
    /// lists and the id map fill on the first access to Candidates and are never refreshed.
    /// </summary>
    public sealed class DocumentWallLookup
    {
        private readonly Document _document;
        /// <summary>
        /// Null until the first pass runs; after that it holds the vertical walls, even when that
        /// pass failed and left it empty.
        /// </summary>
        private IReadOnlyList<WallCandidate>? _candidates;
        private readonly List<WallCandidate> _slantedCandidates = new();
        /// <summary>
        /// Keyed by the element id value, and only holds the non-slanted walls that were described.
        /// </summary>
        private readonly Dictionary<long, Wall> _wallsById = new();

        public DocumentWallLookup(Document document)
        {
            _document = document;
        }

        public IReadOnlyList<WallCandidate> Candidates => _candidates ??= Collect();

        public IReadOnlyList<WallCandidate> SlantedCandidates
        {
            get
            {
                // Forces the vertical pass, which is what fills the slanted list.
                _ = Candidates;
                return _slantedCandidates;
            }
        }

        /// <summary>
        /// Returns null for an unknown id, a slanted wall, or a wall that has since been deleted or
        /// made invalid.
        /// </summary>
        public Wall? Resolve(long id)
        {
            // Forces the vertical pass, which is what fills the element map.
            _ = Candidates;

            if (!_wallsById.TryGetValue(id, out var wall))
            {
                return null;
            }

            // A host is only usable while it is still a live element in the document.
            return wall.IsValidObject ? wall : null;
        }

        /// <summary>
        /// True when the wall carries a non-empty entity product information parameter.
        /// </summary>
        public static bool HasImporterProvenance(Wall wall)
        {
            // The first string parameter that has a value decides the result, so the order of the
            // names does not change the outcome.
            foreach (var parameterName in EntityProductInformationParameters.All)
            {
                var parameter = wall.LookupParameter(parameterName);
                if (parameter is null || parameter.StorageType != StorageType.String)
                {
                    continue;
                }

                var value = parameter.AsString();
                if (!string.IsNullOrEmpty(value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs once, through the lazy Candidates getter; the slanted list and the id map are
        /// filled as side effects of this pass.
        /// </summary>
        private IReadOnlyList<WallCandidate> Collect()
        {
            var candidates = new List<WallCandidate>();

            try
            {
                using var collector = new FilteredElementCollector(_document);
                foreach (var wall in collector.OfClass(typeof(Wall)).Cast<Wall>())
                {
                    var candidate = TryDescribe(wall);
                    if (candidate is null)
                    {
                        continue;
                    }

                    // Slanted walls are reported separately and never offered as a target, so their ids are
                    // never resolvable either.
                    if (WallLocationCurve.IsSlanted(wall))
                    {
                        _slantedCandidates.Add(candidate);
                        continue;
                    }

                    candidates.Add(candidate);
                    // Indexer assignment, so a repeated id replaces the earlier entry instead of
                    // throwing.
                    _wallsById[candidate.Id] = wall;
                }
            }
            catch (System.Exception ex)
            {
                // The mapping degrades to "nothing to map" rather than failing the import.
                Log.Warning($"DocumentWallLookup: could not enumerate the document's walls: {ex.Message}");
            }

            // After a failure this reports only the walls collected before the exception.
            Log.Info($"DocumentWallLookup: {candidates.Count} wall(s) available as hosts");
            return candidates;
        }

        /// <summary>
        /// Returns null for any wall that does not qualify or that throws while being read, so a
        /// single bad wall never stops the enumeration.
        /// </summary>
        private static WallCandidate? TryDescribe(Wall wall)
        {
            try
            {
                // Only basic walls are described; curtain and stacked walls are left out.
                var kind = wall.WallType?.Kind;
                if (kind != WallKind.Basic)
                {
                    return null;
                }

                // Only walls on a straight location line are described.
                if (wall.Location is not LocationCurve { Curve: Line line })
                {
                    return null;
                }

                // Walls inside a group are left out.
                if (wall.GroupId != null && wall.GroupId != ElementId.InvalidElementId)
                {
                    return null;
                }

                // The Z range of the bounding box gives the wall's vertical extent, including any
                // base or top offsets that the location line does not show.
                var box = wall.get_BoundingBox(null);
                if (box is null)
                {
                    return null;
                }

                var start = line.GetEndPoint(0);
                var end = line.GetEndPoint(1);

                return new WallCandidate(
                    wall.Id.Value,
                    new(start.X, start.Y, start.Z),
                    new(end.X, end.Y, end.Z),
                    wall.Width,
                    ZMin: box.Min.Z,
                    ZMax: box.Max.Z,
                    HasImporterProvenance: HasImporterProvenance(wall));
            }
            catch (System.Exception)
            {
                // A wall that cannot be described is not a candidate.
                return null;
            }
        }
    }
}
