/*
 * Loads a parsed .trb model and turns each of its entities into a domain element (wall, floor,
 * ceiling, roof, window, door, curtain wall or generic entity) for the Revit import. Init runs
 * four steps in a fixed order: it sorts geometry instances into front and back lists per entity,
 * builds the texture-size catalog and the material list, creates one leaf element per entity in
 * parallel, and then attaches children to parents using the model's group relations. Each
 * specialised builder falls back to a generic entity when its geometry cannot be read, and it logs
 * the reason. The parsed model is released at the end of Init, so every step that reads it must
 * run inside Init.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Data.Converters;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using GeometryInstance = Brimeto.Technology.SolreLio.GeometryInstance;
using GeometryType = Brimeto.Technology.SolreLio.GeometryType;
using Sidedness = Brimeto.Technology.SolreLio.Sidedness;
using IPropertySet = Brimeto.Technology.SolreLio.Tools.AttributeStorage.IPropertySet;
using TrbModel = Brimeto.Technology.SolreLio.Model;
using Utils = Brimeto.Valnotec.SolreLioToRevit.Domain.Utils;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio
{
    /// <summary>
    /// Source repository over one parsed model. Init must be called once before Elements,
    /// GetImportStatistics or GetTotalProgressCount give meaningful results. Before that call the
    /// lists are empty and the statistics are (0, 0).
    /// </summary>
    internal class SolreLioRepository : ISourceRepository
    {
        // Default PBR values, imported as zero:
        private const double _defaultMetalness = 0.039899;
        private const double _defaultRoughness = 0.9989899;
        private const double TextureSizeKeyQuantum = 0.005;
        private const int TextureCap = 64;

        private SolreLioModel? _model;
        private Dictionary<int, EntityGeometryInstances> _instancesByEntity = new();
        private List<Material> _materials = new();
        private List<IElement> _elements = new();
        private Dictionary<int, IElement> _elementsById = new();

        /// <summary>
        /// Cached during Init because the counts are computed from the model, which is released
        /// straight afterwards.
        /// </summary>
        private (int entityCount, int geometryCount) _importStatistics;

        private string _filePath;
        private double _shortCurveTolerance;

        /// <summary>
        /// Face budget for floors and ceilings, clamped by the constructors to the range 1..5000.
        /// </summary>
        private readonly int _maxFacesForFloorProcessing;
        private readonly bool _seperateLayer;
        private readonly ImportSelectionResult _importSelection;
        private readonly IShapeTypeResolver? _shapeTypeResolver;
        /// <summary>
        /// Receives the bytes of every texture a material uses and gives back the path and file
        /// name that are kept on the Material.
        /// </summary>
        private readonly TextureStore _textureStore;
        /// <summary>
        /// Built on first use from the model's group relations. Its only reader in this class is
        /// TryRebuildFromParts, which runs during element creation while the model is still loaded.
        /// Lazy's default thread-safe mode builds the map once, even though parallel workers reach
        /// it.
        /// </summary>
        private readonly Lazy<Dictionary<int, List<int>>> _childrenByParent;
        /// <summary>
        /// Passed to the wall and curtain-wall mappers for every entity they convert during
        /// parallel creation.
        /// </summary>
        private GeometryCache _geometryCache = new();

        /// <summary>
        /// Starts as an empty catalog, so the field is never null before Init replaces it with one
        /// built from the textured faces.
        /// </summary>
        private TextureSizeCatalog _textureSizes = TextureSizeCatalog.Build(
            Array.Empty<TextureSizeSample>(), TextureSizeKeyQuantum, TextureCap);
        // Part entities our curtain wall has absorbed, by the wall that ate each one.
        private readonly ConcurrentDictionary<int, HashSet<int>> _partsUsedByWall = new();

        /// <summary>
        /// Reads the whole file into memory and parses it. A missing file makes File.ReadAllBytes
        /// throw, and bytes that do not parse throw InvalidDataException, so a constructed
        /// repository always holds a model until Init releases it.
        /// </summary>
        public SolreLioRepository(
            string filePath,
            double shortCurveTolerance,
            int maxFacesForFloorProcessing,
            bool seperateLayer,
            ImportSelectionResult? importSelection = null,
            IShapeTypeResolver? shapeTypeResolver = null,
            TextureStore? textureStore = null)
        {
            _filePath = filePath;
            _shortCurveTolerance = shortCurveTolerance;
            // Clamping keeps the face limit usable. For example, 0 becomes 1 and 10000 becomes
            // 5000.
            _maxFacesForFloorProcessing = Math.Clamp(maxFacesForFloorProcessing, 1, 5000);
            _seperateLayer = seperateLayer;
            // With no selection given, ImportSelectionResult.All is used, so every entity counts
            // as selected.
            _importSelection = importSelection ?? ImportSelectionResult.All;
            _shapeTypeResolver = shapeTypeResolver;
            _textureStore = textureStore ?? TextureStore.Default;
            // Only the factory is stored here; the dictionary is built the first time it is read.
            _childrenByParent = new Lazy<Dictionary<int, List<int>>>(ChildrenByParent);

            if (TrbModel.TryParse(File.ReadAllBytes(filePath), out var model))
            {
                _model = new SolreLioModel(model!);
            }
            else throw new InvalidDataException("Model is not loaded.");
        }

        // Opens a .trb that is already held in memory
        public SolreLioRepository(
            string filePath,
            byte[] trbBytes,
            double shortCurveTolerance,
            int maxFacesForFloorProcessing,
            bool seperateLayer,
            ImportSelectionResult? importSelection = null,
            IShapeTypeResolver? shapeTypeResolver = null,
            TextureStore? textureStore = null)
        {
            // Same setup as the file constructor, but it parses bytes the caller already holds.
            // filePath is only stored and is not read here.
            _filePath = filePath;
            _shortCurveTolerance = shortCurveTolerance;
            _maxFacesForFloorProcessing = Math.Clamp(maxFacesForFloorProcessing, 1, 5000);
            _seperateLayer = seperateLayer;
            _importSelection = importSelection ?? ImportSelectionResult.All;
            _shapeTypeResolver = shapeTypeResolver;
            _textureStore = textureStore ?? TextureStore.Default;
            _childrenByParent = new Lazy<Dictionary<int, List<int>>>(ChildrenByParent);

            // TryParse failing throws straight away, so no half-built repository exists.
            if (TrbModel.TryParse(trbBytes, out var model))
            {
                _model = new SolreLioModel(model!);
            }
            else throw new InvalidDataException("Model is not loaded.");
        }

        /// <summary>
        /// Runs the four steps in an order they depend on. Step 2 reads the instance map from step
        /// 1 to decide mesh mode per entity. Step 3 needs the materials from step 2 and the
        /// instance map. Step 4 needs the elements from step 3 keyed by entity index.
        /// </summary>
        public void Init(IProgressReporter progressReporter)
        {
            var totalSw = Stopwatch.StartNew();

            Log.Info("╔══════════════════════════════════════════════════════════════════╗");
            Log.Info("║                    SolreLio Model Initialization                  ║");
            Log.Info("╚══════════════════════════════════════════════════════════════════╝");

            var sw = Stopwatch.StartNew();

            // Step 1: Build entity-to-instances mapping
            Log.Info("Step 1/4: Mapping geometry instances to entities...");
            // Every later step looks instances up by entity index in this map, so it has to be
            // filled first.
            InitInstanceByEntity();
            sw.Restart();

            // Step 2: Extract materials and textures
            Log.Info("Step 2/4: Extracting materials and textures...");
            // The catalog is built before the materials because InitMaterials asks it for each
            // material's usual texture size.
            _textureSizes = BuildTextureSizeCatalog();
            InitMaterials();
            // Binding runs after every material exists, since the catalog needs the final material
            // list.
            _textureSizes.BindMaterials(_materials);
            LogTextureSizes();
            sw.Restart();

            // Step 3: Create element definitions (PARALLELIZED)
            Log.Info("Step 3/4: Creating element definitions (parallel)...");
            // Keyed by entity index; step 4 takes each tree node's element from this map.
            _elementsById = CreateElementsParallel(_shortCurveTolerance, progressReporter);
            sw.Restart();

            // Step 4: Build hierarchy
            Log.Info("Step 4/4: Building entity hierarchy...");
            // If the user cancelled during step 3, InitEntities returns at once and Elements stays
            // empty.
            InitEntities(_shortCurveTolerance, progressReporter);

            // Must run before the model is released on the next line, because it walks the model's
            // geometry instances.
            _importStatistics = ComputeImportStatistics();

            // After this line, any method that dereferences the model (ComputeImportStatistics,
            // TagOf, the builders, the lazy children map) can no longer run.
            _model = null; // We don't need after initialization, release memory

            totalSw.Stop();

            Log.Info("╔══════════════════════════════════════════════════════════════════╗");
            Log.Info($"║  Initialization Complete [{totalSw.FormatTime()}]");
            Log.Info("╚══════════════════════════════════════════════════════════════════╝");
        }

        public List<IElement> Elements => _elements;

        /// <summary>
        /// An index outside 0..Count-1, including any negative one, gives null rather than an
        /// exception. Indices match the source material positions, as set up by InitMaterials.
        /// </summary>
        public Material? GetMaterial(int index)
        {
            if (index < 0 || index >= _materials.Count)
                return null;

            return _materials[index];
        }

        public (int entityCount, int geometryCount) GetImportStatistics()
        {
            return _importStatistics;
        }

        /// <summary>
        /// Counts the selected entities that own at least one geometry instance, and sums the face
        /// counts of their instances. For example, an entity with two instances of 6 and 12 faces
        /// adds 1 to the entity count and 18 to the geometry count.
        /// </summary>
        private (int entityCount, int geometryCount) ComputeImportStatistics()
        {
            var importedEntities = new HashSet<int>();
            int geometryCount = 0;

            // Entities that have no geometry instance never appear in this loop, so they are not
            // counted even when they are selected.
            foreach (var instance in _model!.GeometryInstances)
            {
                int entityId = (int)instance.EntityId;
                if (!_importSelection.ShouldImport(entityId))
                    continue;

                // The HashSet counts an entity once, however many instances it has.
                importedEntities.Add(entityId);
                geometryCount = geometryCount + _model.GetFaceCount(instance);
            }

            return (importedEntities.Count, geometryCount);
        }

        // Total number of progress steps for importing
        public int GetTotalProgressCount()
        {
            // Even with nothing to import, one step is left for the final transaction.
            if (_elements.Count == 0)
                return 1;

            int totalNodes = 0;
            int dependentWindowsAndDoors = 0;

            // Each selected element counts once, and each selected window or door counts once
            // more. For example, a selected wall with two selected windows gives 3 nodes plus 2
            // dependent steps, which with the commit step makes 6.
            foreach (var element in _elements)
                AccumulateImportProgressSteps(element, ref totalNodes, ref dependentWindowsAndDoors);

            // The extra step is the transaction commit.
            return totalNodes + dependentWindowsAndDoors + 1; // +1 for transaction commit (rollback on any failure)       
        }

        /// <summary>
        /// Front and back instance lists of one entity. A double-sided instance appears in both
        /// lists.
        /// </summary>
        internal sealed class EntityGeometryInstances
        {
            public List<GeometryInstance> FrontInstances { get; } = new();
            public List<GeometryInstance> BackInstances { get; } = new();
        }

        // Initialize mapping of EntityId -> front/back instances
        private void InitInstanceByEntity()
        {
            // Every entity index gets an entry before any instance is sorted, so later lookups by
            // entity index find an entry even for entities with no geometry.
            foreach (var (entity, i) in _model!.Entities.Select((e, i) => (e, i)))
                _instancesByEntity[i] = new EntityGeometryInstances();

            // An instance whose EntityId is not an entity index makes the dictionary lookup below
            // throw.
            foreach (GeometryInstance instance in _model.GeometryInstances)
            {
                int entityId = (int)instance.EntityId;
                var surfaceMaterial = _model.GetSurfaceMaterial(instance);
                var entityGeometryInstances = _instancesByEntity[entityId];

                // Sorting by sidedness: single-sided reversed goes to back only, double-sided goes
                // to both lists, and every other value goes to front only.
                switch (surfaceMaterial.Sidedness)
                {
                    case Sidedness.SINGLE_SIDED_REVERSED:
                        entityGeometryInstances.BackInstances.Add(instance);
                        break;
                    case Sidedness.DOUBLE_SIDED:
                        entityGeometryInstances.BackInstances.Add(instance);
                        entityGeometryInstances.FrontInstances.Add(instance);
                        break;
                    default:
                        entityGeometryInstances.FrontInstances.Add(instance);
                        break;
                }
            }
        }

        // The tag on the entity's geometry
        private string TagOf(int entityId)
        {
            // The front and back lists are passed together, so the tag is read from all of the
            // entity's geometry.
            var instances = _instancesByEntity[entityId];
            return _model!.GetTag(instances.FrontInstances.Concat(instances.BackInstances));
        }

        private List<GeometryInstance> GetFrontInstances(int entityId) => _instancesByEntity[entityId].FrontInstances;

        // The geometry types of an entity's instances, for diagnostics
        private string DescribeInstanceTypes(int entityId)
        {
            // An unknown entity gives "none" instead of throwing, because this text only goes into
            // log lines.
            if (!_instancesByEntity.TryGetValue(entityId, out var instances))
                return "none";

            // A back instance that is also in the front list is skipped, so double-sided instances
            // are counted once. For example, front [A,B] and back [B,C] give A, B and C. The
            // result reads like "Type1:2,Type2:1".
            return string.Join(",",
                instances.FrontInstances.Concat(instances.BackInstances
                        .Where(back => !instances.FrontInstances.Contains(back)))
                    .GroupBy(instance => _model!.GetGeometryDefinition(instance).Type)
                    .Select(group => $"{group.Key}:{group.Count()}"));
        }

        // Load material definitions, store every texture a material uses and keep only its
        // path on the material
        private void InitMaterials()
        {
            // Entries are appended to the material list in source order, one per source material,
            // whichever branch is taken. That keeps the material list's position i equal to source
            // material i, which every SurfaceMaterialId lookup relies on.
            var textures = _model!.RawTextures;
            var materials = _model.SurfaceMaterials; // Materials from the model
            int texturesWritten = 0;
            int unassigned = 0;

            // i is the source material's position; it becomes both the Material Id and the list
            // position.
            foreach (var (material, i) in materials.Select((item, index) => (item, index)))
            {
                var textureId = material.TextureId;
                // uint.MaxValue marks a material with no texture; any other value indexes the
                // model's raw textures.
                var textureBytes = textureId != uint.MaxValue ? textures[(int)textureId] : null;

                // A material left unassigned in the source is imported as the default material
                if (SolreLioSurfaceMaterials.IsUnassigned(material, textureBytes is not null && textureBytes.Length > 0))
                {
                    // Adding the default here, instead of skipping, keeps the list aligned with
                    // the source indices.
                    _materials.Add(SolreLioSurfaceMaterials.AsDefault(i));
                    unassigned++;
                    continue;
                }

                var materialName = GetMaterialName(material.Name, textureBytes, material.Color);

                string? texturePath = null;
                string? textureFileName = null;
                // A value within 1e-6 of the source default is imported as 0, and any other value
                // is kept. For example, 0.9989899 becomes 0 and 0.5 stays 0.5.
                double roughness = Math.Abs(material.Roughness - _defaultRoughness) < 1e-6 ? 0d : material.Roughness;
                double metallic = Math.Abs(material.Metallic - _defaultMetalness) < 1e-6 ? 0d : material.Metallic;

                // Only a material that refers to a texture whose bytes are non-empty is stored. An
                // empty byte array leaves both paths null.
                if (textureId != uint.MaxValue && textureBytes is not null && textureBytes.Length > 0)
                {
                    (texturePath, textureFileName) = _textureStore.Store(textureBytes);

                    texturesWritten++;
                }

                // A textured material carries the usual texture size of its faces
                var textureSize = texturePath is null ? (TextureSize?)null : _textureSizes.UsualSizeFor(i);

                // The cutout path is set from the stored texture's file name.
                _materials.Add(new Material(
                    Id: i,
                    Name: materialName,
                    Color: material.Color,
                    TexturePath: texturePath,
                    CutoutPath: textureFileName,
                    Roughness: roughness,
                    Metalness: metallic,
                    TextureSize: textureSize));
            }

            // Reports how many textures were stored and in which folder.
            Log.Info($"  Stored {texturesWritten} textures in: {_textureStore.Root}");

            Log.Info($"[MATERIAL] {unassigned} of {materials.Count} source material(s) " +
                     $"imported as 'ValnoTec Default'");
        }

        /// <summary>
        /// An empty name is derived from the texture bytes when there are some, and otherwise from
        /// the color. A name starting with "*" has that character replaced. For example, "*Brick"
        /// becomes "MaterialBrick". Every result then goes through SanitizeName.
        /// </summary>
        private static string GetMaterialName(string name, byte[]? textureBytes, System.Drawing.Color color)
        {
            // string.IsNullOrEmpty also catches a null name, so both null and "" take the derived
            // name.
            if (string.IsNullOrEmpty(name))
                name = textureBytes is { Length: > 0 }
                    ? TextureMaterialNames.ForUnnamedTexture(textureBytes)
                    : TextureMaterialNames.ForUnnamedColor(color);
            else if (name.StartsWith("*")) // * is not supported for name
                name = "Material" + name.Substring(1);

            return Utils.SanitizeName(name);
        }

        // One pass over every textured face: the texture sizes each material is drawn at
        private TextureSizeCatalog BuildTextureSizeCatalog()
        {
            // Samples are collected across all textured faces and turned into the catalog at the
            // end. The counters only feed the summary log.
            var samples = new List<TextureSizeSample>();
            var byClass = new Dictionary<TextureFitClass, int>();
            int texturedParts = 0;
            int skipped = 0;

            // Only instances whose material has a texture and whose geometry is a textured faceted
            // BRep are sampled.
            foreach (var instance in _model!.GeometryInstances)
            {
                if (_model.GetSurfaceMaterial(instance).TextureId == uint.MaxValue)
                    continue;

                var definition = _model.GetGeometryDefinition(instance);
                if (definition.Type != GeometryType.FacetedBRepWithTexture)
                    continue;

                var outer = _model.GetBRepWithTexture(definition).Faces;
                // A face counts as placed only when the routing policy places textures exactly for
                // this face count and the entity is not imported in mesh mode.
                bool placed = GeometryRoutingPolicy.PlacesTextureExactly(outer.Count) && !UsesMeshMode((int)instance.EntityId);

                // Mappings are matched to faces by position. A face past the end of the mapping
                // list gets no mapping.
                var deliveries = _model.GetTextureMappings(definition);
                int i = 0;
                foreach (var face in outer)
                {
                    // With 5 faces and 3 mappings, faces 3 and 4 get null and are counted as parts
                    // without usable texture coordinates.
                    var mapping = i < deliveries.Count ? deliveries[i] : null;
                    i++;

                    // An unplaced face counts as skipped. A placed face without mapping counts
                    // toward texturedParts. A placed face with a mapping counts under its fit
                    // class.
                    if (!placed) skipped++;
                    else if (mapping is null) texturedParts++;
                    else byClass[mapping.FitClass] = byClass.GetValueOrDefault(mapping.FitClass) + 1;

                    // A sample is added for every face that has a mapping, placed or not, and the
                    // placed flag travels with the sample.
                    if (mapping is not null)
                    {
                        // The face area is computed from the vertices after converting them with
                        // ToRevitLength.
                        var areaInMm2 = Geometry3D.PolygonArea3D(
                            face.Vertices.Select(v => v.ToRevitLength()).ToList());
                        samples.Add(new TextureSizeSample(
                            (int)instance.SurfaceMaterialId,
                            TextureFrames.SizeOf(mapping),
                            areaInMm2,
                            placed));
                    }
                }
            }

            Log.Info(
                $"[TEXTURE] Textured faces placed exactly: {byClass.Values.Sum() + texturedParts} " +
                $"(exact {byClass.GetValueOrDefault(TextureFitClass.Exact)}, " +
                $"sheared {byClass.GetValueOrDefault(TextureFitClass.Sheared)}, " +
                $"distorted {byClass.GetValueOrDefault(TextureFitClass.Distorted)}, " +
                $"inherited from a neighbouring face {byClass.GetValueOrDefault(TextureFitClass.Inherited)}, " +
                $"without usable texture coordinates {texturedParts}); " +
                $"textured faces under the mesh settings (see [TEXTURE-MESH]) or in parts over " +
                $"200 faces: {skipped}");
            // TextureCap limits how many sizes the catalog keeps per material, as the warning in
            // LogTextureSizes states.
            return TextureSizeCatalog.Build(samples, TextureSizeKeyQuantum, TextureCap);
        }

        /// <summary>
        /// Without a resolver, no entity uses mesh mode here.
        /// </summary>
        private bool UsesMeshMode(int entityId)
        {
            var resolver = _shapeTypeResolver;
            // Reads the model, so it can only be called during Init.
            return resolver is not null && resolver.ShapeTypeFor(entityId, _model!.GetIfcName(entityId)).UsesMesh();
        }

        // Warns when texture sizes were merged beyond the per-material limit
        private void LogTextureSizes()
        {
            // Nothing is logged when no sizes had to be merged.
            if (_textureSizes.MergedClusterCount > 0)
                Log.Warning($"[TEXTURE] {_textureSizes.MergedClusterCount} texture size(s) merged into the " +
                            $"nearest kept size (limit {TextureCap} per material)");
        }

        // Gives the textured faces of a geometry the material of their own texture size
        private IGeometry WithTextureMaterials(IGeometry geometry)
        {
            // Only a textured faceted BRep that has a material and texture mapping is changed, and
            // the change is a copy made with `with`. Every other geometry is returned as it is.
            if (geometry is FacetedBRepWithTexture { Material: { } material, HasTextureMapping: true } withTexture)
                return withTexture with { Faces = WithTextureMaterials(withTexture.Faces, material) };
            return geometry;
        }

        // Each textured face wears the material resolved for the size its texture is drawn at
        private List<Face> WithTextureMaterials(List<Face> faces, Material material) =>
            faces.Select(face =>
            {
                // A face without a texture mapping keeps its own surface material.
                var mapping = face.Texture;
                if (mapping is null) return face;
                return face with
                {
                    SurfaceMaterial = _textureSizes.Resolve(material, TextureFrames.SizeOf(mapping)),
                };
            }).ToList();

        // Create all leaf elements in parallel using natural ordering from source data
        // Returns Dictionary<sourceFileIndex, IElement> for easy lookup during hierarchy processing
        private Dictionary<int, IElement> CreateElementsParallel(
            double shortCurveTolerance,
            IProgressReporter progressReporter)
        {
            // Workers add into a concurrent bag keyed by entity index. Because each index is
            // processed at most once, the later ToDictionary has no duplicate keys.
            var results = new ConcurrentBag<(int key, IElement element)>();
            // One worker per logical processor.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };

            // Materialize ordered list once (no LINQ overhead in parallel loop)
            var orderedEntities = _model!.Entities
                .Select((e, i) => (entity: e, index: i))
                .ToList();

            // Type counters for logging (thread-safe)
            int wallCount = 0, floorCount = 0, ceilingCount = 0, roofCount = 0, windowCount = 0, doorCount = 0, curtainWallCount = 0, entityCount = 0, fallbackCount = 0, errorCount = 0;

            // The same message is shown once before the loop and refreshed while it runs.
            string message = UiStrings.ProgressInitializingEntities(orderedEntities.Count);
            Log.Info($"PROGRESS: Initializing {orderedEntities.Count} entities, this may take longer time.");
            progressReporter.SetProgressMessage(message, true);

            // Log lines from the workers are buffered per entity and written out in entity order
            // by FlushOrdered in the finally block.
            ParallelLogContext.Clear();
            Task? initTask = null;
            try
            {
                // Run the whole loop on the thread pool and keep this thread free to update the
                // progress message while the elements are being created.
                initTask = Task.Run(() => Parallel.ForEach(orderedEntities, parallelOptions, (item, state) =>
                {
                    // The position in the entity list is the entity id used everywhere else.
                    var entityId = item.index;
                    ParallelLogContext.CurrentEntityId = entityId;
                    try
                    {
                        // Each call returns the element together with counting flags. The element
                        // is never null, because every path ends in a concrete element or a
                        // generic entity.
                        var (element, geometryType, fallback, error) = CreateLeafElement(entityId, shortCurveTolerance);

                        // The element is recorded before the cancel check, so an entity that has
                        // started is always kept.
                        results.Add((entityId, element));

                        // Count by actual geometry type. A deliberately generic element is not "fallback".
                        switch (geometryType)
                        {
                            case "Wall": Interlocked.Increment(ref wallCount); break;
                            case "Floor": Interlocked.Increment(ref floorCount); break;
                            case "Ceiling": Interlocked.Increment(ref ceilingCount); break;
                            case "Roof": Interlocked.Increment(ref roofCount); break;
                            case "Window": Interlocked.Increment(ref windowCount); break;
                            case "Door": Interlocked.Increment(ref doorCount); break;
                            case "CurtainWall": Interlocked.Increment(ref curtainWallCount); break;
                            case "Entity": Interlocked.Increment(ref entityCount); break;
                        }

                        if (fallback)
                            Interlocked.Increment(ref fallbackCount);
                        if (error)
                            Interlocked.Increment(ref errorCount);

                        // Stop only prevents new iterations; iterations already running finish.
                        if (progressReporter.IsCancelled)
                            state.Stop();
                    }
                    finally
                    {
                        ParallelLogContext.CurrentEntityId = null;
                    }
                }))!;

                // Waits in 250 ms slices and refreshes the progress message between them,
                // switching to the cancelling text once the user cancels.
                while (Task.WaitAny(new[] { initTask }, 250) < 0)
                    progressReporter.SetProgressMessage(
                        progressReporter.IsCancelled ? UiStrings.ProgressCancelling : message,
                        true);

                // Rethrows any failure of the parallel loop to the caller, after the finally block
                // has flushed the logs.
                initTask.GetAwaiter().GetResult();
            }
            finally
            {
                // A worker may still be running when the loop stops early: waiting the task out
                // keeps its log lines inside its own entity's section before flushing.
                try { initTask?.Wait(); }
                catch (AggregateException) { }
                // Runs even when the loop threw, so buffered worker logs are never lost.
                ParallelLogContext.FlushOrdered();
            }

            // Log element creation summary
            Log.Info($"  Element creation summary:");
            // The counters are read plainly here because the task has finished, so every
            // Interlocked increment is visible.
            if (wallCount > 0) Log.Info($"    • Walls: {wallCount}");
            if (floorCount > 0) Log.Info($"    • Floors: {floorCount}");
            if (ceilingCount > 0) Log.Info($"    • Ceilings: {ceilingCount}");
            if (roofCount > 0) Log.Info($"    • Roofs: {roofCount}");
            if (windowCount > 0) Log.Info($"    • Windows: {windowCount}");
            if (doorCount > 0) Log.Info($"    • Doors: {doorCount}");
            if (curtainWallCount > 0) Log.Info($"    • Curtain Walls: {curtainWallCount}");
            if (entityCount > 0) Log.Info($"    • Generic Entities: {entityCount}");
            if (fallbackCount > 0) Log.Info($"    ⚠ Fallbacks to Entity: {fallbackCount}");
            if (errorCount > 0) Log.Warning($"    ✗ Errors encountered: {errorCount}");
            // Records the totals for the import diagnostics, if a diagnostics session is active.
            ImportDiagnostics.Current?.RecordGeometryFallbacks(fallbackCount);
            ImportDiagnostics.Current?.RecordGeometryErrors(errorCount);

            // Entities that were never reached because of cancellation are missing from the
            // dictionary. InitEntities then returns early on the same cancel flag, so those
            // entities are never looked up.
            return results.ToDictionary(r => r.key, r => r.element);
        }

        // Whether the IFC class maps to a native wall or floor system family
        private static bool IsNativeSystemFamilyType(string ifcName) =>
            NativeIfcFamilies.FamilyOf(ifcName) is "IFCWALL" or "IFCSLAB";

        /// <summary>
        /// True only when the user explicitly set the entity's shape type to Mesh or MeshFamily.
        /// </summary>
        private bool IsMeshShapeOverride(int entityId)
        {
            // Only an explicit override to Mesh or MeshFamily counts. A mesh shape type that
            // comes from the resolver does not count here.
            bool forced = _importSelection.TryGetOverride(entityId, out var selection) &&
                          selection.ShapeType is ImportShapeType.Mesh or ImportShapeType.MeshFamily;
            return forced;
        }

        // The native building class a door or window was imported as, when the designer chose one
        // that differs from the class the file already declares
        private string? NativeClassForOverride(int entityId, string ifcName)
        {
            // No override for the entity means the file's class is used.
            if (!_importSelection.TryGetOverride(entityId, out var selection)) return null;
            // Only a Native override that names a class can change the class.
            if (selection.ShapeType != ImportShapeType.Native || selection.NativeIfcClass is null) return null;
            // Returns null when the chosen class equals FamilyOf of the declared class, so a class
            // is only returned when it differs. For example, a proxy object overridden to
            // IFCWINDOW gives IFCWINDOW.
            return NativeIfcFamilies.FamilyOf(ifcName) == selection.NativeIfcClass ? null : selection.NativeIfcClass;
        }

        // Creates an IElement for a leaf entity based on its IFC class name
        private (IElement element, string geometryType, bool fallback, bool error) CreateLeafElement(
            int entityId,
            double shortCurveTolerance)
        {
            // Trimmed and upper-cased so the class compares against the upper-case names used
            // below.
            string ifcClassName = _model!.GetIfcName(entityId).Trim().ToUpperInvariant();
            string entityName = _model.GetEntityName(entityId);

            var properties = _model.GetProperties(entityId);
            var entityProductInformation = _model.GetEntityProductInformation(entityId);

            // fallback marks an element that a builder meant to make native but that ended up
            // generic. error marks a builder exception. geometryFallback marks a fallback whose
            // geometry was reported as discarded.
            bool fallback = false;
            bool error = false;
            bool geometryFallback = false;
            // The checks run in this order: forced non-native, mesh door or window, native
            // ceiling, native roof, then the class switch. The first check that matches decides
            // the element. A wall or slab forced to non-native becomes a generic entity that is
            // not counted as a fallback.
            if (_importSelection.IsForcedNonNative(entityId) && IsNativeSystemFamilyType(ifcClassName))
            {
                return (
                    element: CreateEntity(entityId, shortCurveTolerance, properties, entityProductInformation),
                    geometryType: "Entity",
                    fallback: false,
                    error: false);
            }

            // A door or window the designer chose to import as mesh stays a generic entity
            if ((ifcClassName == "IFCDOOR" ||
                 ifcClassName == "IFCWINDOW") && IsMeshShapeOverride(entityId))
            {
                return (
                    element: CreateEntity(entityId, shortCurveTolerance, properties, entityProductInformation),
                    geometryType: "Entity",
                    fallback: false,
                    error: false);
            }

            // A native ceiling chosen by the designer
            if (_importSelection.IsNativeCeiling(entityId))
            {
                // A ceiling that cannot be built, or that throws, becomes a generic entity marked
                // as fallback. Only the throwing case sets error.
                try
                {
                    var ceiling = CreateCeiling(entityId, properties, entityProductInformation);
                    if (ceiling is not null)
                        return (element: ceiling, geometryType: "Ceiling", fallback: false, error: false);
                    geometryFallback = ReportGeometryDiscard(entityId, entityName, "Ceiling", "generic",
                        "no native ceiling could be built from the faces", shortCurveTolerance);
                }
                catch (Exception ex)
                {
                    Log.Warning($"  ✗ Ceiling creation failed, fallback to Entity: {ex.Message}");
                    error = true;
                    geometryFallback = ReportGeometryDiscard(entityId, entityName, "Ceiling", "generic",
                        ex.GetType().Name + ": " + ex.Message, shortCurveTolerance);
                }
                return (
                    element: CreateEntity(entityId, shortCurveTolerance, properties, entityProductInformation) with
                    {
                        GeometryFallback = geometryFallback,
                    },
                    geometryType: "Entity",
                    fallback: true,
                    error: error);
            }

            // A native roof chosen by the designer; a shape that cannot be planned from the faces
            // stays a generic entity.
            if (_importSelection.IsNativeRoof(entityId))
            {
                // The generic entity is built first, because the roof planner works from it and it
                // is also returned when planning fails.
                var roofEntity = CreateEntity(entityId, shortCurveTolerance, properties, entityProductInformation);
                try
                {
                    // TryBuild returns null and gives a rejection text when the faces cannot be
                    // planned as a roof.
                    var roof = RoofSource.TryBuild(roofEntity, out var rejection);
                    if (roof is not null)
                    {
                        var plan = roof.Geometry.Plan;
                        Log.Info($"[ROOF] native roof planned for '{RoofDiagnostics.NameOnce(roofEntity.Name)}' (entity {entityId}): " +
                                 $"shape={plan.Shape} edges={plan.Outline.Count} eaves={plan.Outline.Count(e => e.DefinesSlope)} openings={plan.Openings.Count} " +
                                 $"roofs={Math.Max(1, roof.Geometry.Parts.Count)} fallback={roof.Geometry.Fallback.Count} " +
                                 $"material='{roof.Geometry.Material.Name}' layer='{roof.Geometry.Layer}' textured={roof.Geometry.Material.TexturePath is not null}");
                        return (element: roof, geometryType: "Roof", fallback: false, error: false);
                    }
                    // A rejected roof is logged and recorded, and then the generic entity is
                    // returned.
                    Log.Info($"[ROOF] fallback '{RoofDiagnostics.NameOnce(roofEntity.Name)}' (entity {entityId}) tier=source reason={rejection}");
                    ImportDiagnostics.Current?.RecordRoofFallback();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Log.Warning($"  ✗ Roof planning failed, fallback to Entity: {ex.Message}");
                    ImportDiagnostics.Current?.RecordRoofFallback();
                }
                // A roof that falls back is counted as a generic entity without the fallback or
                // error flags. OutOfMemoryException is not caught and leaves the loop.
                return (element: roofEntity, geometryType: "Entity", fallback: false, error: false);
            }

            // A class chosen on the Select Objects screen wins over the IFC class; without one, a
            // tag that names another kind than the IFC class is only reported.
            string sourceClassName = ifcClassName;
            // A Native override with a different class is applied before the switch, so a proxy
            // object can take the window or door path.
            string? overrideClass = NativeClassForOverride(entityId, ifcClassName);
            // Without an override, a selected entity whose tag names a different kind than its IFC
            // class only gets a log line. The IFC class still decides.
            if (overrideClass is null && _importSelection.ShouldImport(entityId)
                && !OpeningTagRule.IsUnclassified(sourceClassName))
            {
                var tag = TagOf(entityId);
                if (OpeningTagRule.KindNamedBy(tag) is { } tagKind && tagKind != NativeIfcFamilies.FamilyOf(sourceClassName))
                    Log.Info($"[HOST] '{entityName}' (entity {entityId}): its IFC class {sourceClassName} wins over its tag '{tag}'");
            }
            if (overrideClass is not null)
                ifcClassName = overrideClass;

            // Classes not listed fall through to the generic entity at the end.
            switch (ifcClassName)
            {
                case "IFCWALL":
                case "IFCWALLSTANDARDCASE":
                    try
                    {
                        // Wall creation throws NotSupportedException when none of its front
                        // instances gives wall geometry in separate-layer mode. The catch below
                        // turns that into a generic entity.
                        var wall = CreateWall(entityId, properties, entityProductInformation);

                        // A wall with an unsupported slant stays a plain entity
                        var segment = wall.Geometries.Select(g => g.UnsupportedSlant).FirstOrDefault(reason => reason is not null);
                        // The first unsupported slant found among the geometries decides: the wall
                        // is dropped and a generic entity with GeometryFallback takes its place.
                        if (segment is not null)
                        {
                            Log.Info($"[WALL-FALLBACK] entity={entityId} name='{entityName}' reason=slanted: {segment}");
                            if (_importSelection.ShouldImport(entityId))
                                ImportDiagnostics.Current?.RecordSlantedWall(SlantedWallOutcome.NotNative);
                            fallback = true;
                            geometryFallback = true;
                        }
                        else
                        {
                            // A wall with no readable segment is still returned as a wall. The
                            // discard is only logged, and its return value is not used.
                            if (wall.Geometries.All(geometry => geometry.WallSegments.Count == 0))
                                ReportGeometryDiscard(entityId, entityName, "Wall", "not-imported",
                                    "no wall segment could be read from the faces", shortCurveTolerance);
                            // Returned with no fallback flag, even when no segment was read.
                            return (element: wall, geometryType: "Wall", fallback: false, error: false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Besides the warning, the wall case logs the instance types, for example
                        // "FacetedBRep:2", to show what the geometry was.
                        Log.Warning($"  ✗ Wall creation failed, fallback to Entity: {ex.Message}");
                        Log.Info($"[WALL-FALLBACK] entity={entityId} name='{entityName}' reason={ex.GetType().Name} " +
                                 $"instances=[{DescribeInstanceTypes(entityId)}]");
                        geometryFallback = ReportGeometryDiscard(entityId, entityName, "Wall", "generic",
                            ex.GetType().Name + ": " + ex.Message, shortCurveTolerance);
                        error = true;
                        fallback = true;
                    }
                    break;

                // Slabs and floors go through the same builder.
                case "IFCSLAB":
                case "IFCFLOOR":
                    try
                    {
                        // CreateFloor returns null only when the face limit is exceeded, which is
                        // why the discard cause below names the face limit.
                        var floor = CreateFloor(entityId, properties, entityProductInformation);
                        // A floor with no readable segment is still returned as a floor after
                        // logging the discard.
                        if (floor is not null)
                        {
                            if (floor.Geometries.All(g => g.FloorSegments.Count == 0))
                                ReportGeometryDiscard(entityId, entityName, "Floor", "not-imported",
                                    "no floor segment could be read from the faces", shortCurveTolerance);
                            return (element: floor, geometryType: "Floor", fallback: false, error: false);
                        }
                        // Over the face limit, the entity is imported as generic geometry, marked
                        // as a fallback.
                        geometryFallback = ReportGeometryDiscard(entityId, entityName, "Floor", "generic",
                            $"face limit: more than {_maxFacesForFloorProcessing} faces", shortCurveTolerance);
                        fallback = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"  ✗ Floor creation failed, fallback to Entity: {ex.Message}");
                        geometryFallback = ReportGeometryDiscard(entityId, entityName, "Floor", "generic",
                            ex.GetType().Name + ": " + ex.Message, shortCurveTolerance);
                        error = true;
                        fallback = true;
                    }
                    break;

                // Reached for files that declare IFCWINDOW and for objects overridden to
                // IFCWINDOW.
                case "IFCWINDOW":
                    try
                    {
                        // For a window, hasNativePiece is always true, so only a missing geometry
                        // or a dropped solid piece can keep it generic.
                        var window = CreateWindow(entityId, properties, entityProductInformation);
                        // The stay-generic check runs only for overridden objects. A declared
                        // window is always accepted.
                        string? tier = window is not null && overrideClass is not null
                            ? ReasonToStayGeneric(entityId, window.Geometries.Count, hasNativePiece: true)
                            : null;
                        // Breaking out of the switch ends in the generic entity with fallback set.
                        if (tier is not null)
                        {
                            Log.Info($"[HOST] '{entityName}' (entity {entityId}) stays generic geometry: the window path cannot place it ({tier})");
                            fallback = true;
                            break;
                        }
                        // When the window came from an override, the log says whether its tag or
                        // the user's choice made it a window.
                        if (window is not null)
                        {
                            // The reason names the tag only when OpeningTagRule.ClassFor maps the
                            // source class and tag to the same class the override chose.
                            if (overrideClass is not null)
                            {
                                var tag = TagOf(entityId);
                                var reason = OpeningTagRule.ClassFor(sourceClassName, tag) == overrideClass
                                    ? $"its tag '{tag}' names windows"
                                    : "chosen on the Select Objects screen";
                                Log.Info($"[HOST] '{entityName}' (entity {entityId}, {sourceClassName}) is imported as a window: {reason}");
                            }
                            return (element: window, geometryType: "Window", fallback: false, error: false);
                        }
                        fallback = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"  ✗ Window creation failed, fallback to Entity: {ex.Message}");
                        error = true;
                        fallback = true;
                    }
                    break;

                // The door path mirrors the window path, except that the stay-generic check also
                // requires at least one native-geometry piece.
                case "IFCDOOR":
                    try
                    {
                        // CreateDoor is called even for overridden objects; ReasonToStayGeneric
                        // then decides whether the result can be used.
                        var door = CreateDoor(entityId, properties, entityProductInformation);
                        // A door whose geometry has no native piece gives "no native geometry" and
                        // stays generic.
                        string? tier = door is not null && overrideClass is not null
                            ? ReasonToStayGeneric(entityId, door.Geometries.Count,
                                 door.Geometries.Any(geometry => geometry.Segment.RevitGeometryType == RevitGeometryType.NativeGeometry))
                            : null;
                        if (tier is not null)
                        {
                            Log.Info($"[HOST] '{entityName}' (entity {entityId}) stays generic geometry: the door path cannot place it ({tier})");
                            fallback = true;
                            break;
                        }
                        if (door is not null)
                        {
                            if (overrideClass is not null)
                            {
                                var tag = TagOf(entityId);
                                var reason = OpeningTagRule.ClassFor(sourceClassName, tag) == overrideClass
                                    ? $"its tag '{tag}' names doors"
                                    : "chosen on the Select Objects screen";
                                Log.Info($"[HOST] '{entityName}' (entity {entityId}, {sourceClassName}) is imported as a door: {reason}");
                            }
                            return (element: door, geometryType: "Door", fallback: false, error: false);
                        }
                        fallback = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"  ✗ Door creation failed, fallback to Entity: {ex.Message}");
                        error = true;
                        fallback = true;
                    }
                    break;

                // A null result and a thrown exception both fall through to the shared fallback
                // code below.
                case "IFCCURTAINWALL":
                    try
                    {
                        // CreateCurtainWall returns null when the geometry is refused or gives no
                        // segment, and it logs the reason itself.
                        var curtainWall = CreateCurtainWall(entityId, properties, entityProductInformation);
                        if (curtainWall is not null)
                            return (element: curtainWall, geometryType: "CurtainWall", fallback: false, error: false);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"[CURTAIN] entity '{entityName}': creation failed, fallback to Entity: {ex.Message}");
                        error = true;
                    }
                    // Every path that reaches this line is a fallback. The diagnostic is recorded
                    // only for selected entities.
                    fallback = true;
                    if (_importSelection.ShouldImport(entityId))
                        ImportDiagnostics.Current?.RecordCurtainWallFallback();
                    break;

                default:
                    break;
            }

            // Fall back to generic entity
            var entity = CreateEntity(entityId, shortCurveTolerance, properties, entityProductInformation);
            // GeometryFallback is set only when a discard was reported or a slanted wall was
            // dropped.
            if (geometryFallback)
                entity = entity with { GeometryFallback = true };
            // Classes without a builder come here with both flags false.
            return (element: entity, geometryType: "Entity", fallback, error);
        }

        // Logs one object whose geometry the import could not keep, with the defects found in
        // its faces.
        // False when the object is not imported or has no solid geometry.
        private bool ReportGeometryDiscard(int entityId, string entityName,
                                           string requested, string outcome,
                                           string cause, double shortCurveTolerance)
        {
            // Entities left out of the import are neither logged nor counted, and the caller gets
            // false.
            if (!_importSelection.ShouldImport(entityId))
            {
                return false;
            }
            // Front solids are preferred. Back solids are inspected only when the entity has no
            // faceted solid at the front.
            var instances = _instancesByEntity[entityId];
            // Only faceted solid instances are inspected for defects.
            var solids = FacetedSolids(instances.FrontInstances);
            if (solids.Count == 0) solids = FacetedSolids(instances.BackInstances);
            // Without any faceted solid there is nothing to inspect, so nothing is logged.
            if (solids.Count == 0) return false; // no body geometry

            string defects;
            // Face materials come from the material list by SurfaceMaterialId, so the source-order
            // alignment of that list matters here too.
            try
            {
                defects = GeometryDefects.Inspect(
                    solids.SelectMany(instance => instance.GetInstanceFaces(
                        _model!, _materials[(int)instance.SurfaceMaterialId])).ToList(),
                    shortCurveTolerance).Describe();
            }
            catch (Exception ex)
            {
                // The inspection is diagnostic only; its own failure must not be taken for the
                // fault that discarded the object
                defects = "unavailable(" + ex.GetType().Name + ")";
            }

            // Normalised the same way as in CreateLeafElement, so the log shows the class that was
            // matched.
            string ifcName = _model!.GetIfcName(entityId).Trim().ToUpperInvariant();
            Log.Info($"[GEOMETRY-DISCARD] entity={entityId} name='{entityName}' ifc={ifcName} " +
                     $"requested={requested} outcome={outcome} defects={defects} cause={cause}");
            ImportDiagnostics.Current?.RecordGeometryDiscard();
            // True tells the caller to mark the generic entity with GeometryFallback.
            return true;
        }

        // Why an overridden door or window cannot be placed by the opening path; null when it can
        private string? ReasonToStayGeneric(int entityId, int geometryCount, bool hasNativePiece)
        {
            // The checks run in order, and the first one that matches gives the reason. For
            // example, zero geometries gives "no geometry" even when pieces would also be dropped.
            if (geometryCount == 0)
                return "no geometry";
            if (!hasNativePiece)
                return "no native geometry";
            // With geometry, a native piece and no solid that the opening path drops, the opening
            // path can place the object and null is returned.
            if (!HasSolidOpeningsDrop(entityId))
                return null;
            return "it has solid pieces the opening path cannot build";
        }

        // Whether any instance of the entity carries a solid the opening path drops
        private bool HasSolidOpeningsDrop(int entityId)
        {
            // Checks both front and back instances, because a dropped solid on either side counts.
            var instances = _instancesByEntity[entityId];
            return instances.FrontInstances.Concat(instances.BackInstances)
                .Any(instance => SolreLioToDomainMapper.IsSolidOpeningsDrop(_model!.GetGeometryDefinition(instance).Type));
        }

        /// <summary>
        /// Keeps the list's order and removes every instance whose geometry type is not a faceted
        /// solid.
        /// </summary>
        private List<GeometryInstance> FacetedSolids(List<GeometryInstance> instances) =>
            instances.Where(instance => SolreLioToDomainMapper.IsFacetedSolid(_model!.GetGeometryDefinition(instance).Type)).ToList();

        // Get entity metadata, with the placement in Revit lengths
        private (string name, string ifcClassName, string guid, AffineTransform3 placement) GetEntityMetadataRevitLengths(int entityId)
        {
            // Only the placement is converted; the name, class and guid pass through unchanged.
            var (name, ifcClassName, guid, placement) = _model!.GetEntityMetadata(entityId);
            return (
                name: name,
                ifcClassName: ifcClassName,
                guid: guid,
                placement: placement.ToRevitLength());
        }

        // Create Wall from entity
        private Wall CreateWall(
            int entityId,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // The placement comes back already in Revit lengths.
            var (entityName, ifcClassName, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);
            var instances = _instancesByEntity[entityId];

            List<WallGeometry> geometries;

            // Separate-layer mode with back faces maps each front instance on its own. Otherwise,
            // front and back instances are combined into layered wall geometry.
            if (_seperateLayer && instances.BackInstances.Count > 0)
            {
                // Materials are picked by each instance's SurfaceMaterialId, and instances that
                // give null geometry are dropped.
                geometries = instances.FrontInstances
                    .Select(instance => SolreLioToDomainMapper.ToWallGeometry(
                        instance,
                        _model!,
                        _materials[(int)instance.SurfaceMaterialId],
                        _geometryCache,
                        _seperateLayer))
                    .Where(geometry => geometry != null)
                    .Select(geometry => geometry!)
                    .ToList();

                // When front instances exist but none of them maps, the method throws.
                // CreateLeafElement catches this and imports the entity as generic.
                if (geometries.Count == 0 && instances.FrontInstances.Count > 0)
                    throw new NotSupportedException(
                        $"None of the {instances.FrontInstances.Count} instance(s) of wall " +
                        $"entity {entityId} is a faceted solid.");

                // Runs only in separate-layer mode, where single-face bodies are kept as separate
                // geometries.
                geometries = PairSingleFaceHolesToBodyGeometries(geometries);
            }
            else
            {
                // This branch also covers separate-layer mode when the entity has no back
                // instances.
                geometries = SolreLioToDomainMapper.ToLayerWallGeometry(instances.FrontInstances, instances.BackInstances, _model!, _materials, _geometryCache, _seperateLayer);
            }

            // Children start empty; ProcessNode fills this list later.
            var wall = new Wall(
                entityId,
                entityName,
                ifcClassName,
                entityGuid,
                GlobalPlacement: entityPlacement,
                Properties: properties,
                Children: new List<IElement>(),
                Geometries: geometries,
                EntityInformation: entityProductInformation);

            // A wall with a supported or an unsupported slant is returned without a generic
            // fallback. CreateLeafElement then turns the unsupported case into a generic entity.
            if (geometries.Any(geometry => geometry.WallSegments.Any(segment => segment.Slant is not null)) ||
                geometries.Any(geometry => geometry.UnsupportedSlant is not null))
                return wall;

            // Capture the generic import behind the native wall's transaction; see
            // GeometrySanitizer.DeferLoss.
            var (fallback, deferredLoss) = GeometrySanitizer.DeferLoss(() =>
                CreateEntity(entityId, _shortCurveTolerance, properties, entityProductInformation));
            // The fallback shares the wall's Children list object, not a copy, so children that
            // ProcessNode adds to the wall also appear under its fallback.
            return wall with
            {
                Fallback = fallback with { Children = wall.Children, GeometryFallback = true, DeferredLoss = deferredLoss },
            };
        }

        // Create CurtainWall from entity
        private CurtainWall? CreateCurtainWall(
            int entityId,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // Only front instances are used for the curtain wall's own geometry.
            var (entityName, ifcClassName, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);
            // The back list is read separately further down, to tell why an empty curtain wall
            // fell back.
            var instances = GetFrontInstances(entityId);

            // A pane-and-frame set is derived as one native curtain wall, leaning or not
            var partMeshes = ReadPanesAndFrame(entityId, instances, entityPlacement);
            // A pane-and-frame set either becomes one native curtain wall or a generic entity. The
            // per-instance conversion further down is never tried for it.
            if (partMeshes is not null)
            {
                // The lean is measured on the meshes and can refuse the wall outright.
                var lean = CurtainWallLean.OfMeshes(partMeshes);
                // A refused lean returns null, which makes the caller import the entity as
                // generic.
                if (lean.Kind == CurtainWallLeanKind.Refused)
                {
                    Log.Info($"[CURTAIN] entity '{entityName}': instances={instances.Count}; built as a generic entity: {lean.Refusal}");
                    return null;
                }
                // The meshes are turned into the lean's frame before deriving, and the slant is
                // put back on the derived geometry afterwards.
                if (PaneCurtainWallDeriver.TryDerive(lean.Turn(partMeshes), out var cut, out var paneFaultfinding))
                {
                    Log.Info($"[CURTAIN] entity '{entityName}': instances={instances.Count}; built as one native curtain wall, {cut.Summary}{SlantNote(lean)}");
                    // WithSlant puts the lean back on the derived geometry that goes into the
                    // curtain wall.
                    cut = cut with { Geometry = lean.WithSlant(cut.Geometry) };
                    // The same list object is used as the wall's children and as its fallback's
                    // children, so children attached later appear under both.
                    var children = new List<IElement>();
                    // A derived pane wall carries a generic fallback with the same children, like
                    // a native wall does.
                    return new CurtainWall(
                        Id: entityId,
                        Name: entityName,
                        IfcClassName: ifcClassName,
                        ObjectType: entityGuid,
                        GlobalPlacement: entityPlacement,
                        Properties: properties,
                        Children: children,
                        Geometries: new List<CurtainWallGeometry> { cut.Geometry },
                        EntityInformation: entityProductInformation,
                        Fallback: CreateEntity(entityId, _shortCurveTolerance, properties, entityProductInformation) with { Children = children });
                }
                Log.Info($"[CURTAIN] entity '{entityName}': instances={instances.Count}; built as a generic entity: {paneFaultfinding}{SlantNote(lean)}");
                return null;
            }

            // A leaning single-surface curtain wall is refused before per-instance conversion.
            if (instances.Count > 0)
            {
                // Returns a refusal text only when the faces can be read and lean as a surface;
                // otherwise it returns null and the checks go on.
                var refusal = LeaningSurfaceRefusal(entityId, instances, entityPlacement);
                if (refusal is not null)
                {
                    Log.Info($"[CURTAIN] entity '{entityName}': instances={instances.Count}; built as a generic entity: {refusal}");
                    return null;
                }
            }

            // Instances that do not convert are dropped; their number appears as "skipped" in the
            // summary line.
            var geometries = instances
                .Select(instance => SolreLioToDomainMapper.ToCurtainWallGeometry(
                    instance,
                    _model!,
                    _materials[(int)instance.SurfaceMaterialId],
                    _geometryCache))
                .Where(geometry => geometry != null)
                .Select(geometry => geometry!)
                .ToList();

            // For example, 4 instances with 3 converted gives skipped=1.
            int skipped = instances.Count - geometries.Count;
            int totalSegments = geometries.Sum(g => g.CurtainWallSegments.Count);
            string summaryLine = $"[CURTAIN] entity '{entityName}': instances={instances.Count}, " +
                $"converted={geometries.Count}, skipped={skipped}, segments={totalSegments}";

            // With no segment at all, the wall is either rebuilt from its parts or refused.
            if (totalSegments == 0)
            {
                // Despite its name, this holds only the back-instance count.
                int frontBackInstances = _instancesByEntity[entityId].BackInstances.Count;

                // A curtain wall without geometry of its own is rebuilt from its parts
                if (instances.Count == 0 && frontBackInstances == 0)
                {
                    // Rebuilding is tried only when the entity has no front and no back instances.
                    var rebuilt = TryRebuildFromParts(entityId, entityPlacement, out var rebuildDetail);
                    if (rebuilt is not null)
                    {
                        Log.Info($"{summaryLine}; built as a native curtain wall from its parts: {rebuildDetail}");
                        return new CurtainWall(
                            Id: entityId,
                            Name: entityName,
                            IfcClassName: ifcClassName,
                            ObjectType: entityGuid,
                            GlobalPlacement: entityPlacement,
                            Properties: properties,
                            Children: new List<IElement>(),
                            Geometries: new List<CurtainWallGeometry> { rebuilt },
                            EntityInformation: entityProductInformation);
                    }
                    Log.Info($"{summaryLine}; built as a generic entity: no geometry of its own, and not rebuilt from its parts: {rebuildDetail}");
                    return null;
                }

                // The reason depends on which lists were empty and how many instances converted;
                // see CurtainWallFallbackReason.
                Log.Info($"{summaryLine}; built as a generic entity: " +
                         CurtainWallFallbackReason(instances.Count, frontBackInstances, geometries.Count));
                return null;
            }

            Log.Info(summaryLine);

            // This wall carries no generic fallback, unlike the pane path.
            return new CurtainWall(
                Id: entityId,
                Name: entityName,
                IfcClassName: ifcClassName,
                ObjectType: entityGuid,
                GlobalPlacement: entityPlacement,
                Properties: properties,
                Children: new List<IElement>(),
                Geometries: geometries,
                EntityInformation: entityProductInformation);
        }

		// The entity's meshes in the wall's own frame when they form panes and a frame; null
		// otherwise.
		private List<CurtainWallMesh>? ReadPanesAndFrame(
			int entityId, List<GeometryInstance> instances, AffineTransform3 wallPlacement)
		{
			// The raw model placement is used here, while the inverse comes from the wall
			// placement passed in by the caller.
			var placement = _model!.GetEntityMetadata(entityId).Item4;
			// The inverse maps the faces into the wall's own frame.
			var inverse = wallPlacement.GetInversed();
			var meshes = new List<CurtainWallMesh>();
			foreach (var instance in instances)
			{
				// Faces are read one instance at a time, so that each mesh keeps its own material.
				var faces = CurtainWallPartReader.ReadFaces(_model, new[] { instance }, placement, inverse);
				// One unreadable instance, one that is not a faceted solid, makes the whole entity
				// not a pane-and-frame set.
				if (faces is null) return null;
				meshes.Add(new CurtainWallMesh(faces, _materials[(int)instance.SurfaceMaterialId]));
			}
			// Even when every instance reads, the meshes are kept only if the deriver accepts them
			// as panes and a frame.
			return PaneCurtainWallDeriver.IsPaneAndFrame(meshes) ? meshes : null;
		}

		/// <summary>
		/// Builds a curtain wall from the child entities of an entity with no geometry of its own.
		/// detail always ends up holding the reason, or the summary on success, for the caller's
		/// log line. On success the used child ids are recorded so that ProcessNode can nest those
		/// children under the wall's fallback.
		/// </summary>
		private CurtainWallGeometry? TryRebuildFromParts(
			int entityId, AffineTransform3 wallPlacement, out string detail)
		{
			// This default is left in detail when the entity has no children.
			detail = "it has no parts";
			// Children come in ascending id order, so the parts are read in a fixed order.
			var byParent = _childrenByParent.Value;
			if (!byParent.TryGetValue(entityId, out var childIds)) return null;
			var inverse = wallPlacement.GetInversed();
			var parts = new List<CurtainWallPart>();
			foreach (var childId in childIds)
			{
				// A child whose class is not a curtain-wall part kind is skipped.
				var kind = CurtainWallPartReader.KindOf(_model!.GetIfcName(childId).Trim().ToUpperInvariant());
				if (kind is not { } part) continue;
				var instances = GetFrontInstances(childId);
				// Openings are optional; glass panels and bars are required.
				bool required = part != CurtainWallPartKind.Opening;
				// A glass panel or bar left out of the import changes the curtain wall's own
				// pane set, so the wall is not rebuilt.
				if (required && !_importSelection.ShouldImport(childId))
				{
					detail = "a glass panel or bar was left out on the Select Objects screen";
					return null;
				}
				// A required part that has children of its own or no front geometry stops the
				// rebuild.
				if (required && (byParent.ContainsKey(childId) || instances.Count == 0))
				{
					detail = "a glass panel or bar has parts of its own or no geometry";
					return null;
				}
				// Each part is read with its own placement into the wall's frame.
				var faces = CurtainWallPartReader.ReadFaces(_model, instances,
					_model.GetEntityMetadata(childId).Item4, inverse);
				// An opening that cannot be read is skipped, while a required part that cannot be
				// read stops the rebuild.
				if (faces is null)
				{
					if (!required) continue;
					detail = "a glass panel or bar is not a faceted solid";
					return null;
				}
				// A part's material is the first front instance's material, or null when it has no
				// instance.
				var material = instances.Count > 0 ? _materials[(int)instances[0].SurfaceMaterialId] : null;
				parts.Add(new CurtainWallPart(childId, part, faces, material));
			}
			// The lean is measured across the parts and can refuse the whole wall.
			var lean = CurtainWallLean.OfParts(parts);
			if (lean.Kind == CurtainWallLeanKind.Refused)
			{
				detail = lean.Refusal;
				return null;
			}
			// The parts are turned into the lean's frame before either deriver runs.
			var committed = lean.Turn(parts);
			// TryDerive overwrites detail with its own reason when it fails.
			if (!IfcCurtainWallDeriver.TryDerive(committed, out var cut, out detail))
			{
				// Only the exact "not parallel" reason gets the faceted deriver as a second try.
				// Any other reason ends the rebuild with the slant note appended.
				if (detail != "the glass panels are not parallel")
				{
					detail = detail + SlantNote(lean);
					return null;
				}
				// Panes that are not parallel may still form a chain of facets
				if (!FacetedCurtainWallDeriver.TryDerive(committed, out cut, out var facetDetail))
				{
					detail = detail + ", and it is not a chain of facets either: " + facetDetail + SlantNote(lean);
					return null;
				}
			}
			// Written from a parallel worker, which is why the map is concurrent. ProcessNode
			// reads it after all workers have finished.
			_partsUsedByWall[entityId] = cut.UsedPartIds.ToHashSet();
			// For example, 5 children with 3 used gives "3 of 5 part(s) used, 2 imported beside
			// it".
			detail = $"{cut.Summary}{SlantNote(lean)}; {cut.UsedPartIds.Count} of {childIds.Count} part(s) used, {childIds.Count - cut.UsedPartIds.Count} imported beside it";
			// Like the pane path, the slant is put back on the derived geometry.
			return lean.WithSlant(cut.Geometry);
		}

		// A note on the lean, for the log lines of a slanted curtain wall
		private static string SlantNote(CurtainWallLean lean) =>
			lean.Kind == CurtainWallLeanKind.Lean
				? $" (slanted {lean.Describe()})"
				: string.Empty;

		// Refuses a curtain wall drawn as a single leaning surface; null otherwise
		private string? LeaningSurfaceRefusal(
			int entityId, List<GeometryInstance> instances, AffineTransform3 wallPlacement)
		{
			// The faces are read across all instances at once, in the wall's frame.
			var placement = _model!.GetEntityMetadata(entityId).Item4;
			var inverse = wallPlacement.GetInversed();
			var faces = CurtainWallPartReader.ReadFaces(_model, instances, placement, inverse);
			// Faces that cannot be read are not refused here; they go on to the per-instance
			// conversion.
			if (faces is null || !CurtainWallLean.LeansSurface(faces)) return null;
			return "a curtain wall drawn as a surface that leans";
		}

		// Why a curtain wall without segments falls back to a generic entity
		private static string CurtainWallFallbackReason(int front, int back, int converted)
		{
			// front=0 and back=2 gives "seen only from behind". front=2 with 1 converted gives "no
			// wall segment". front=2 with 0 converted gives "not supported". Zero instances of
			// either kind gives "no geometry of its own".
			if (front != 0)
			{
				if (converted != 0) return "its geometry gives no wall segment";
				return "its geometry is not supported";
			}
			if (back != 0) return "its geometry is seen only from behind";
			return "no geometry of its own";
		}

		// Create Floor from entity
		private Floor? CreateFloor(
            int entityId,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // Placement, name, class and guid come from the model, with lengths converted for
            // Revit.
            var (entityName, ifcClassName, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);          

            // Only front instances are used; back-only geometry counts as none.
            var instances = GetFrontInstances(entityId);

            // A floor without front-facing geometry is kept as an empty floor
            if (instances.Count == 0)
            {
                // An entity with no front geometry is still a floor, with no geometry and no
                // product information.
                var floor = new Floor(
					Id: entityId,
					Name: entityName,
					IfcClassName: ifcClassName,
					ObjectType: entityGuid,
					GlobalPlacement: entityPlacement,
					Properties: properties,
					Children: new List<IElement>(),
					Geometries: new List<FloorGeometry>(),
					EntityInformation: null);

				return floor;
            }

            // Over the budget, null is returned; CreateLeafElement reads that as a face-limit
            // fallback.
            if (ExceedsFaceLimit("Floor", entityName, entityId, instances))
                return null;

            // A null geometry still gives a floor, one with an empty geometry list.
            var geometry = SolreLioToDomainMapper.ToFloorGeometry(instances, _model!, _materials);

			// The floor keeps the entity's product information here, unlike the empty floor above.
			var floorResult = new Floor(
				Id: entityId,
				Name: entityName,
				IfcClassName: ifcClassName,
				ObjectType: entityGuid,
				GlobalPlacement: entityPlacement,
				Properties: properties,
				Children: new List<IElement>(),
				Geometries: geometry == null ? new List<FloorGeometry>() : new List<FloorGeometry> { geometry },
				EntityInformation: entityProductInformation);

			return floorResult;
        }

        // Create a native Ceiling from the horizontal faces of the entity
        private Ceiling? CreateCeiling(
            int entityId,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // Metadata comes in Revit lengths, as for every builder.
            var (entityName, ifcClassName, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);
                       
            var instances = GetFrontInstances(entityId);

            // Unlike a floor, a ceiling with no front geometry is refused.
            if (instances.Count == 0)
            {
                Log.Warning($"Ceiling '{entityName}' (entityId={entityId}) has no front-facing geometry to build from. Falling back to Entity.");
                return null;
            }

            // Uses the same face budget as floors.
            if (ExceedsFaceLimit("Ceiling", entityName, entityId, instances))
                return null;

            // The mapper returns null when no horizontal face is found.
            var geometry = SolreLioToDomainMapper.ToCeilingGeometry(instances, _model!, _materials);

            if (geometry == null)
            {
                Log.Warning($"Ceiling '{entityName}' (entityId={entityId}) has no horizontal face to build from. Falling back to Entity.");
                return null;
            }

            // Segments that its placement would tilt are refused, because a native ceiling must
            // lie horizontal.
            if (!CeilingPlacement.StaysHorizontal(geometry.CeilingSegments, entityPlacement, _shortCurveTolerance))
            {
                Log.Warning($"Ceiling '{entityName}' (entityId={entityId}) is tilted by its placement and a native ceiling must be horizontal. Falling back to Entity.");
                return null;
            }

            // MergedPlates counts extra plates folded into the segments and is mentioned only when
            // above zero.
            Log.Info($"Ceiling '{entityName}' (entityId={entityId}):" +
                     $"{geometry.CeilingSegments.Count} ceiling(s) from the object" +
                     (geometry.MergedPlates > 0
                         ? $"; {geometry.MergedPlates} more plate(s) folded into them (detail up to 50 mm)."
                         : "."));

            return new Ceiling(
                Id: entityId,
                Name: entityName,
                IfcClassName: ifcClassName,
                ObjectType: entityGuid,
                GlobalPlacement: entityPlacement,
                Properties: properties,
                Children: new List<IElement>(),
                Geometries: new List<CeilingGeometry> { geometry },
                EntityInformation: entityProductInformation);
        }

        // Shared face-budget guard for the planar element kinds (floor, ceiling)
        private bool ExceedsFaceLimit(string kind, string name, int entityId,
            List<GeometryInstance> instances)
        {
            // The count stops at the first instance that crosses the limit. With a limit of 100
            // and instances of 60 and 50 faces, it stops at 110 and logs "110+". Exactly 100 faces
            // still passes.
            int faceCount = 0;
            foreach (var instance in instances)
            {
                faceCount = faceCount + _model!.GetFaceCount(instance);
                // The comparison is strict, so a total equal to the limit is allowed.
                if (faceCount > _maxFacesForFloorProcessing)
                {
                    Log.Warning($"{kind} '{name}' (entityId={entityId}) has {faceCount}+ faces, exceeds limit of {_maxFacesForFloorProcessing}. Falling back to Entity.");
                    return true;
                }
            }
            return false;
        }

        // Create Window element
        private WindowElement CreateWindow(
            int entityId,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // The class name from the model is ignored; the element is always labelled IFCWINDOW.
            var (entityName, _, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);
            var instances = GetFrontInstances(entityId);

            // Only front instances are mapped.
            var geometries = SolreLioToDomainMapper.ToWindowGeometry(instances, _model!, _materials);

            // Sanitize each geometry, dropping those that come back empty
            var sanitizedGeometries = new List<WindowGeometry>();
            // A geometry that sanitizes to null is dropped, and the rest keep their order.
            foreach (var geometry in geometries)
            {
                // The cast of a null result stays null, which the next line filters out.
                var sanitized = (WindowGeometry)GeometrySanitizer.SanitizeGeometry(geometry, _shortCurveTolerance, entityId);
                if (sanitized is not null)
                    sanitizedGeometries.Add(sanitized);
            }

            // The bounding box is taken over the raw front instances, including any whose geometry
            // the sanitizer dropped.
            var windowResult = new WindowElement(
                Id: entityId,
                Name: entityName,
                IfcClassName: "IFCWINDOW",
                ObjectType: entityGuid,
                GlobalPlacement: entityPlacement,
                Properties: properties,
                Children: new List<IElement>(),
                CombinedBoundingBox: CombineBoundingBoxes(instances, _model!),
                Geometries: sanitizedGeometries,
                EntityInformation: entityProductInformation,
                SillHeight: WindowSillHeightReader.Read(properties));

			return windowResult;
        }

        // Create Door element
        private DoorElement CreateDoor(
            int entityId,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // As with windows, the model's class name is replaced by IFCDOOR.
            var (entityName, _, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);
            var instances = GetFrontInstances(entityId);

            // Front instances only, as for windows.
            var geometries = SolreLioToDomainMapper.ToDoorGeometry(instances, _model!, _materials);

            // Sanitize each geometry, dropping those that come back empty
            var sanitizedGeometries = new List<DoorGeometry>();
            foreach (var geometry in geometries)
            {
                // A geometry that sanitizes to null is not kept.
                var sanitized = (DoorGeometry)GeometrySanitizer.SanitizeGeometry(geometry, _shortCurveTolerance, entityId);
                if (sanitized is not null)
                    sanitizedGeometries.Add(sanitized);
            }

            // Unlike the window, no sill height is read for a door.
            return new DoorElement(
                Id: entityId,
                Name: entityName,
                IfcClassName: "IFCDOOR",
                ObjectType: entityGuid,
                GlobalPlacement: entityPlacement,
                Properties: properties,
                Children: new List<IElement>(),
                CombinedBoundingBox: CombineBoundingBoxes(instances, _model!),
                Geometries: sanitizedGeometries,
                EntityInformation: entityProductInformation);
        }

        // Create generic Entity element
        private Entity CreateEntity(
            int entityId,
            double shortCurveTolerance,
            Dictionary<string, IPropertySet> properties,
            EntityProductInformation entityProductInformation)
        {
            // Every builder's fallback goes through this method, so it runs both for leaf entities
            // and for the fallbacks of native walls and curtain walls.
            var (entityName, ifcClassName, entityGuid, entityPlacement) = GetEntityMetadataRevitLengths(entityId);

            // One domain geometry per front instance, each with its own material.
            var geometries = GetFrontInstances(entityId)
                .Select(instance => SolreLioToDomainMapper.ToDomain(
                    instance,
                    _model!,
                    _materials[(int)instance.SurfaceMaterialId],
                    shortCurveTolerance))
                .ToList();

            // Mesh mode needs a resolver, a mesh shape type, at least one geometry, and every
            // geometry being meshable. If any of these is missing, the textured path is used.
            bool useMeshMode = _shapeTypeResolver is { } resolver &&
                               resolver.ShapeTypeFor(entityId, ifcClassName).UsesMesh() &&
                               geometries.Count > 0 &&
                               geometries.All(GeometryRoutingPolicy.IsMeshableGeometry);
            // Sanitizing is told about mesh mode, so the geometries are prepared for the path
            // chosen above.
            var sanitized = GeometrySanitizer.SanitizeGeometries(geometries, _shortCurveTolerance, entityId, useMeshMode);
            // Mesh mode routes each geometry for mesh placement. Otherwise, textured faces get the
            // material for their texture size.
            List<IGeometry> placedGeometries = useMeshMode
                ? sanitized.Select(geometry => GeometryRoutingPolicy.ForMeshPlacement(geometry, ifcClassName)).ToList()
                : sanitized.Select(WithTextureMaterials).ToList();
            // Children start empty and are filled by ProcessNode or by a wall that shares this
            // list.
            var entityResult = new Entity(
                Id: entityId,
                Name: entityName,
                IfcClassName: ifcClassName,
                ObjectType: entityGuid,
                GlobalPlacement: entityPlacement,
                Properties: properties,
                Children: new List<IElement>(),
                Geometries: placedGeometries,
                EntityInformation: entityProductInformation);

            // Runs for every generic entity but only does work for IFCROOF entities.
            LogRoofDiagnostics(entityResult, entityId);
            return entityResult;
        }

        // Read-only roof inspection of IFCROOF entities
        private void LogRoofDiagnostics(Entity entity, int entityId)
        {
            // The class comparison ignores surrounding spaces and letter case.
            if (!string.Equals(entity.IfcClassName?.Trim(), "IFCROOF", System.StringComparison.OrdinalIgnoreCase)) return;
            // A failing roof description is logged as a warning and never stops the entity from
            // being created.
            try
            {
                var instances = _instancesByEntity[entityId];
                foreach (var line in RoofDiagnostics.Describe(entity, instances.FrontInstances.Count, instances.BackInstances.Count))
                {
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ROOF] The roof diagnostic of entity {entityId} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Node of the group hierarchy, keyed by entity index.
        /// </summary>
        private class TreeNode
        {
            public int EntityId { get; set; }
            public TreeNode? Parent { get; set; }
            public List<TreeNode> Children { get; set; } = new();

            /// <summary>
            /// A node no relation names as a child is a root.
            /// </summary>
            public bool IsRoot => Parent == null;
            public bool HasChildren => Children.Count > 0;
        }

        /// <summary>
        /// Makes one node per entity and links them using the group relations. Sorting the
        /// relations by parent, then child, gives every node its children in ascending id order.
        /// </summary>
        private Dictionary<int, TreeNode> BuildHierarchy()
        {
            var tree = new Dictionary<int, TreeNode>();

            // Create nodes for all entities
            var entityModels = _model!.Entities.Select((e, i) => (e, i));
            // Every entity gets a node, so entities without any relation become roots on their
            // own.
            foreach (var (entity, i) in entityModels)
                tree[i] = new TreeNode { EntityId = i };

            // Build the tree from group relationships
            var relationships = _model.GroupInfo;
            Log.Info($"Building hierarchy from {relationships.Count} group relationships...");

            // The sort makes the result the same from run to run, whatever order the file lists
            // the relations in.
            foreach (var relation in relationships.OrderBy(g => g.ParentId).ThenBy(g => g.ChildId))
            {
                int parentId = (int)relation.ParentId;
                int childId = (int)relation.ChildId;

                // A relation that names an id outside the entity range is logged and skipped, not
                // thrown.
                if (tree.ContainsKey(parentId) && tree.ContainsKey(childId))
				{
					tree[parentId].Children.Add(tree[childId]);
					tree[childId].Parent = tree[parentId];
				}
                else
                {
                    Log.Warning($"Invalid group relationship: Parent={parentId}, Child={childId}");
                }
            }

            // Both counts only go into the log.
            int rootCount = tree.Values.Count(n => n.IsRoot);
            int groupCount = tree.Values.Count(n => n.HasChildren);
            Log.Info($"Hierarchy built: {rootCount} root nodes, {groupCount} groups");

            return tree;
        }

        /// <summary>
        /// Fills Elements with one list entry per root, plus the unused parts that curtain walls
        /// returned beside themselves.
        /// </summary>
        private void InitEntities(double shortCurveTolerance, IProgressReporter progressReporter)
        {
            // After a cancelled step 3 the element map is incomplete, so the hierarchy is not
            // built at all.
            if (progressReporter.IsCancelled) return;

            // Roots are processed in ascending entity id order.
            var tree = BuildHierarchy().Values.Where(node => node.IsRoot).OrderBy(node => node.EntityId).ToList();

            foreach (var rootNode in tree)
            {
                if (progressReporter.IsCancelled) break;
                // Each root can give more than one element when it is a curtain wall rebuilt from
                // parts.
                _elements.AddRange(ProcessNode(rootNode, shortCurveTolerance, 0, progressReporter));
            }
        }

        // Attaches the already-built elements of a node's descendants to the node's element,
        // recursively.
        private List<IElement> ProcessNode(
            TreeNode node,
            double shortCurveTolerance,
            int depth,
            IProgressReporter progressReporter)
        {
            // The node's id is both the entity index and the element map key.
            int entityId = node.EntityId;
            // The element was built in step 3; here only children are attached, by adding to its
            // Children list.
            var element = _elementsById[entityId];

            // Leaf node: return unchanged
            if (!node.HasChildren)
                return new List<IElement> { element };

            // A curtain wall rebuilt from its parts keeps the parts it used under its generic
            // fallback; the parts it did not use are imported beside it
            _partsUsedByWall.TryGetValue(entityId, out var absorbed);
            // A separate generic entity is made for a curtain wall that used some of its parts. It
            // collects those parts as its children.
            var absorber = absorbed is null
                ? null
                : CreateEntity(entityId, shortCurveTolerance, _model!.GetProperties(entityId), _model.GetEntityProductInformation(entityId));

            // The node's own element always comes first in the returned list.
            var rebuiltChildren = new List<IElement> { element };

            // Children in entity order
            foreach (var child in node.Children.OrderBy(c => c.EntityId))
            {
                // Cancelling stops attaching the remaining children of this node.
                if (progressReporter.IsCancelled) break;

                // Depth-first, so grandchildren are attached before their parent is placed.
                var childElements = ProcessNode(child, shortCurveTolerance, depth + 1, progressReporter);

                // A normal node attaches all children to its element. An absorbing wall puts used
                // parts under its fallback and returns unused ones beside itself. For example,
                // wall 10 with children 11, 12 and 13, and parts {11, 12} used, gives [wall 10,
                // 13].
                if (absorbed is null)
                    element.Children.AddRange(childElements);
                else if (absorbed.Contains(child.EntityId))
                    absorber!.Children.AddRange(childElements);
                else
                    rebuiltChildren.AddRange(childElements);
            }

            // The absorbing entry is only written for a successful rebuild, which always returns a
            // CurtainWall, so the cast matches the element.
            if (absorber is not null)
                rebuiltChildren[0] = ((CurtainWall)element with { Fallback = absorber });
            // The caller adds every returned element to its own children, or to Elements at the
            // root.
            return rebuiltChildren;
        }

        /// <summary>
        /// Maps each parent id to its child ids in ascending order. Ids with no children have no
        /// entry, which TryRebuildFromParts reads as "it has no parts".
        /// </summary>
        private Dictionary<int, List<int>> ChildrenByParent() =>
            _model!.GroupInfo.GroupBy(group => (int)group.ParentId)
                .ToDictionary(group => group.Key, group => group.Select(relation => (int)relation.ChildId).OrderBy(id => id).ToList());

        // Counts the import progress steps of an element and its descendants
        private void AccumulateImportProgressSteps(IElement element, ref int totalNodes, ref int dependentWindowsAndDoors)
        {
            // Only selected elements add steps, but their children are still visited, so a
            // selected child of an unselected parent is counted.
            if (_importSelection.ShouldImport(element.Id))
            {
                totalNodes++;
                // Windows and doors add a second step each.
                if (element is WindowElement || element is DoorElement) dependentWindowsAndDoors++;
            }

            // Children are visited whether or not the parent was selected.
            foreach (var child in element.Children)
                AccumulateImportProgressSteps(child, ref totalNodes, ref dependentWindowsAndDoors);
        }

        /// <summary>
        /// Combines the instances' bounding boxes, after placement, into one axis-aligned box in
        /// Revit lengths.
        /// </summary>
        private static AxisAlignedBox3 CombineBoundingBoxes(List<GeometryInstance> instances, SolreLioModel model)
        {
            // With no instances the box is the single point at the origin.
            if (instances.Count == 0)
                return new AxisAlignedBox3(Vector3.Zero, Vector3.Zero);

            // Start values outside any real coordinate, so the first corner sets them.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;

            foreach (var instance in instances)
            {
                // The definition's box is in local coordinates; the local placement moves it into
                // place.
                var geometry = model.GetGeometryDefinition(instance);
                var placement = model.GetLocalPlacement(instance);
                var bbMin = geometry.BoundingBox.Min;
                var bbMax = geometry.BoundingBox.Max;

                // Min and max are taken over all eight transformed corners, because a placement
                // can rotate the box and swap the order of its corners on an axis.
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bit 0 picks X, bit 1 picks Y and bit 2 picks Z. For example, corner 5
                    // (binary 101) is max X, min Y, max Z.
                    var point = placement.Transform(new Vector3(
                        (corner & 1) == 0 ? bbMin.X : bbMax.X,
                        (corner & 2) == 0 ? bbMin.Y : bbMax.Y,
                        (corner & 4) == 0 ? bbMin.Z : bbMax.Z)).ToRevitLength();
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    minZ = Math.Min(minZ, point.Z);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                    maxZ = Math.Max(maxZ, point.Z);
                }
			}

            return new AxisAlignedBox3(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
        }

        // Pairs the holes of single-face bodies with the wall bodies they belong to
        private static List<WallGeometry> PairSingleFaceHolesToBodyGeometries(
            List<WallGeometry> geometries)
        {
            // Only the segments of single-face geometries are searched for holes to pair.
            var singleFaceWindowSegments = geometries
                .Where(g => g.IsSingleFace).SelectMany(g => g.WallSegments).ToList();
            // With no single-face geometry, the list is returned unchanged.
            if (singleFaceWindowSegments.Count == 0) return geometries;
            // The returned window and door holes are assigned to the body geometries below.
            var (pairedWindowHoles, pairedDoorHoles) = WallProcessor.BuildPairedSingleFaceHoles(singleFaceWindowSegments);
            if (pairedWindowHoles.Count == 0 && pairedDoorHoles.Count == 0)
                return geometries;
            // Single-face geometries are kept unchanged; every body geometry gets copies of its
            // segments with the paired holes assigned.
            return geometries.Select(g =>
                g.IsSingleFace ? g : g with
                {
                    WallSegments = WallProcessor.AssignPairedSingleFaceHoles(
                        g.WallSegments,
                        pairedWindowHoles,
                        pairedDoorHoles),
                }).ToList();
        }
    }
}
