/*
 * Turns an entity's geometry into Revit DirectShape geometry inside a family document, falling
 * back to FreeForm by returning false. CreateMeshDirectShape first checks that the family can hold
 * a DirectShape, then calls BuildShape to collect geometry objects. It drops any objects the
 * element rejects inside a SubTransaction and records losses. BuildShape groups faceted faces by
 * (graphics style, material), routes textured breps through PlaceTexturedGroups, builds swept-disk
 * solids and graphics curves, and tessellates each face group with BuildMesh. Every mesh of one
 * shape shares a weld cache, so nearby vertices from different groups snap to one point.
 * CreateTexturedShellDirectShape is a separate path that builds one solid whose faces carry their
 * own surface materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using IFamilyDocument = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.IFamilyDocument;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

/// <summary>
/// Builds the geometry of a ValnoTec definition as DirectShape shapes.
///
/// Triangular geometry is passed to DirectShape tessellation as meshes; the
/// caller falls back to FreeForm elements where no DirectShape can be made.
/// </summary>
public class MeshShapeRepository
{
    /// <summary>
    /// Resolves domain materials to Revit material elements; reached only through the GetMaterialId
    /// overloads, which cache its results by material name.
    /// </summary>
    private readonly MaterialRepository _materialRepository;
    private readonly BrepRepository _brepRepository;

    // The mirrored copy of each image, keyed by the image the copy was made
    // from, so that mirrored groups sharing an image share one copy.
    private readonly Dictionary<string, string> _mirroredImages =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used in WeldVertices both as the grid cell size and as the largest distance at which two
    /// vertices are merged.
    /// </summary>
    private const double WeldTolerance = 5e-5; // merges triangulation round-off between facets

    public MeshShapeRepository(MaterialRepository materialRepository, BrepRepository brepRepository)
    {
        _materialRepository = materialRepository;
        _brepRepository = brepRepository;
    }

    /// <summary>
    /// Creates the whole of the definition's own geometry as one DirectShape
    /// for a family that can hold one; returns false - with nothing added to
    /// the family - for families that cannot (generic model, mass).
    /// </summary>
    public bool CreateMeshDirectShape(IFamilyDocument familyDocument, Entity entity, ref Status status)
    {
        var family = DomainToRevitMapper.AsRevitDocument(familyDocument);
        var document = family.Document;
        // The family's built-in category becomes the DirectShape's category, and its validity
        // decides whether a DirectShape can be made at all.
        var categoryId = new ElementId(family.Category);

        // Both checks run before any geometry is built, so a false return here leaves the family
        // untouched.
        if (!DirectShape.IsSupportedDocument(document) || !DirectShape.IsValidCategoryId(categoryId, document))
        {
            Log.Warning($"'{entity.Name}': family '{family.Name}' ({family.Category}) cannot hold a DirectShape - using FreeForm geometry");
            return false;
        }

        // Kept apart from the caller's status, which is only raised once a shape is committed;
        // every false return leaves the ref status as it was.
        var localStatus = Status.Succeeded;
        var losses = new MeshBuildLosses();
        List<GeometryObject> shape;
        try
        {
            // Failures of single mesh groups are caught inside BuildShape and only mark
            // localStatus, so only unexpected exceptions reach the catch below.
            shape = BuildShape(document, family.Category, family.Name, entity, ref localStatus, losses);
        }
        catch (Exception e)
        {
            Log.Error($"'{entity.Name}': mesh geometry failed ({e.Message}) - using FreeForm geometry", e);
            return false;
        }

        if (shape.Count == 0)
        {
            Log.Warning($"'{entity.Name}': no mesh geometry produced - using FreeForm geometry");
            return false;
        }

        // A sub-transaction lets the new element be rolled back; Revit requires a transaction
        // already open on the document for it to start.
        var transaction = new SubTransaction(document);
        try
        {
            transaction.Start();

            var directShape = DirectShape.CreateElement(document, categoryId);
            // The whole list is checked once; only when it fails is each object tested on its own.
            // For example, with five objects of which two are rejected, three remain, rejected is
            // 2 and the build is marked as failed.
            if (!directShape.IsValidShape(shape))
            {
                // Keep only the objects the element accepts.
                var rejected = shape.RemoveAll(geometryObject =>
                    !directShape.IsValidShape(new List<GeometryObject> { geometryObject }));
                Log.Warning($"'{entity.Name}': DirectShape rejected {rejected} geometry object(s)");
                localStatus = Status.ErrorOccurred;
            }

            if (shape.Count == 0)
            {
                // Nothing left to put in the shape. Roll back rather than
                // committing an empty direct shape - the caller then builds
                // a FreeForm element instead.
                transaction.RollBack();

                Log.Warning($"'{entity.Name}': no valid mesh geometry - using FreeForm geometry");
                return false;
            }

            directShape.SetShape(shape);
            // The element takes the entity's name.
            directShape.SetName(entity.Name);

            // A commit that does not end as Committed returns false without raising status or
            // recording losses.
            var transactionStatus = transaction.Commit();
            if (transactionStatus != TransactionStatus.Committed)
            {
                Log.Warning($"'{entity.Name}': mesh DirectShape ended as {transactionStatus} - using FreeForm geometry");
                return false;
            }
        }
        catch (Exception e)
        {
            // After Commit or RollBack the sub-transaction is no longer Started, so this avoids
            // rolling back twice.
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();

            Log.Error($"'{entity.Name}': mesh DirectShape failed ({e.Message}) - using FreeForm geometry", e);
            return false;
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns inside it.
            transaction.Dispose();
        }

        // Status only ever moves to a larger enum value here, never back to a smaller one.
        if (localStatus > status)
            status = localStatus;

        // Losses are recorded only for a shape that was actually committed.
        RecordLosses(entity, losses, localStatus);
        return true;
    }

    /// <summary>
    /// Records what the shape kept and what it lost in the import
    /// diagnostics: a retained object for the definition, removed faces for
    /// facets that could not be built, and the definition as incomplete when
    /// the build reported a failure. No-op outside an import.
    /// </summary>
    internal static void RecordLosses(Entity entity, MeshBuildLosses losses, Status buildStatus)
    {
        var diagnostics = ImportDiagnostics.Current;
        if (diagnostics is null)
            return;

        // The object is recorded as retained even when some of its faces were lost.
        diagnostics.RecordObjectGeometry(entity.Id);

        if (losses.SkippedFaces > 0)
            diagnostics.RecordRemovedFaces(losses.SkippedFaces);

        if (buildStatus == Status.ErrorOccurred)
            diagnostics.RecordIncompleteObject(entity.Id, entity.Name);
    }

    /// <summary>
    /// Curves, swept solids and placed textured meshes go into the list as they are met. Plain
    /// faceted faces are grouped by (style, material) and tessellated at the end, one mesh build
    /// per group. A group that throws is skipped and marks status as ErrorOccurred, while the rest
    /// of the shape still builds.
    /// </summary>
    internal List<GeometryObject> BuildShape(Document document, BuiltInCategory category,
        string ownerName, Entity entity, ref Status status, MeshBuildLosses losses)
    {
        // Both caches live for one call; styleIds is keyed by layer name and materialIds by
        // material name, so the first material seen with a given name fixes the id for all later
        // ones with that name.
        var styleIds = new Dictionary<string, ElementId>();
        var materialIds = new Dictionary<string, ElementId>();
        // A key collects batches from several geometries, each batch keeping its own placement, so
        // geometries that share style and material end up in one mesh.
        var faceGroups = new Dictionary<(ElementId StyleId, ElementId MaterialId),
            List<(List<Domain.Model.Face> Faces, Transform Transform)>>();

        var shape = new List<GeometryObject>();

        // Shared weld cache for all mesh groups in this shape: vertices within
        // WeldTolerance reuse one representative, so triangulation round-off
        // between adjacent facets yields weldable face edges.
        var weldCache = new Dictionary<(long X, long Y, long Z), XYZ>();

        foreach (var geometry in entity.Geometries)
        {
            // The style is resolved for every geometry before the switch, including kinds the
            // switch does not handle.
            var styleId = GetLayerStyleId(document, category, geometry.Layer, styleIds);

            switch (geometry)
            {
                case FacetedBRep facetedBRep:
                    AddFaces(faceGroups, (styleId, GetMaterialId(document, ownerName, geometry, materialIds)),
                        facetedBRep.Faces, geometry.LocalPlacement);
                    break;
                case FacetedBRepWithTexture texturedBRep:
                    {
                        // The definition's own, unplaced material; it is used only for the faces
                        // PlaceTexturedGroups hands back.
                        var key = (StyleId: styleId,
                            MaterialId: GetMaterialId(document, ownerName, geometry, materialIds));

                        // Placed groups are added to shape directly; only the leftover faces come
                        // back to join the shared group.
                        var remaining = PlaceTexturedGroups(document, ownerName,
                            entity.Name, texturedBRep, styleId, materialIds,
                            weldCache, shape, losses);
                        if (remaining.Count > 0)
                            AddFaces(faceGroups, key, remaining, geometry.LocalPlacement);

                        break;
                    }
                case SweptDisk sweptDisk:
                    {
                        // An empty swept-disk list adds nothing and creates no material.
                        if (sweptDisk.SweptDisks.Count == 0)
                            break;

                        var materialId = GetMaterialId(document, ownerName, geometry, materialIds);

                        var solid = BuildSweptSolid(sweptDisk, materialId, styleId, entity.Name, ref status);
                        if (solid is not null)
                            shape.Add(solid);
                        break;
                    }
                case GraphicsContainer graphicsContainer:
                    {
                        var curves = _brepRepository.BuildGraphicsCurves(
                            graphicsContainer.LocalPlacement,
                            graphicsContainer.Lines,
                            graphicsContainer.Arcs);

                        // InvalidElementId means the layer has no style, so the curves keep their
                        // default style.
                        if (styleId != ElementId.InvalidElementId)
                            curves.ForEach(curve => curve.SetGraphicsStyleId(styleId));

                        shape.AddRange(curves);
                        break;
                    }
            }
        }

        // Each group has its own try, so one failing group does not stop the others.
        foreach (var ((styleId, materialId), batches) in faceGroups)
            try
            {
                shape.AddRange(BuildMesh(batches, styleId, materialId, weldCache, entity.Name, ref status, losses));
            }
            catch (Exception e)
            {
                Log.Error($"'{entity.Name}': mesh group failed ({e.Message}) - skipped", e);
                status = Status.ErrorOccurred;
            }

        return shape;
    }

    /// <summary>
    /// Builds a textured shell as one DirectShape solid whose faces carry
    /// the material of their own surface.
    /// </summary>
    /// <returns>False when the family cannot hold a DirectShape - the caller
    /// then falls back to a FreeForm element.</returns>
    public bool CreateTexturedShellDirectShape(IFamilyDocument familyDocument,
        FacetedBRepWithTexture brep, ref Status status)
    {
        var family = DomainToRevitMapper.AsRevitDocument(familyDocument);
        var document = family.Document;
        var categoryId = new ElementId(family.Category);

        if (!DirectShape.IsSupportedDocument(document) || !DirectShape.IsValidCategoryId(categoryId, document))
        {
            Warn("family (" + family.Category + ") cannot hold a DirectShape");
            return false;
        }

        Solid solid;
        try
        {
            // Faces that have no SurfaceMaterial of their own take the definition's material, or
            // the default one when that is null as well.
            var fallback = brep.Material ?? Domain.Model.Material.GetDefault();
            var materialIds = new Dictionary<string, ElementId>(StringComparer.Ordinal);

            // The solid is built at brep.ScaleFactor and then copied at its inverse; a factor of
            // 10 gives a copy scaled by 0.1. A null result passes through the null-conditional to
            // solid.
            solid = _brepRepository.CreateSolidForFaces(brep.Faces, brep.LocalPlacement,
                    brep.ScaleFactor, document.Application.ShortCurveTolerance, ref status,
                    face => GetMaterialId(document, family.Name,
                        face.SurfaceMaterial ?? fallback, materialIds))?
                .ScaledCopy(1 / brep.ScaleFactor).AsRevitSolid().Solid;
        }
        catch (Exception e)
        {
            Warn("the faces could not be built as B-rep (" + e.Message + ")");
            return false;
        }

        // Returns false without a log line of its own; CreateSolidForFaces may already have
        // changed status through its ref parameter.
        if (solid is null)
            return false;

        var transaction = new SubTransaction(document);
        try
        {
            transaction.Start();

            var shape = new List<GeometryObject> { solid };
            var directShape = DirectShape.CreateElement(document, categoryId);
            // Unlike the mesh path, nothing is filtered here: a rejected solid gives up the whole
            // shell.
            if (!directShape.IsValidShape(shape))
            {
                transaction.RollBack();
                return Warn("DirectShape rejected a textured shell");
            }

            directShape.SetShape(shape);
            if (transaction.Commit() != TransactionStatus.Committed)
                return Warn("textured shell DirectShape did not commit");

            // Noted on the current load scope, if there is one, only after a successful commit.
            ObjectLoadScope.Current?.NoteBuiltInFamily();
            return true;
        }
        catch (Exception e)
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();

            Log.Error($"'{family.Name}': textured shell DirectShape failed ({e.Message})" +
                      " - textured faces become a FreeForm with approximate texture placement", e);
            return false;
        }
        finally
        {
            transaction.Dispose();
        }

        // Always returns false, so "return Warn(...)" both logs the reason and reports failure.
        bool Warn(string reason)
        {
            Log.Warning($"'{family.Name}': {reason} - textured faces become a FreeForm with" +
                        " approximate texture placement");
            return false;
        }
    }

    private static void AddFaces(
        Dictionary<(ElementId StyleId, ElementId MaterialId), List<(List<Domain.Model.Face> Faces, Transform Transform)>> faceGroups,
        (ElementId StyleId, ElementId MaterialId) key, List<Domain.Model.Face> faces,
        AffineTransform3 localPlacement)
    {
        if (!faceGroups.TryGetValue(key, out var batches))
        {
            batches = new();
            faceGroups[key] = batches;
        }

        // The placement is converted once per geometry and shared by all faces of the batch.
        batches.Add((faces, localPlacement.ToTransform()));
    }

    /// <summary>
    /// Places the mesh faces whose texture placement could be planned as own
    /// groups carrying a material of their own placement, while the faces
    /// nothing places stay in the shared mesh.
    /// </summary>
    /// <returns>The faces still to add to the shared mesh - the faces without
    /// texture mapping and the ones nothing could place.</returns>
    private List<Domain.Model.Face> PlaceTexturedGroups(Document document, string ownerName,
        string entityName, FacetedBRepWithTexture brep, ElementId styleId,
        Dictionary<string, ElementId> materialIds,
        Dictionary<(long X, long Y, long Z), XYZ> weldCache,
        List<GeometryObject> shape, MeshBuildLosses losses)
    {
        var material = brep.Material ?? Domain.Model.Material.GetDefault();
        // Without a texture path or texture mapping, every face goes back to the shared mesh and
        // nothing is placed.
        if (material.TexturePath is null || !brep.HasTextureMapping)
            return brep.Faces;

        var transform = brep.LocalPlacement.ToTransform();
        // Faces with fewer than three vertices become empty entries instead of being dropped, so
        // list positions keep matching brep.Faces; patches refer to faces by those indices. Holes
        // with fewer than three vertices are left out. Texture points go through OfPoint and
        // texture vectors through OfVector, so vectors ignore the translation.
        var texturedFaces = brep.Faces.Select(face => face.Vertices.Count < 3
                ? new MeshTextureFace(Array.Empty<Vector3>(),
                    Array.Empty<IReadOnlyList<Vector3>>(), null)
                : new MeshTextureFace(
                    TransformVertices(face.Vertices),
                    face.Holes.Where(hole => hole.Vertices.Count >= 3)
                        .Select(hole => (IReadOnlyList<Vector3>)TransformVertices(hole.Vertices)).ToList(),
                    face.Texture?.Transformed(
                        point => transform.OfPoint(point.AsXYZ()).AsVector3(),
                        vector => transform.OfVector(vector.AsXYZ()).AsVector3())))
            .ToList();

        var placedGroups = new List<MeshTexturePatch>();
        var skippedByReason = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var patch in MeshTexturePlacement.Plan(texturedFaces))
        {
            // A null reason means the patch was placed. A planned rejection is turned into its
            // enum name and used as the reason.
            var reason = patch.Placement is { } placement
                ? PlaceGroup(patch, placement)
                : patch.Rejection.Value.ToString();

            if (reason is null)
                placedGroups.Add(patch);
            else
                skippedByReason[reason] = skippedByReason.GetValueOrDefault(reason) + patch.Faces.Count;
        }

        var placedFaces = placedGroups.SelectMany(patch => patch.Faces).ToHashSet();
        // Logs only when planning yielded at least one patch.
        if (placedGroups.Count > 0 || skippedByReason.Count > 0)
        {
            Log.Info($"[TEXTURE-MESH] '{entityName}': {placedGroups.Count} group(s) placed " +
                     $"({placedGroups.Count(patch => patch.Smooth)} smooth, " +
                     $"{placedGroups.Count(patch => patch.Placement!.Value.Deviation > 0.0001)} approximate, " +
                     $"{placedGroups.Count(patch => patch.Placement!.Value.Mirrored)} mirrored) " +
                     $"over {placedFaces.Count} face(s); left to Revit: {(skippedByReason.Count == 0 ? "none" : string.Join(", ", skippedByReason.Select(entry => $"{entry.Key} {entry.Value} face(s)")))}");
        }

        // Keeps every face whose index is not in a placed group: faces of rejected or unbuilt
        // patches and faces that no patch covered.
        return brep.Faces.Where((face, index) => !placedFaces.Contains(index)).ToList();

        IReadOnlyList<Vector3> TransformVertices(IEnumerable<Vector3> vertices) =>
            vertices.AsXYZ().Transform(transform).Select(point => point.AsVector3()).ToList();

        // Returns null when the group was built and added, otherwise the reason it was left to the
        // shared mesh.
        string? PlaceGroup(MeshTexturePatch patch, MeshTexturePatchPlacement placement)
        {
            var placedMaterial = PlacedVariant(material, placement);
            if (placedMaterial is null)
                return "no mirrored image";

            var materialId = GetMaterialId(document, ownerName, placedMaterial, materialIds);
            if (materialId == ElementId.InvalidElementId)
                return "no material";

            var buildStatus = Status.Succeeded;
            var groupLosses = new MeshBuildLosses();
            try
            {
                // The patch's faces become their own mesh with the placed material. Sharing the
                // weld cache lets its edges snap to the vertices of the shared mesh.
                var objects = BuildMesh(new List<(List<Domain.Model.Face>, Transform)>
                {
                    (patch.Faces.Select(index => brep.Faces[index]).ToList(), transform)
                }, styleId, materialId, weldCache, entityName, ref buildStatus, groupLosses);
                // A group counts as placed only when exactly one Mesh comes back; anything else is
                // discarded and the faces return to the shared mesh.
                if (objects.Count == 1 && objects[0] is Mesh)
                {
                    shape.Add(objects[0]);
                    // Group losses are added only on success; on failure the faces are rebuilt in
                    // the shared mesh and counted there.
                    losses.SkippedFaces += groupLosses.SkippedFaces;
                    return null;
                }
            }
            catch (Exception e)
            {
                // The group's faces are in no group yet - they stay in the
                // shared mesh.
                Log.Warning($"'{entityName}': a placed texture group could not be built ({e.Message}) - its faces stay in the shared mesh");
            }

            return "not built";
        }
    }

    /// <summary>
    /// The material a placed group wears: the definition's own material with
    /// the placement's size and transform, and with its texture - and cutout -
    /// swapped for mirrored copies when the placement is mirrored. Null when
    /// a mirrored copy could not be made.
    /// </summary>
    private Domain.Model.Material? PlacedVariant(Domain.Model.Material material,
        MeshTexturePatchPlacement placement)
    {
        var texturePath = material.TexturePath;
        var cutoutPath = material.CutoutPath;
        if (placement.Mirrored)
        {
            texturePath = texturePath is null ? null : MirroredImage(texturePath);
            cutoutPath = cutoutPath is null ? null : MirroredImage(cutoutPath);
            // Fails when the texture has no mirrored copy, or when the material has a cutout and
            // its mirrored copy is null.
            if (texturePath is null || material.CutoutPath is not null && cutoutPath is null)
                return null;
        }

        // The with expression yields a new material and leaves the original unchanged. Because
        // GetMaterialId caches by name, a variant whose name matched an already cached material
        // would get that material's id.
        return material with
        {
            Name = TextureMaterialNames.ForPlacedVariant(material.Name, placement),
            TexturePath = texturePath,
            CutoutPath = cutoutPath,
            TextureSize = placement.Size,
            Transform = placement.Transform
        };
    }

    /// <summary>
    /// The mirrored copy of an image, made and saved once.
    /// </summary>
    private string MirroredImage(string path)
    {
        // The cache lives as long as the repository and ignores case in paths, so each image is
        // mirrored and saved at most once per instance.
        if (!_mirroredImages.TryGetValue(path, out var mirroredPath))
        {
            mirroredPath = Utils.SaveMirroredCopy(path);
            _mirroredImages[path] = mirroredPath;
        }

        return mirroredPath;
    }

    private static ElementId GetLayerStyleId(Document document, BuiltInCategory category,
        string layer, Dictionary<string, ElementId> cache)
    {
        // A cached InvalidElementId is returned as well, so a layer that failed is tried and
        // logged only once per build.
        if (cache.TryGetValue(layer, out var styleId))
            return styleId;

        try
        {
            styleId = LayerSubcategory.GetOrCreate(document, layer, category)
                .GetGraphicsStyle(GraphicsStyleType.Projection)?.Id ?? ElementId.InvalidElementId;
        }
        catch (Exception e)
        {
            Log.Warning($"Layer '{layer}' could not be mapped to a subcategory ({e.Message}) - using the default style");
            styleId = ElementId.InvalidElementId;
        }

        // Failures are cached like successes.
        cache[layer] = styleId;
        return styleId;
    }

    private ElementId GetMaterialId(Document document, string ownerName,
        IGeometry geometry, Dictionary<string, ElementId> cache)
    {
        return GetMaterialId(document, ownerName,
            geometry.Material ?? Domain.Model.Material.GetDefault(), cache);
    }

    private ElementId GetMaterialId(Document document, string ownerName,
        Domain.Model.Material material, Dictionary<string, ElementId> cache)
    {
        // Material ids are cached by name, including the InvalidElementId stored after a failure.
        if (cache.TryGetValue(material.Name, out ElementId? materialId))
            return materialId;

        try
        {
            // The owner name is passed along with the material to the material repository.
            materialId = _materialRepository.GetOrCreateMaterial(document, ownerName, material).Id;
        }
        catch (Exception e)
        {
            Log.Warning($"Material '{material.Name}' could not be created ({e.Message}) - using the default material");
            materialId = ElementId.InvalidElementId;
        }

        cache[material.Name] = materialId;
        return materialId;
    }

    /// <summary>
    /// An exception marks status as ErrorOccurred. A null solid is only logged here, although
    /// CreateSolidForSweptDisks may itself change status through its ref parameter.
    /// </summary>
    private Solid? BuildSweptSolid(SweptDisk sweptDisk, ElementId materialId, ElementId styleId,
        string entityName, ref Status status)
    {
        try
        {
            var solidGeometry = _brepRepository.CreateSolidForSweptDisks(
                sweptDisk.SweptDisks, sweptDisk.LocalPlacement, sweptDisk.ScaleFactor,
                ref status, materialId, styleId);

            if (solidGeometry is null)
            {
                Log.Warning($"'{entityName}': no solid produced for a swept-disk portion - skipped");
                return null;
            }

            // Same inverse scaling as for textured shells: the solid is built at ScaleFactor and
            // copied at 1/ScaleFactor.
            return solidGeometry.ScaledCopy(1 / sweptDisk.ScaleFactor).AsRevitSolid().Solid;
        }
        catch (Exception e)
        {
            Log.Error($"'{entityName}': swept-disk portion failed ({e.Message}) - skipped", e);
            status = Status.ErrorOccurred;
            return null;
        }
    }

    private static IList<GeometryObject> BuildMesh(
        List<(List<Domain.Model.Face> Faces, Transform Transform)> batches,
        ElementId styleId, ElementId materialId,
        Dictionary<(long X, long Y, long Z), XYZ> weldCache,
        string entityName, ref Status status, MeshBuildLosses losses)
    {
        // Both the target and the fallback are Mesh, so the builder produces mesh output, not
        // solids.
        var builder = new TessellatedShapeBuilder
        {
            Target = TessellatedShapeBuilderTarget.Mesh,
            Fallback = TessellatedShapeBuilderFallback.Mesh
        };

        if (styleId != ElementId.InvalidElementId)
            builder.GraphicsStyleId = styleId;

        var skippedFaces = 0;
        // All batches go into one connected face set, opened as non-solid.
        builder.OpenConnectedFaceSet(false);

        var builtFaces = 0;
        foreach (var (faces, transform) in batches)
        {
            foreach (var face in faces)
            {
                // Faces with fewer than three vertices are counted as lost; holes that short are
                // silently ignored below.
                if (face.Vertices.Count < 3)
                {
                    skippedFaces++;
                    continue;
                }

                // The outer boundary comes first and the holes follow it; every loop goes through
                // the shared weld cache.
                var contours = new List<IList<XYZ>>
                {
                    WeldVertices(face.Vertices.AsXYZ().Transform(transform), WeldTolerance, weldCache)
                };

                foreach (var hole in face.Holes)
                {
                    if (hole.Vertices.Count < 3)
                        continue;

                    contours.Add(WeldVertices(hole.Vertices.AsXYZ().Transform(transform),
                        WeldTolerance, weldCache));
                }

                try
                {
                    // Only Revit ApplicationException counts as a degenerate face; any other
                    // exception leaves this method and is handled by the caller's catch.
                    builder.AddFace(new TessellatedFace(contours, materialId));
                    builtFaces++;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    // Degenerated face, e.g. only two distinct vertices.
                    skippedFaces++;
                }
            }
        }

        // When no face was added, the set is never closed or built. Status is left unchanged and
        // only the losses grow; for example four two-vertex faces add 4.
        if (builtFaces == 0)
        {
            Log.Warning($"'{entityName}': all {skippedFaces} face(s) of a mesh group are degenerate - group skipped");
            losses.SkippedFaces += skippedFaces;
            return Array.Empty<GeometryObject>();
        }

        builder.CloseConnectedFaceSet();
        builder.Build();

        var result = builder.GetBuildResult();
        // Every face of the group counts as lost when the builder returns nothing; 10 built plus 2
        // skipped adds 12 and marks status as ErrorOccurred.
        if (!result.AreObjectsAvailable)
        {
            Log.Warning($"'{entityName}': mesh group produced no geometry (outcome={result.Outcome}, faces={builtFaces}, skipped={skippedFaces}) - group skipped");
            status = Status.ErrorOccurred;
            losses.SkippedFaces += builtFaces + skippedFaces;
            return Array.Empty<GeometryObject>();
        }

        // On success only the degenerate faces count as lost.
        losses.SkippedFaces += skippedFaces;
        return result.GetGeometricalObjects();
    }

    /// <summary>
    /// Replaces each vertex by a shared representative of a tolerance cube
    /// around it. TessellatedFace joins the edges of neighbouring faces by
    /// comparing vertices exactly, so the round-off Tekla's facetizer leaves
    /// between adjacent facets would leave cracks; welded vertices produce
    /// shared, weldable edges instead.
    /// </summary>
    internal static IList<XYZ> WeldVertices(List<XYZ> vertices, double tolerance,
        Dictionary<(long X, long Y, long Z), XYZ> cache)
    {
        var welded = new List<XYZ>(vertices.Count);
        foreach (var vertex in vertices)
        {
            // Cell indices are coordinates divided by the tolerance and rounded. With 5e-5, x =
            // 1.00002 gives 20000.4, so cell 20000; a later x = 1.00004 gives 20000.8, so cell
            // 20001.
            var cell = ((long)Math.Round(vertex.X / tolerance),
                (long)Math.Round(vertex.Y / tolerance),
                (long)Math.Round(vertex.Z / tolerance));

            XYZ? representative = null;
            // Searches the 27 cells around the vertex and stops at the first cached point within
            // the tolerance. In the example above, 1.00004 finds 1.00002 in the neighbouring cell
            // at a distance of 2e-5 and reuses it.
            for (var dx = -1L; dx <= 1 && representative is null; dx++)
            {
                for (var dy = -1L; dy <= 1 && representative is null; dy++)
                {
                    for (var dz = -1L; dz <= 1 && representative is null; dz++)
                    {
                        if (cache.TryGetValue((cell.Item1 + dx, cell.Item2 + dy, cell.Item3 + dz),
                                out var candidate) &&
                            candidate.DistanceTo(vertex) <= tolerance)
                        {
                            representative = candidate;
                        }
                    }
                }
            }

            // The first vertex seen becomes a cell's representative, so results depend on build
            // order across all groups that share the cache. The assignment replaces any earlier
            // representative of that cell that lay farther away than the tolerance.
            if (representative is null)
            {
                representative = vertex;
                cache[cell] = vertex;
            }

            welded.Add(representative);
        }

        return welded;
    }

    /// <summary>
    /// A mutable counter handed down through the build steps; each step adds the faces it gave up.
    /// </summary>
    internal sealed class MeshBuildLosses
    {
        /// <summary>Faces given up on building - degenerate ones the builder rejected, or whole groups that produced nothing.</summary>
        public int SkippedFaces { get; set; }
    }
}
