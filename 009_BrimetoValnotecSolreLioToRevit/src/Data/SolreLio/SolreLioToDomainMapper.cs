/*
 * Converts geometry instances of a SolreLio model into the importer's domain geometries: walls,
 * layered walls, curtain walls, floors, ceilings, windows, doors, and generic faceted, container
 * or swept-disk geometry. Each conversion looks up the instance's definition and local placement
 * in the model, reads faces from one of the three faceted BRep variants, and converts them to
 * domain faces in Revit length units. Most paths then merge coplanar faces into boundary polygons
 * and hand them to the processor for that element kind. Single wall conversions share a
 * GeometryCache keyed by type, definition index and placement. Layered walls are grouped by
 * union-find over shared faces before their segments and finishes are built, and for windows and
 * doors the instance with the largest bounding-box volume is the one chosen for native geometry.
 */
using System.Linq;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Valnotec.SolreLioToRevit.Data.Converters;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using WallGeometry = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.WallGeometry;
using WindowGeometry = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.WindowGeometry;
using DoorGeometry = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.DoorGeometry;
using GeometryInstance = Brimeto.Technology.SolreLio.GeometryInstance;
using GeometryDefinition = Brimeto.Technology.SolreLio.GeometryDefinition;
using GeometryType = Brimeto.Technology.SolreLio.GeometryType;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;

public static class SolreLioToDomainMapper
{
    /// <summary>
    /// Opening kind labels that the window and door conversions pass to
    /// TryGetFacetedFacesInDefinitionSpace.
    /// </summary>
    private const string _openingKindWindow = "Window";
    private const string _openingKindDoor = "Door";

    /// <summary>
    /// The converted faces of one wall instance together with its material.
    /// </summary>
    internal sealed record WallInstanceFaceSet(
        GeometryInstance Instance,
        List<Domain.Model.Face> Faces,
        bool IsSingleFaceInstance,
        Material? Material);

    /// <summary>
    ///True when the instance is backed by an actual faceted solid (BRep variants).
    /// See types already used to extract faces from. Segment/arc and swept-disk definitions
    /// are intentionally NOT wall bodies.
    /// </summary>
    internal static bool IsFacetedSolid(GeometryType type)
    {
        // These three variants are exactly the types whose faces the wall, curtain wall, floor,
        // ceiling and opening switches below can read, so this check and those switches must list
        // the same cases.
        return type is GeometryType.FacetedBRep or GeometryType.FacetedBRepWithNormals or GeometryType.FacetedBRepWithTexture;
    }

    /// <summary>
    /// True when a definition is neither a faceted solid nor a graphics container.
    /// </summary>
    internal static bool IsSolidOpeningsDrop(GeometryType type)
    {
        // For example, SweptDiskSolids gives true, while Container and each faceted BRep variant
        // give false.
        return !IsFacetedSolid(type) && type != GeometryType.Container;
    }

    /// <summary>
    /// Converts one wall instance into wall geometry, or returns null with one skipped instance
    /// recorded when its definition is not a faceted solid. On a cache hit the faces are not read
    /// again, so the opening flag stays false and the profile vertices and slant refusal stay null.
    /// Segments are written to the cache only after a fresh computation with no slant refusal.
    /// </summary>
    public static WallGeometry ToWallGeometry(this GeometryInstance instance, SolreLioModel model,
        Material material, GeometryCache cache, bool isSeparateLayer = false)
    {
        // Set only when the merged boundary is a single face; it is passed to the result as its
        // openings flag.
        var revitOpenings = false;
        List<Vector3>? profileVertices = null;
        var definition = model.GetGeometryDefinition(instance);
        var placement = model.GetLocalPlacement(instance);
        var type = definition.Type;

        // Only faceted solids can be wall bodies. Other definitions are skipped;
        // the solid instances of the same entity are still imported.
        if (!IsFacetedSolid(type))
        {
            Log.Warning(
                $"[WALL] Skipping a wall instance with geometry type {type}; " +
                "the solid instances of the entity are still imported.");
            ImportDiagnostics.Current?.RecordSkippedInstances(1);
            return null;
        }

        string? refusal = null;
        var wallProperties = new List<WallSegment>();

        //Get wall geometry from cache
        List<WallSegment> revitWallGeometry = cache.GetWallGeometry(type, definition.Index, placement);
        // An empty list counts as a miss, so a definition whose extraction produced no segments is
        // recomputed on every call.
        if (revitWallGeometry.Count > 0)
        {
            wallProperties = revitWallGeometry;
        }
        else
        {
            ICollection<FacetedBRepFace> wallFaces;
            // The guard above leaves only the three faceted variants; each exposes its faces
            // through its own model accessor.
            switch (type)
            {
                case GeometryType.FacetedBRep:
                    var facetedBRep = model.GetBRep(definition);
                    wallFaces = facetedBRep.Faces;
                    break;
                case GeometryType.FacetedBRepWithNormals:
                    var facetedBRepWithNormals = model.GetBRepWithNormals(definition);
                    wallFaces = facetedBRepWithNormals.Faces;
                    break;
                case GeometryType.FacetedBRepWithTexture:
                    var facetedBRepWithColor = model.GetBRepWithTexture(definition);
                    wallFaces = facetedBRepWithColor.Faces;
                    break;
                default:
                    throw new NotSupportedException($"Unsupported geometry type for Wall: {definition.Type}");
            }

            //Keep the unmerged, placement-baked faces: they are what the slanted-wall analysis reads. The layer stacks are built
            //from the MERGED faces below, because merging only removes coplanar duplicates and leaves the planar cases unchanged.
            var solidFaces = wallFaces.Select(f => ToDomain(f, placement)).ToList();
            // Coplanar merge with XY projection turns the triangulated faces into boundary
            // polygons; the hole and single-piece checks below work on these merged faces.
            var faces = DeTriangulateUtils.ExtractBoundry(solidFaces, CoplanarMerge.XyProjected);
            // The slant reading is taken from the unmerged faces, as the comment above requires.
            var slant = SlantedWallReader.Read(solidFaces);
            // Extract calls the callback with a turn function; both the merged and the unmerged
            // face lists go through it, so they reach WallProcessor in the same frame, and the
            // hole pairing tolerance is taken from the same slant reading.
            wallProperties = SlantedWallReader.Extract(slant,
                turn => WallProcessor.ExtractWallProperties(turn(faces), turn(solidFaces),
                    SlantedWallReader.HolePairingTolerance(slant)));
            // A non-null refusal is stored on the result as UnsupportedSlant and also keeps these
            // segments out of the cache.
            refusal = SlantedWallReader.Refusal(slant, wallProperties);

            //Only add wall openings to cache when geometry is a single piece as multiple pieces can belong to different openings
            if (faces.Count == 1)
            {
                revitOpenings = true;
                // ExtractWallHole returns window and door holes separately; window holes go to
                // Holes and door holes are merged with ExtractDoorHole's output below.
                var openings = WallProcessor.ExtractWallHole(faces);

                //Also add door as an opening to the wall
                var doorHoles = WallProcessor.ExtractDoorHole(faces);
                // Door holes from ExtractWallHole are first paired (parallel tolerance 0.1) and
                // only the complete pairs are kept, then merged with the separately extracted door
                // holes so that each door appears once.
                var merged = WallProcessor.MergeUniqueDoorHoles(
                    WallProcessor.GroupHolesIntoCompleteAndPartial(
                        openings.doorHoles, parallelTolerance: 0.1).PairedHole,
                    doorHoles);

                // Only the first segment receives the holes, so this step needs extraction to have
                // produced at least one segment for a single boundary face. The with expression
                // builds a new record; DoorHoles becomes null rather than an empty list when no
                // door hole was found.
                wallProperties[0] = wallProperties[0] with
                {
                    Holes = WallProcessor.GroupHolesIntoCompleteAndPartial(
                        openings.windowHoles, parallelTolerance: 0.1).PairedHole,
                    DoorHoles = merged.Count > 0 ? merged : null
                };

                //Keep the profile vertices when door openings were merged into the wall.
                if (merged.Count > 0)
                {
                    // A separate copy of the single boundary face's vertices, carried on the
                    // result only when it has door holes.
                    profileVertices = new List<Vector3>(faces[0].Vertices);
                }
            }

            if (refusal == null)
            {
                // Refused slants are never cached, so every later instance of the same definition
                // and placement recomputes them and reports the refusal again.
                cache.AddWallGeometry(type, definition.Index, placement, wallProperties);
            }
        }


        // The scale factor is fixed at 1.0, and the bounding box comes from the definition,
        // converted to Revit length like the placement.
        return new WallGeometry(
            placement.ToRevitLength(),
            Domain.Model.GeometryType.Wall,
            material,
            model.GetLayerName(instance),
            model.GetGeometryDefinition(instance).BoundingBox.ToRevitLength(),
            1.0,
            wallProperties,
            isSeparateLayer,
            revitOpenings,
            profileVertices)
        { UnsupportedSlant = refusal };
    }

    /// <summary>
    /// Converts front thin-layer instances into wall geometries, grouping them by the back instances
    /// they share faces with. Instances not used by any group fall back to single-instance conversion.
    /// </summary>
    public static List<WallGeometry> ToLayerWallGeometry(
        List<GeometryInstance> frontInstances,
        IReadOnlyList<GeometryInstance> backInstances,
        SolreLioModel model,
        List<Material> materials,
        GeometryCache cache,
        bool isSeparateLayer = false)
    {
        // Builds one face set per front instance; with none, the grouping and fallback steps are
        // skipped entirely.
        List<WallInstanceFaceSet> frontFaceSets = frontInstances.BuildFaceList(model, materials);
        if (frontFaceSets.Count == 0)
        {
            return new List<WallGeometry>();
        }

        // Each group lists the front face sets that share faces with one merged back group, or a
        // single front set that matched no back group.
        List<List<WallInstanceFaceSet>> groups =
            GroupFrontInstances(frontFaceSets, backInstances, model, materials);

        // Instances whose group could not form a wall are converted again one by one through
        // ToWallGeometry, which uses the cache.
        return BuildWallGeometriesFromGroups(
            groups, frontFaceSets, model, cache, isSeparateLayer);
    }

    /// <summary>
    /// Converts a faceted curtain wall instance into curtain wall geometry with its panels, mullions and transoms.
    /// </summary>
    public static CurtainWallGeometry ToCurtainWallGeometry(this GeometryInstance instance, SolreLioModel model,
        Material material, GeometryCache cache)
    {
        // Unlike ToWallGeometry, an unsupported type here is only logged; no skipped instance is
        // recorded before null is returned.
        GeometryDefinition definition = model.GetGeometryDefinition(instance);
        var placement = model.GetLocalPlacement(instance);
        var type = definition.Type;

        ICollection<FacetedBRepFace> curtainFaces;
        switch (type)
        {
            case GeometryType.FacetedBRep:
                curtainFaces = model.GetBRep(definition).Faces;
                break;
            case GeometryType.FacetedBRepWithNormals:
                curtainFaces = model.GetBRepWithNormals(definition).Faces;
                break;
            case GeometryType.FacetedBRepWithTexture:
                curtainFaces = model.GetBRepWithTexture(definition).Faces;
                break;
            default:
                Log.Warning(
                    $"[CURTAIN] Skipping curtain wall instance with unsupported geometry type {type}; " +
                    "the rest of the entity is still imported.");
                return null;
        }

        // Faces are baked with the placement before the merge, so the extracted segments, mullion
        // posts and transoms are in placed coordinates.
        var faces = DeTriangulateUtils.ExtractBoundry(
            curtainFaces.Select(f => ToDomain(f, placement)).ToList(), CoplanarMerge.XyProjected);
        CurtainWallProcessor.CurtainWallExtractionResult extraction =
            CurtainWallProcessor.ExtractCurtainWallProperties(faces);

        // The three trailing arguments are passed as null.
        return new CurtainWallGeometry(
            placement.ToRevitLength(),
            Domain.Model.GeometryType.CurtainWall,
            material,
            model.GetLayerName(instance),
            definition.BoundingBox.ToRevitLength(),
            1.0,
            extraction.Segments,
            extraction.MullionPosts,
            extraction.Transoms,
            null,
            null,
            null);
    }

    /// <summary>
    /// Builds face sets for the back instances, unions those that share faces into connected
    /// groups, and collapses each group into one combined face set. Each front set is then attached
    /// to every back set it touches, and the result is turned into merge groups. The back index
    /// used as a key depends on the collapsed list's order, so the steps must run in this order.
    /// </summary>
    internal static List<List<WallInstanceFaceSet>> GroupFrontInstances(
        List<WallInstanceFaceSet> frontFaceSets,
        IReadOnlyList<GeometryInstance> backInstances,
        SolreLioModel model,
        List<Material> materials)
    {
        if (frontFaceSets.Count == 0)
        {
            return new List<List<WallInstanceFaceSet>>();
        }

        List<WallInstanceFaceSet> backFaceCatchList = backInstances.BuildFaceList(model, materials);
        List<List<WallInstanceFaceSet>> groupedBackFaceSets = GroupWallInstancesBySharedFaces(backFaceCatchList);
        List<WallInstanceFaceSet> backFaceSets = CollapseBackGroupsToSingleFaceSet(groupedBackFaceSets);

        Dictionary<int, List<WallInstanceFaceSet>> byBack =
            AssignFrontInstancesToBackGroups(frontFaceSets, backFaceSets);

        return ConvertBackAssignmentToMergeGroups(byBack);
    }

    /// <summary>
    /// Turns each back group into one face set: all member faces are concatenated, while the
    /// instance and material come from the first member. The set is always marked as not
    /// single-face. Empty groups are skipped.
    /// </summary>
    private static List<WallInstanceFaceSet> CollapseBackGroupsToSingleFaceSet(
        List<List<WallInstanceFaceSet>> groupedBackFaceSets)
    {
        var collapsed = new List<WallInstanceFaceSet>(groupedBackFaceSets.Count);
        foreach (List<WallInstanceFaceSet> group in groupedBackFaceSets)
        {
            if (group.Count == 0)
            {
                continue;
            }

            WallInstanceFaceSet representative = group[0];
            var mergedFaces = group
                .SelectMany(set => set.Faces)
                .ToList();

            collapsed.Add(new WallInstanceFaceSet(
                Instance: representative.Instance,
                Faces: mergedFaces,
                IsSingleFaceInstance: false,
                Material: representative.Material));
        }

        return collapsed;
    }

    /// <summary>
    /// Keys are enumerated in ascending order, so the -1 orphans come first, and each orphan
    /// becomes a group on its own. For example, {-1: [F3], 0: [F1, F2]} gives [[F3], [F1, F2]].
    /// </summary>
    private static List<List<WallInstanceFaceSet>> ConvertBackAssignmentToMergeGroups(
        Dictionary<int, List<WallInstanceFaceSet>> byBack)
    {
        var mergeGroups = new List<List<WallInstanceFaceSet>>();

        foreach (var (backIndex, frontSet) in byBack.OrderBy(kv => kv.Key))
        {
            if (backIndex == -1)
            {
                foreach (WallInstanceFaceSet frontOnly in frontSet)
                {
                    mergeGroups.Add(new List<WallInstanceFaceSet> { frontOnly });
                }

                continue;
            }

            if (frontSet.Count > 0)
            {
                mergeGroups.Add(frontSet);
            }
        }

        return mergeGroups;
    }


    /// <summary>
    /// The first pass builds one entry per back index that has at least one matching front set; a
    /// front set matching several back sets is listed under each of them. The second pass files
    /// every front set that matched none under key -1. Cost grows with front sets times back sets
    /// times face pairs.
    /// </summary>
    internal static Dictionary<int, List<WallInstanceFaceSet>> AssignFrontInstancesToBackGroups(
        List<WallInstanceFaceSet> frontFaceSets,
        IReadOnlyList<WallInstanceFaceSet> backFaceSets)
    {
        var byBack = new Dictionary<int, List<WallInstanceFaceSet>>();

        for (var b = 0; b < backFaceSets.Count; b++)
        {
            var matched = new List<WallInstanceFaceSet>();
            foreach (WallInstanceFaceSet front in frontFaceSets)
            {
                if (FrontInstanceMatchesBackSet(front, backFaceSets[b]))
                {
                    matched.Add(front);
                }
            }

            if (matched.Count > 0)
            {
                byBack[b] = matched;
            }
        }

        foreach (WallInstanceFaceSet front in frontFaceSets)
        {
            var assigned = false;
            for (var b = 0; b < backFaceSets.Count; b++)
            {
                if (FrontInstanceMatchesBackSet(front, backFaceSets[b]))
                {
                    assigned = true;
                    break;
                }
            }

            if (!assigned)
            {
                if (!byBack.TryGetValue(-1, out var orphanList))
                {
                    orphanList = new List<WallInstanceFaceSet>();
                    byBack[-1] = orphanList;
                }

                orphanList.Add(front);
            }
        }

        return byBack;
    }

    /// <summary>
    /// The 1e-6 tolerance applies to coordinates already converted to Revit length units.
    /// </summary>
    internal static bool FrontFaceMatchesBackFace(Domain.Model.Face frontFace, Domain.Model.Face backFace)
    {
        return FaceUtils.FacesHaveMatchingVertices(frontFace, backFace, 1e-6);
    }

    /// <summary>
    /// A single matching face pair anywhere in the two sets is enough; the loops stop at the first
    /// match.
    /// </summary>
    internal static bool FrontInstanceMatchesBackSet(WallInstanceFaceSet front, WallInstanceFaceSet back)
    {
        foreach (Domain.Model.Face frontFace in front.Faces)
        {
            foreach (Domain.Model.Face backFace in back.Faces)
            {
                if (FrontFaceMatchesBackFace(frontFace, backFace))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// First builds one wall per group and records every instance of each group that produced a
    /// wall. Then every face set not recorded, including members of groups that returned null, is
    /// converted on its own through ToWallGeometry. For example, if groups [[A, B], [C]] yield a
    /// wall only for [A, B], then C falls back to a single-instance wall.
    /// </summary>
    private static List<WallGeometry> BuildWallGeometriesFromGroups(
        List<List<WallInstanceFaceSet>> groups,
        List<WallInstanceFaceSet> allFaceSets,
        SolreLioModel model,
        GeometryCache cache,
        bool isSeparateLayer)
    {
        var wallGeometries = new List<WallGeometry>();
        var modelledInstances = new HashSet<GeometryInstance>();

        foreach (List<WallInstanceFaceSet> group in groups)
        {
            if (group.Count == 0)
            {
                continue;
            }

            WallGeometry wallGeometry = BuildWallGeometryWithMaterialsFromGroup(group, model, isSeparateLayer);
            if (wallGeometry is null)
            {
                continue;
            }

            foreach (WallInstanceFaceSet item in group)
            {
                modelledInstances.Add(item.Instance);
            }

            wallGeometries.Add(wallGeometry);
        }

        foreach (WallInstanceFaceSet fallback in allFaceSets)
        {
            if (modelledInstances.Contains(fallback.Instance))
            {
                continue;
            }

            IGeometry geometry = fallback.Instance.ToWallGeometry(
                model, fallback.Material!, cache, isSeparateLayer);
            // The type pattern also drops the null that ToWallGeometry returns for skipped
            // instances.
            if (geometry is WallGeometry fallbackWall)
            {
                wallGeometries.Add(fallbackWall);
            }
        }

        return wallGeometries;
    }

    private static WallGeometry BuildWallGeometryWithMaterialsFromGroup(
        List<WallInstanceFaceSet> group, SolreLioModel model, bool isSeparateLayer)
    {
        // A single-member group keeps its own flag; multi-member groups are re-flagged so that
        // only the set with the most faces is the body and the rest are overlays.
        List<WallInstanceFaceSet> prepared = group.Count > 1 ? PrepareGroup(group) : group;

        List<WallInstanceFaceSet> nonSingleFace = prepared.Where(g => !g.IsSingleFaceInstance).ToList();
        // Returning null makes BuildWallGeometriesFromGroups convert these instances individually.
        if (nonSingleFace.Count == 0)
        {
            return null; //Should escalate to next stage
        }

        List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> bodyFaces =
            nonSingleFace.SelectMany(g => g.Faces).ToList();

        List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> overlayFaces = prepared
            .Where(g => g.IsSingleFaceInstance)
            .SelectMany(g => g.Faces)
            .ToList();

        //THE WHOLE GROUP'S faces: hole chords arrive as their own single-face instances and the root-anchored pairing needs to see them.
        var groupFaces = bodyFaces.Concat(overlayFaces).ToList();

        //Slanted bodies are split at a face toppling back on itself, then each part takes these turns. The layer stack is rebuilt from
        //each part's own faces: the finish and overlay rules are relative to the part's direction and the merged group has one body per part.
        SlantedWallReading slant = SlantedWallReader.Read(bodyFaces);
        // Each slanted part is processed separately; the turn function maps the body, group and
        // overlay face lists into that part before segment extraction.
        List<WallSegment> processedSegments = SlantedWallReader.Extract(slant, turn =>
        {
            List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> bodyPart = turn(bodyFaces);
            List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> partGroupFaces = turn(groupFaces);
            List<WallSegment> segments =
                WallProcessor.ExtractWallSegments(bodyPart, bodyPart, partGroupFaces);

            //Hole edges arrive one per face, so they are mapped onto the segments from the whole group's faces.
            if (partGroupFaces.Count > 0)
            {
                // Tolerance comes from the slant reading, the same as the single-instance path
                // uses for hole pairing.
                segments = WallProcessor.MapHolesToWallSegments(
                    segments, partGroupFaces, SlantedWallReader.HolePairingTolerance(slant));
            }

            if (segments.Count == 0)
            {
                return segments;
            }

            //Curved bodies keep per-segment finishes inside the one body.
            if (!isSeparateLayer && overlayFaces.Count > 0 && slant.Kind != SlantKind.Curved)
            {
                segments = ApplyWallOverlayFinishes(segments, turn(overlayFaces), bodyPart);
            }

            return segments;
        });

        // No segment in any part means the group yields no wall, which again triggers per-instance
        // fallback.
        if (processedSegments.Count == 0)
        {
            return null;
        }

        // Placement, layer and bounding box come from the first body set, not from the overlays.
        WallInstanceFaceSet first = nonSingleFace[0];
        GeometryDefinition firstDef = model.GetGeometryDefinition(first.Instance);
        var firstPlacement = model.GetLocalPlacement(first.Instance);

        //Prefer the largest body face's material over the first-listed instance (likely the structural core).
        Material dominantMaterial = SelectDominantBodyMaterial(bodyFaces) ?? first.Material;

        return new WallGeometry(
            firstPlacement.ToRevitLength(),
            Domain.Model.GeometryType.Wall,
            dominantMaterial,
            model.GetLayerName(first.Instance),
            firstDef.BoundingBox.ToRevitLength(),
            1.0,
            processedSegments,
            isSeparateLayer,
            false,
            null)
        { UnsupportedSlant = SlantedWallReader.Refusal(slant, processedSegments) };
    }

    /// <summary>
    /// Marks every set except one as single-face: the first set holding the maximum face count is
    /// the body. For face counts [4, 12, 12, 1] the set at index 1 is the body and the other three
    /// become overlays. The group must be non-empty, because Max throws on an empty sequence; the
    /// caller only calls this for groups of two or more.
    /// </summary>
    internal static List<WallInstanceFaceSet> PrepareGroup(
        List<WallInstanceFaceSet> group)
    {
        var mostFacesIndex = group.Max(s => s.Faces.Count);
        var index = 0;
        for (var i = 0; i < group.Count; i++)
        {
            if (group[i].Faces.Count == mostFacesIndex)
            {
                index = i;
                break;
            }
        }

        var prepared = new List<WallInstanceFaceSet>(group.Count);
        for (var instanceIndex = 0; instanceIndex < group.Count; instanceIndex++)
        {
            WallInstanceFaceSet set = group[instanceIndex];
            var isSingleFaceInstance = instanceIndex != index;
            prepared.Add(set with { IsSingleFaceInstance = isSingleFaceInstance });
        }

        return prepared;
    }

    /// <summary>
    /// Union-find over all face sets: each pair that shares a connected face is joined, so
    /// connectivity is transitive. If A touches B and B touches C, all three land in one group even
    /// when A and C share nothing. The pair test is quadratic in the number of sets.
    /// </summary>
    internal static List<List<WallInstanceFaceSet>> GroupWallInstancesBySharedFaces(
        List<WallInstanceFaceSet> faceSets)
    {
        int count = faceSets.Count;
        var parent = Enumerable.Range(0, count).ToArray();

        //Find ancestor
        int Find(int index)
        {
            while (parent[index] != index)
            {
                // Path halving: each visited node is pointed at its grandparent, which shortens
                // later lookups.
                parent[index] = parent[parent[index]];
                index = parent[index];
            }

            return index;
        }

        //Join the node
        void Union(int a, int i)
        {
            int rootA = Find(a);
            int rootI = Find(i);
            if (rootA != rootI)
            {
                // The second root is attached under the first.
                parent[rootI] = rootA;
            }
        }

        for (var a = 0; a < count; a++)
        {
            for (var i = a + 1; i < count; i++)
            {
                if (InstancesShareCoplanarFace(faceSets[a].Faces, faceSets[i].Faces))
                {
                    Union(a, i);
                }
            }
        }

        //Group every index by its root: a connected component = one wall.
        var byRoot = new Dictionary<int, List<WallInstanceFaceSet>>();
        // Every index is placed in exactly one bucket keyed by its final root, so each input set
        // appears in exactly one output group.
        for (var get = 0; get < count; get++)
        {
            var root = Find(get);
            if (!byRoot.TryGetValue(root, out var bucket))
            {
                bucket = new List<WallInstanceFaceSet>();
                byRoot[root] = bucket;
            }

            bucket.Add(faceSets[get]);
        }

        return byRoot.Values.ToList();
    }


    /// <summary>
    /// True as soon as any face of the first list is connected to any face of the second, as judged
    /// by FaceUtils.AreFacesConnected.
    /// </summary>
    private static bool InstancesShareCoplanarFace(List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> facesA, List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> facesB)
    {
        foreach (Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face a in facesA)
        {
            foreach (Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face i in facesB)
            {
                if (FaceUtils.AreFacesConnected(a, i))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the largest-area material across the body faces (after assignment).
    /// </summary>
    private static Material SelectDominantBodyMaterial(List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> bodyFaces)
    {
        // Starting at zero area means faces of zero area are never picked, and the strict
        // comparison keeps the first of equally large faces. Faces without a surface material are
        // ignored, and the result is null when none remain.
        Material dominant = null;
        var dominantArea = 0.0;
        foreach (Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face face in bodyFaces)
        {
            Material material = face.SurfaceMaterial;
            if (material == null)
            {
                continue;
            }

            var area = Geometry3D.PolygonArea3D(face.Vertices);
            if (area > dominantArea)
            {
                dominantArea = area;
                dominant = material;
            }
        }

        return dominant;
    }

    /// <summary>
    /// Assigns the materials of overlay faces as exterior or interior finishes of the
    /// wall segments they lie beside, keeping the largest overlay per side.
    ///
    /// Returns a copy of <paramref name="segments"/> with the finish materials applied.
    /// </summary>
    internal static List<WallSegment> ApplyWallOverlayFinishes(
        List<WallSegment> segments,
        List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> overlayFaces,
        List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> bodyFaces)
    {
        // Copies the list so that replacing records does not touch the caller's list; the two
        // arrays track, per segment index, the largest overlay area assigned so far on each side.
        var result = segments.ToList();
        var maxExteriorArea = new double[result.Count];
        var maxInteriorArea = new double[result.Count];

        //Overlays that claim no wall are collected during the loop and reported only afterwards.
        var unclaimed =
            new List<(Material material, Vector3 centroid)>();
        var overlayCount = 0;
        foreach (Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face overlay in overlayFaces)
        {
            Material finishMaterial = overlay.SurfaceMaterial;
            // Overlays without a material cannot act as a finish and are neither applied nor
            // counted.
            if (finishMaterial == null)
            {
                continue;
            }

            var area = Geometry3D.PolygonArea3D(overlay.Vertices);

            // Zero-area (degenerate) overlays are dropped before the normal is computed.
            if (area <= 0)
            {
                continue;
            }

            Vector3 centroid = Geometry3D.CalculateCentroid(overlay.Vertices);
            Vector3 overlayNormal = Geometry3D.ComputePolygonNormal(overlay.Vertices);
            var claimed = false;
            // Only overlays that pass both filters are counted, so the warning's total is the
            // number of usable overlays.
            ++overlayCount;

            //Claim every wall whose segment lies within twice its thickness of the overlay's centroid.
            for (var i = 0; i < result.Count; i++)
            {
                if (!IsOverlayNearSegment(centroid, result[i]))
                {
                    continue;
                }

                claimed = true;
                var isExterior = IsExteriorOverlay(overlayNormal, centroid, result[i]);

                if (isExterior)
                {
                    // Because the comparison is not strict, a later overlay of equal area replaces
                    // an earlier one: with areas 2.0 then 2.0 the second wins, and a following 1.5
                    // does not replace it.
                    if (area >= maxExteriorArea[i])
                    {
                        maxExteriorArea[i] = area;
                        result[i] = result[i] with { ExteriorFinishMaterial = finishMaterial };
                    }
                }
                else if (area >= maxInteriorArea[i])
                {
                    maxInteriorArea[i] = area;
                    result[i] = result[i] with { InteriorFinishMaterial = finishMaterial };
                }
            }

            if (!claimed)
            {
                unclaimed.Add((finishMaterial, centroid));
            }
        }

        //Some overlays may be geometry not little skin on one side of the wall
        if (unclaimed.Count > 0 && result.Any(segment => segment.IsArc))
        {
            (Material material, Vector3 centroid) first = unclaimed[0];
            // Formatting uses the invariant culture, so the centroid prints with a dot decimal
            // separator and two decimals whatever the machine's locale.
            Log.Warning(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[CURVED-WALL] finish faces beside no wall of this entity: {unclaimed.Count} of {overlayCount}, " +
                $"first \"{first.material.Name}\" at=({first.centroid.X:F2},{first.centroid.Y:F2},{first.centroid.Z:F2})"));
        }

        return result;
    }

    /// <summary>
    /// The plan arc of a wall segment, derived from its start, arc midpoint and end.
    /// </summary>
    private readonly record struct PlanArc(
        Vector2 Center,
        double Radius,
        double StartAngle,
        double SignedSweep);

    /// <summary>
    /// Fits the plan arc through the start, the arc midpoint and the end, all projected to XY.
    /// Returns false when the segment has no midpoint or ArcMath cannot fit an arc; callers then
    /// treat the segment as straight.
    /// </summary>
    private static bool TryGetPlanArc(Domain.Model.WallSegment segment, out PlanArc arc)
    {
        arc = default;
        if (segment.ArcMidPoint is not { } apex)
        {
            return false;
        }

        if (!ArcMath.TryGetArc(segment.Start.As2D(), apex.As2D(), segment.End.As2D(), out Vector2 center,
                out double radius, out double startAngle, out double signedSweep))
        {
            return false;
        }

        arc = new PlanArc(center, radius, startAngle, signedSweep);
        return true;
    }

    private static bool IsWithinWallHeight(Vector3 point, Domain.Model.WallSegment segment)
    {
        // Allows 0.05 beyond each end of the wall's height band: with LevelOffset 0 and Height 3,
        // Z values from -0.05 to 3.05 pass.
        return point.Z >= segment.LevelOffset - 0.05
               && point.Z <= segment.LevelOffset + segment.Height + 0.05;
    }

    /// <summary>
    /// The centroid must lie in the wall's height band, within the arc's angular span extended by
    /// 1% of the sweep at each end, and within max(2 × thickness, 0.05) of the ring radially.
    /// </summary>
    private static bool IsOverlayNearArc(Vector3 overlayCentroid, Domain.Model.WallSegment segment, PlanArc arc)
    {
        if (!IsWithinWallHeight(overlayCentroid, segment))
        {
            return false;
        }

        var point = overlayCentroid.As2D();
        double sweep = Math.Abs(arc.SignedSweep);
        const double angleBuffer = 0.01;                // 1% of the sweep at both ends for numerical tolerance
        double angleTolerance = angleBuffer * sweep;
        // The centroid's plan angle is measured along the sweep from the start angle; a point
        // slightly before the start wraps to just under 2π, which the second test below accepts.
        double alongSweep = ArcMath.AngleAlongSweep(ArcMath.AngleOf(arc.Center, point), arc.StartAngle, arc.SignedSweep);
        // With a sweep of π/2 the tolerance is about 0.0157, so an angle of 1.58 along the sweep
        // is on the span and 3.0 is not.
        bool onArcSpan = alongSweep <= sweep + angleTolerance ||
                         alongSweep >= 2 * Math.PI - angleTolerance;

        // Radial distance from the ring: with radius 5 and the centroid 5.3 from the centre, the
        // distance is 0.3, within the 0.4 limit for a thickness of 0.2.
        double ringDistance = Math.Abs(DistanceVector2.DistanceTo(point, arc.Center) - arc.Radius);
        return onArcSpan && ringDistance <= Math.Max(segment.Thickness * 2.0, 0.05);
    }

    /// <summary>
    /// Arc segments with a fitted arc use the ring test; all others, including arcs whose fit
    /// fails, are tested against the straight chord from start to end.
    /// </summary>
    private static bool IsOverlayNearSegment(Vector3 overlayCentroid, Domain.Model.WallSegment segment)
    {
        if (segment.IsArc && TryGetPlanArc(segment, out PlanArc arc))
        {
            return IsOverlayNearArc(overlayCentroid, segment, arc);
        }

        Vector3 start = segment.Start;
        Vector3 end = segment.End;

        var direction = new Vector3(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
        double lengthSquared = (direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z);
        // A zero-length segment has no direction to project onto, so nothing counts as near it.
        if (lengthSquared < 1e-12)
        {
            return false;
        }

        var delta = new Vector3(overlayCentroid.X - start.X, overlayCentroid.Y - start.Y, overlayCentroid.Z - start.Z);
        // Projection parameter along the 3D segment: 0 at the start and 1 at the end, accepted up
        // to 1% past either end.
        double projectionT = ((delta.X * direction.X) + (delta.Y * direction.Y) + (delta.Z * direction.Z)) / lengthSquared;
        if (projectionT < -0.01 || projectionT > 1.01)
        {
            return false;
        }

        var pointOnLine = new Vector3(
            start.X + (projectionT * direction.X),
            start.Y + (projectionT * direction.Y),
            start.Z + (projectionT * direction.Z));

        // The offset is measured in plan only, so height is judged by the separate Z band check
        // below. For start (0,0,0), end (10,0,0) and centroid (5,0.3,1): t = 0.5, distance 0.3,
        // and with thickness 0.2 the limit is 0.4, so the overlay is near.
        double offsetX = (double)overlayCentroid.X - (double)pointOnLine.X;
        double offsetY = (double)overlayCentroid.Y - (double)pointOnLine.Y;
        double distance = Math.Sqrt((offsetX * offsetX) + (offsetY * offsetY));

        return IsWithinWallHeight(overlayCentroid, segment) &&
               distance <= Math.Max(segment.Thickness * 2.0, 0.05);
    }

    /// <summary>Exterior unit direction of an arc segment at a point on it.</summary>
    private static Vector3 ArcExteriorSide(PlanArc arc, Vector3 at)
    {
        double angleOfPoint = ArcMath.AngleOf(arc.Center, at.As2D());
        var outward = new Vector3(Math.Cos(angleOfPoint), Math.Sin(angleOfPoint), 0.0);

        return arc.SignedSweep > 0 ? new Vector3(-outward.X, -outward.Y, 0.0) : outward;
    }

    /// <summary>
    /// The exterior side is the left of the wall's start-to-end direction: Z × direction = (-dy,
    /// dx, 0). For a wall from (0,0) to (10,0) that is (0,1,0), so an overlay facing +Y is exterior
    /// and one facing -Y is interior.
    /// </summary>
    private static bool IsExteriorOverlay(Vector3 overlayNormal, Vector3 overlayCentroid, Domain.Model.WallSegment segment)
    {
        if (segment.IsArc && TryGetPlanArc(segment, out PlanArc arc))
        {
            return FacesSide(overlayNormal, ArcExteriorSide(arc, overlayCentroid));
        }

        Vector3 wallDirection = new Vector3(segment.End.X - segment.Start.X,
            segment.End.Y - segment.Start.Y,
            segment.End.Z - segment.Start.Z);
        double directionLength = Math.Sqrt((wallDirection.X * wallDirection.X) +
            (wallDirection.Y * wallDirection.Y) + (wallDirection.Z * wallDirection.Z));
        if (directionLength < 1e-10)
        {
            // A zero-length segment has no side, so the overlay is taken as exterior.
            return true;
        }

        wallDirection = new Vector3(wallDirection.X / directionLength, wallDirection.Y / directionLength, wallDirection.Z / directionLength);

        var horizontalNormal = new Vector3(0.0, 0.0, 1.0).Cross(wallDirection);
        double horizontalNormalLength = Math.Sqrt((horizontalNormal.X * horizontalNormal.X) +
            (horizontalNormal.Y * horizontalNormal.Y) + (horizontalNormal.Z * horizontalNormal.Z));
        if (horizontalNormalLength < 1e-10)
        {
            // A vertical wall direction gives a zero Z cross product, so the Y axis is used
            // instead: for direction (0,0,1) this yields (1,0,0).
            horizontalNormal = new Vector3(0.0, 1.0, 0.0).Cross(wallDirection);
        }

        horizontalNormalLength = Math.Sqrt((horizontalNormal.X * horizontalNormal.X) +
            (horizontalNormal.Y * horizontalNormal.Y) + (horizontalNormal.Z * horizontalNormal.Z));
        if (horizontalNormalLength < 1e-10)
        {
            // If both cross products vanish the overlay defaults to exterior.
            return true;
        }

        horizontalNormal = new Vector3(
            horizontalNormal.X / horizontalNormalLength,
            horizontalNormal.Y / horizontalNormalLength,
            horizontalNormal.Z / horizontalNormalLength);

        return FacesSide(overlayNormal, horizontalNormal);
    }

    /// <summary>
    /// True when the overlay's unit normal has a non-negative dot product with the side direction,
    /// so a normal perpendicular to the side counts as exterior, as does a zero-length normal.
    /// </summary>
    private static bool FacesSide(Vector3 overlayNormal, Vector3 side)
    {
        double overlayLength = Math.Sqrt((overlayNormal.X * overlayNormal.X) +
            (overlayNormal.Y * overlayNormal.Y) + (overlayNormal.Z * overlayNormal.Z));
        if (overlayLength < 1e-10)
        {
            return true;
        }

        var overlayUnit = new Vector3(
            overlayNormal.X / overlayLength,
            overlayNormal.Y / overlayLength,
            overlayNormal.Z / overlayLength);

        return (overlayUnit.X * side.X) + (overlayUnit.Y * side.Y) + (overlayUnit.Z * side.Z) >= 0.0;
    }

    private static double GetAxisAlignedBoxVolume(AxisAlignedBox3 box)
    {
        // Taking the absolute value keeps the volume non-negative even if Max is below Min on an
        // odd number of axes.
        Vector3 dimensions = box.Max - box.Min;
        return Math.Abs(dimensions.X * dimensions.Y * dimensions.Z);
    }

    /// <summary>
    /// Picks the instance with the largest bounding-box volume as the primary
    /// opening. Everything else falls back to free-form geometry.
    /// </summary>
    /// <remarks>
    /// This is a heuristic for models with multiple overlapping instances of the same opening.
    /// A native Revit opening takes only one family, so the rest must go as faceted breps.
    /// The biggest instance is almost always the outer envelope, which is what the user
    /// sees and what native geometry classes should represent.
    ///
    /// When volumes are equal, the first of them is picked.
    /// </remarks>
    private static int IndexOfLargestVolume<T>(
        System.Collections.Generic.IReadOnlyList<(T Geometry, double Volume)> items)
    {
        // The list must be non-empty. The strict comparison keeps the first of equal volumes:
        // volumes [2, 5, 5] give index 1.
        var bestIndex = 0;
        var bestVolume = items[0].Volume;
        for (var i = 1; i < items.Count; i++)
        {
            if (items[i].Volume > bestVolume)
            {
                bestVolume = items[i].Volume;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    private static RevitGeometryType ResolveWindowRevitGeometryType(
        int instanceIndex,
        int instanceCount,
        int largestIndex,
        int faceCount)
    {
        //A single-face instance cannot form a closed body, so it stays free-form.
        //If only 1 instance of this window exists, thats our largest anyways.
        if (instanceCount == 1)
        {
            return faceCount == 1
                ? RevitGeometryType.FreeForm
                : RevitGeometryType.NativeGeometry;
        }

        return instanceIndex == largestIndex
            ? RevitGeometryType.NativeGeometry
            : RevitGeometryType.FreeForm;
    }

    /// <summary>
    /// Unlike windows, a lone door instance is native even when it has a single face.
    /// </summary>
    private static RevitGeometryType ResolveDoorRevitGeometryType(
        int instanceIndex,
        int instanceCount,
        int largestIndex)
    {
        return instanceCount == 1 || instanceIndex == largestIndex
            ? RevitGeometryType.NativeGeometry
            : RevitGeometryType.FreeForm;
    }


    /// <summary>
    /// Converts the instances of one floor into a single floor geometry built from
    /// their combined boundary faces. The first instance provides placement, layer and bounds.
    /// </summary>
    public static FloorGeometry ToFloorGeometry(
        List<GeometryInstance> instances,
        SolreLioModel model,
        List<Material> materials)
    {
        // Merges the boundary faces of all instances before extraction; any empty stage returns
        // null instead of a floor.
        if (instances.Count == 0)
        {
            return null;
        }

        List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> boundaryFaces =
            CollectBoundaryFaces(instances, model, materials, "Floor");
        if (boundaryFaces.Count == 0)
        {
            return null;
        }

        List<FloorSegment> floorSegments = FloorProcessor.ExtractFloorSegments(boundaryFaces);
        if (floorSegments.Count == 0)
        {
            return null;
        }

        // Placement, layer and bounds come from the first instance even when its definition type
        // caused it to be skipped during face collection.
        GeometryInstance first = instances[0];
        GeometryDefinition definition = model.GetGeometryDefinition(first);
        var placement = model.GetLocalPlacement(first);

        return new FloorGeometry(
            placement.ToRevitLength(),
            Domain.Model.GeometryType.Floor,
            model.GetLayerName(first),
            definition.BoundingBox.ToRevitLength(),
            1.0,
            floorSegments,
            null);
    }

    /// <summary>
    /// Converts the instances of one ceiling into a single ceiling geometry built from
    /// their combined boundary faces, together with the expected number of parts.
    /// </summary>
    public static CeilingGeometry ToCeilingGeometry(
        List<GeometryInstance> instances,
        SolreLioModel model,
        List<Material> materials)
    {
        if (instances.Count == 0)
        {
            return null;
        }

        List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> boundaryFaces =
            CollectBoundaryFaces(instances, model, materials, "Ceiling");
        if (boundaryFaces.Count == 0)
        {
            return null;
        }

        // The ceiling processor also reports how many parts it expects; this count is passed on to
        // the geometry.
        List<FloorSegment> floorSegments = CeilingProcessor.ExtractCeilingSegments(boundaryFaces, out int expectedParts);
        if (floorSegments.Count == 0)
        {
            return null;
        }

        GeometryInstance first = instances[0];
        GeometryDefinition definition = model.GetGeometryDefinition(first);
        var placement = model.GetLocalPlacement(first);

        return new CeilingGeometry(
            placement.ToRevitLength(),
            Domain.Model.GeometryType.Ceiling,
            model.GetLayerName(first),
            definition.BoundingBox.ToRevitLength(),
            1.0,
            floorSegments,
            null,
            expectedParts);
    }

    /// <summary>
    /// Walks the instances, extracts faceted faces per type with the placement applied,
    /// runs coplanar merge, and accumulates one flat boundary face list.
    /// </summary>
    private static List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> CollectBoundaryFaces(
        List<GeometryInstance> instances,
        SolreLioModel model,
        List<Material> materials,
        string elementKind)
    {
        // Coplanar merging runs per instance, so faces of different instances are never merged
        // with each other. Each instance's surface material id must index into the materials list.
        var allFaces = new List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face>();
        foreach (GeometryInstance instance in instances)
        {
            GeometryDefinition definition = model.GetGeometryDefinition(instance);
            Material material = materials[(int)instance.SurfaceMaterialId];
            var placement = model.GetLocalPlacement(instance);
            var type = definition.Type;

            // Faces are placed in world space and tagged with the instance's material, unlike the
            // definition-space faces used for openings.
            List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> faces = new();
            switch (type)
            {
                case GeometryType.FacetedBRep:
                    faces = model.GetBRep(definition).Faces
                        .Select(f => f.ToDomain(placement, material)).ToList();
                    break;
                case GeometryType.FacetedBRepWithNormals:
                    faces = model.GetBRepWithNormals(definition).Faces
                        .Select(f => f.ToDomain(placement, material)).ToList();
                    break;
                case GeometryType.FacetedBRepWithTexture:
                    faces = model.GetBRepWithTexture(definition).Faces
                        .Select(f => f.ToDomain(placement, material)).ToList();
                    break;
                default:
                    // Non-faceted definitions are not floor or ceiling bodies.
                    ImportDiagnostics.Current?.RecordSkippedInstances(1);
                    continue;
            }

            List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> boundary =
                DeTriangulateUtils.ExtractBoundry(faces, CoplanarMerge.XyProjected);
            allFaces.AddRange(boundary);
        }

        return allFaces;
    }


    /// <summary>
    /// Converts ValnoTec window instances into window geometry using the free-form Segment pipeline.
    /// </summary>
    public static List<WindowGeometry> ToWindowGeometry(
        List<GeometryInstance> instances,
        SolreLioModel model,
        List<Material> materials)
    {
        // Faces stay in definition space here, and the placement is carried on the geometry
        // instead. Empty input gives an empty list.
        var result = new List<WindowGeometry>();
        if (instances.Count == 0)
        {
            return result;
        }

        var candidates = new List<(WindowGeometry Geometry, double Volume)>();

        foreach (GeometryInstance instance in instances)
        {
            GeometryDefinition definition = model.GetGeometryDefinition(instance);

            Material material = materials[(int)instance.SurfaceMaterialId];
            var placement = model.GetLocalPlacement(instance);

            // Non-faceted definitions have already been counted as skipped by the helper and are
            // left out.
            if (!TryGetFacetedFacesInDefinitionSpace(model, definition, _openingKindWindow,
                    out List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> instanceFaces))
            {
                continue;
            }

            List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> merged =
                DeTriangulateUtils.ExtractBoundry(instanceFaces, CoplanarMerge.XyProjected);

            if (merged.Count == 0)
            {
                continue;
            }

            // A null segment means the window processor could not build a free-form segment, and
            // the instance is left out.
            Segment segment = WindowProcessor.ExtractWindowFreeFormSegments(merged);
            if (segment is null)
            {
                continue;
            }

            // Volume comes from the definition's box, so instances sharing a definition tie, and
            // IndexOfLargestVolume then picks the first of them.
            double volume = GetAxisAlignedBoxVolume(definition.BoundingBox.ToRevitLength());

            var geometry = new WindowGeometry(
                placement.ToRevitLength(),
                Domain.Model.GeometryType.Window,
                model.GetLayerName(instance),
                definition.BoundingBox.ToRevitLength(),
                1.0,
                segment,
                material);

            candidates.Add((geometry, volume));
        }

        if (candidates.Count == 0)
        {
            return result;
        }

        // Indices refer to the candidates list, which holds only the instances that passed every
        // filter, not to the input list.
        int largestIndex = IndexOfLargestVolume(candidates);
        for (var i = 0; i < candidates.Count; i++)
        {
            WindowGeometry geometry = candidates[i].Geometry;
            Segment segment = geometry.Segment;
            RevitGeometryType revitType = ResolveWindowRevitGeometryType(
                i, candidates.Count, largestIndex, segment.Faces.Count);
            // Both records are rebuilt with with expressions; the candidates list keeps the
            // geometry without the chosen type.
            segment = segment with { RevitGeometryType = revitType };
            geometry = geometry with { Segment = segment };
            result.Add(geometry);
        }

        return result;
    }

    /// <summary>
    /// Converts ValnoTec FacedBRep instances into door geometries.
    /// </summary>
    public static List<DoorGeometry> ToDoorGeometry(
        List<GeometryInstance> instances,
        SolreLioModel model,
        List<Material> materials)
    {
        // Follows the window path except that the raw definition-space faces go to the door
        // processor without a coplanar merge.
        var result = new List<DoorGeometry>();
        if (instances.Count == 0)
        {
            return result;
        }

        var candidates = new List<(DoorGeometry Geometry, double Volume)>();

        foreach (GeometryInstance instance in instances)
        {
            GeometryDefinition definition = model.GetGeometryDefinition(instance);

            Material material = materials[(int)instance.SurfaceMaterialId];
            var placement = model.GetLocalPlacement(instance);

            if (!TryGetFacetedFacesInDefinitionSpace(model, definition, _openingKindDoor,
                    out List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> instanceFaces))
            {
                continue;
            }

            if (instanceFaces.Count == 0)
            {
                continue;
            }

            // A null segment means the door processor could not build a free-form segment, and the
            // instance is left out.
            Segment segment = DoorProcessor.ExtractDoorFreeFormSegments(instanceFaces);
            if (segment is null)
            {
                continue;
            }

            double volume = GetAxisAlignedBoxVolume(definition.BoundingBox.ToRevitLength());

            var geometry = new DoorGeometry(
                placement.ToRevitLength(),
                Domain.Model.GeometryType.Door,
                model.GetLayerName(instance),
                definition.BoundingBox.ToRevitLength(),
                1.0,
                segment,
                material);

            candidates.Add((geometry, volume));
        }

        if (candidates.Count == 0)
        {
            return result;
        }

        // Only the largest-volume door candidate becomes native when there are several; the rest
        // become free-form.
        int largestIndex = IndexOfLargestVolume(candidates);

        for (var i = 0; i < candidates.Count; i++)
        {
            DoorGeometry geometry = candidates[i].Geometry;
            Segment segment = geometry.Segment;
            segment = segment with
            {
                RevitGeometryType = ResolveDoorRevitGeometryType(i, candidates.Count, largestIndex)
            };

            geometry = geometry with { Segment = segment };
            result.Add(geometry);
        }

        return result;
    }

    /// <summary>
    /// Converts ValnoTec Faced BRep instances into domain geometry using the Face/Volume pipeline.
    /// </summary>
    public static IGeometry ToDomain(this GeometryInstance instance, SolreLioModel model, Material material, double shortCurveTolerance)
    {
        // Faces are kept in definition space, while the placement, converted to Revit length, is
        // stored as the geometry's transform. The scaling factor is derived from the smallest
        // distance in the geometry and the short-curve tolerance; Container keeps 1.0. Any type
        // outside the cases below throws NotSupportedException.
        GeometryDefinition definition = model.GetGeometryDefinition(instance);
        var type = definition.Type;
        var transform = model.GetLocalPlacement(instance).ToRevitLength();
        var layer = model.GetLayerName(instance);
        var boundingBox = definition.BoundingBox.ToRevitLength();
        var shortestCurveScalingFactor = 1.0;
        IGeometry geometry;
        switch (type)
        {
            case GeometryType.FacetedBRep:
                var facets = new List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face>();
                var facetedBRep = model.GetBRep(definition);
                facets = facetedBRep.Faces.Select(f => f.ToDomain()).ToList();
                shortestCurveScalingFactor =
                    Utils.FindScaleFactor(Utils.FindSmallestDistance(facets), shortCurveTolerance);
                geometry = new Domain.Model.FacetedBRep(transform, Domain.Model.GeometryType.FacetedBRep, material, layer, boundingBox,
                    shortestCurveScalingFactor, facets);
                break;
            case GeometryType.FacetedBRepWithNormals:
                facets = new List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face>();
                var facetedBRepNormals = model.GetBRepWithNormals(definition);
                facets = facetedBRepNormals.Faces.Select(f => f.ToDomain()).ToList();
                shortestCurveScalingFactor =
                    Utils.FindScaleFactor(Utils.FindSmallestDistance(facets), shortCurveTolerance);
                geometry = new Domain.Model.FacetedBRep(transform, Domain.Model.GeometryType.FacetedBRep, material, layer, boundingBox,
                    shortestCurveScalingFactor, facets);
                break;
            case GeometryType.FacetedBRepWithTexture:
                facets = new List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face>();
                var facetedBRepTexture = model.GetBRepWithTexture(definition);
                facets = facetedBRepTexture.Faces.Select(f => f.ToDomain()).ToList();

                //Copy texture on faces
                if (material.TexturePath is not null)
                {
                    facets = facets.WithTextures(model.GetTextureMappings(definition));
                }

                shortestCurveScalingFactor =
                    Utils.FindScaleFactor(Utils.FindSmallestDistance(facets), shortCurveTolerance);
                geometry = new Domain.Model.FacetedBRepWithTexture(transform, Domain.Model.GeometryType.FacetedBRepWithTexture, material, layer,
                    boundingBox, shortestCurveScalingFactor, facets);
                break;
            case GeometryType.Container:
            {
                Brimeto.Technology.SolreLio.GraphicsContainer graphicsContainer = model.GetGraphicsContainer(definition);
                // Segments and arcs are converted to Revit length, like the faceted vertices.
                List<Segment3> segments = graphicsContainer.Segments.SegmentsToRevitLength();
                List<Arc3> arcs = graphicsContainer.Arcs.ArcsToRevitLength();
                geometry = new Domain.Model.GraphicsContainer(transform, Domain.Model.GeometryType.GraphicsContainer, material, layer, boundingBox, shortestCurveScalingFactor, segments, arcs);
                break;
            }
            case GeometryType.SweptDiskSolids:
            {
                List<SweptDiskSolid> disks = model.GetSweptDiskSolidContainer(definition).SweptDiskSolids.SweptDiskSolidsToRevitLength();
                shortestCurveScalingFactor = Utils.FindScaleFactor(Utils.FindSmallestDistance(disks), shortCurveTolerance);
                geometry = new SweptDisk(transform, Domain.Model.GeometryType.GraphicsContainer, material, layer, boundingBox, shortestCurveScalingFactor, disks);
                break;
            }
            default:
                throw new NotSupportedException($"Unsupported geometry type: {definition.Type}");
        }

        return geometry;
    }

    /// <summary>
    /// Converts a ValnoTec Faced Brep face into domain Face.
    /// </summary>
    public static Domain.Model.Face ToDomain(this FacetedBRepFace face)
    {
        // Produces a face in definition space with no material or texture; a null hole list
        // becomes an empty one.
        List<Vector3> rings = face.Vertices
            .Select(v => v.ToRevitLength()).ToList();
        List<FaceHole> holes = face.Holes?.Select(c => c.ToDomain()).ToList();
        holes ??= new List<FaceHole>();
        return new Domain.Model.Face(rings, holes, null, null);
    }

    public static FaceHole ToDomain(this FacetedBRepFaceHole hole)
    {
        return new FaceHole(hole.Vertices.Select(v => v.ToRevitLength()).ToList());
    }

    /// <summary>
    /// Converts a ValnoTec Faced Brep face into domain Face in WORLD coordinates
    /// (placement transform applied). Used by callers that combine multiple
    /// instances across an opening or wall, where axis-aligned bounds must be
    /// in shared space.
    /// </summary>
    public static Domain.Model.Face ToDomain(this FacetedBRepFace face, AffineTransform3 placement)
    {
        // Each vertex is transformed before unit conversion, so placement translations are applied
        // in source units and then scaled.
        List<Vector3> transformedRings = face.Vertices
            .Select(v => placement.Transform(v).ToRevitLength())
            .ToList();

        List<FaceHole> transformedHoles = face.Holes?.Select(h => h.ToDomain(placement))
            .ToList() ?? new List<FaceHole>();

        return new Domain.Model.Face(transformedRings, transformedHoles, null, null);
    }

    /// <summary>
    /// Same as the placement overload, but the face also carries the given surface material; floor
    /// and ceiling collection relies on that.
    /// </summary>
    public static Domain.Model.Face ToDomain(this FacetedBRepFace face, AffineTransform3 placement, Material material)
    {
        List<Vector3> rings = face.Vertices
            .Select(v => placement.Transform(v).ToRevitLength())
            .ToList();
        List<FaceHole> holes = face.Holes?.Select(h => h.ToDomain(placement)).ToList() ?? new List<FaceHole>();

        return new Domain.Model.Face(rings, holes, material, null);
    }

    public static FaceHole ToDomain(this FacetedBRepFaceHole hole, AffineTransform3 placement)
    {
        return new FaceHole(hole.Vertices
            .Select(v => placement.Transform(v).ToRevitLength())
            .ToList());
    }

    /// <summary>
    /// Attach TextureMapping to faces.
    ///
    /// By design, does nothing if face/mapping counts don't match or
    /// the routing policy does not place textures exactly.
    /// </summary>
    internal static List<Domain.Model.Face> WithTextures(
        this List<Domain.Model.Face> faces,
        IReadOnlyList<TextureMapping> textures)
    {
        // Mappings pair with faces by index, so face i gets mapping i: six faces with six mappings
        // are all textured. With a count mismatch, or when the routing policy rejects the face
        // count, the input list is returned as it is.
        if (faces.Count != textures.Count || !GeometryRoutingPolicy.PlacesTextureExactly(faces.Count))
        {
            return faces;
        }

        return faces
            .Select((face, i) => face with { Texture = textures[i] })
            .ToList();
    }

    /// <summary>
    /// Fetch faceted BRep faces in definition space, converted to domain faces without merging.
    /// Non-faceted definitions are counted as skipped instances and return false.
    /// </summary>
    private static bool TryGetFacetedFacesInDefinitionSpace(
        SolreLioModel model, GeometryDefinition definition, string openingKindForLog,
        out List<Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face> instanceFaces)
    {
        // The default branch records one skipped instance and assigns an empty list, so the out
        // parameter is always set.
        switch (definition.Type)
        {
            case GeometryType.FacetedBRep:
                instanceFaces = model.GetBRep(definition).Faces.Select(f => f.ToDomain()).ToList();
                return true;
            case GeometryType.FacetedBRepWithNormals:
                instanceFaces = model.GetBRepWithNormals(definition).Faces.Select(f => f.ToDomain()).ToList();
                return true;
            case GeometryType.FacetedBRepWithTexture:
                instanceFaces = model.GetBRepWithTexture(definition).Faces.Select(f => f.ToDomain()).ToList();
                return true;
            default:
                ImportDiagnostics.Current?.RecordSkippedInstances(1);
                instanceFaces = new List<Domain.Model.Face>();
                return false;
        }
    }

}
