/*
 * Builds a SolreLio model from Revit elements and serializes it to a .trb file. The constructor
 * sets up the property-set writer, the output path, one owner and one history record, and a chain
 * of hierarchy builders. MakeEntityandGeom splits an element's geometries into plain and symbol
 * groups and routes both through MakeGeom. MakeGeom turns point lists into line containers or
 * faceted B-reps, caches the definitions by geometry GUID and hash, creates the entity the first
 * time it sees it and adds one geometry instance per definition. Shared dictionaries keep
 * materials, products, entities and symbol geometry ids unique across calls. WriteExportFiles then
 * saves property sets, logs statistics, serializes the builder and records the output and
 * thumbnail files for upload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Primitives;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Metadata;
using Brimeto.Technology.RevitTrbTranslator.Models;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Builder.FlatBuffers;
using WelleVia.Utils;
using WelleVia.Utils.Revit;
using WelleVia.Utils.BrimetoConnect;

namespace Brimeto.Technology.RevitTrbTranslator.Exporters
{
    /// <summary>
    /// The Exporter specialized for SolreLio output
    /// </summary>
    public class Exporter_SolreLio : Exporter
    {
        /// <summary>
        /// The SolreLio model
        /// </summary>
        private readonly SolreLioModelBuilder mModelBuilder = new SolreLioModelBuilder();

        /// <summary>
        /// This property returns the <see cref="SolreLioModelBuilder"/> instance associated with this object
        /// </summary>
        public SolreLioModelBuilder ModelBuilder
        {
            // Returns the one builder created when the field is initialized; every entity,
            // product, material and geometry added by this class goes into it, and serialization
            // reads it back as a whole.
            get { return mModelBuilder; }
        }

        /// <summary>
        /// The owner handle used for the products of the model
        /// </summary>
        public OwnerHandle SolrelioOwnerHandle { get; protected set; }

        /// <summary>
        /// The history handle used for the products of the model
        /// </summary>
        public HistoryHandle SolrelioHistoryHandle { get; protected set; }

        /// <summary>
        /// Created in the constructor and used in three ways: it is handed to the ports builder, it
        /// is the last entry in mHierarchyBuilders, and MakeGeom asks it for the handle of its
        /// CurrentLayerName when placing each geometry instance.
        /// </summary>
        protected HierarchyBuilder_Layers mLayerbuilder;

        /// <summary>
        /// This dictionary maps the colors used in the model to indices which can be used in GeometryInstances
        /// </summary>
        protected Dictionary<Tuple<System.Drawing.Color, bool>, SurfaceMaterialHandle> mColorHandleDict = new Dictionary<Tuple<System.Drawing.Color, bool>, SurfaceMaterialHandle>();

        /// <summary>
        /// Maps entity names and types to product handles
        /// </summary>
        /// <remarks>Name + IfcType -> ProductHandle</remarks>
        private readonly Dictionary<string, ProductHandle> mProductMap = new Dictionary<string, ProductHandle>();

        /// <summary>
        /// Keyed by entity GUID string. CreateSolreLioEntity writes it, overwriting any earlier
        /// handle for the same GUID. MakeGeom uses it to decide whether an entity still has to be
        /// created, and FindEntityHandle reads it for other callers.
        /// </summary>
        protected Dictionary<string, EntityHandle> mEntityHandleDict = new Dictionary<string, EntityHandle>();

        /// <summary>
        /// Convert symbol guid into geometry ids range
        /// </summary>
        protected Hashtable map_symbolid_geomids = new Hashtable();

        protected Hashtable map_symbolid_points = new Hashtable();

        /// <summary>
        /// A list of HierarchyBuilders
        /// </summary>
        protected List<HierarchyBuilder> mHierarchyBuilders = new List<HierarchyBuilder>();

        /// <summary>
        /// This method is used to reduce the number of similar geometries made while processing
        /// the Revit document. This is especially important for model containing a lot of eg Family
        /// Instances
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<GeometryDefinitionHandle>>>
            mGraphicsContainerCache
                = new Dictionary<string, Dictionary<string, List<GeometryDefinitionHandle>>>();

        /// <summary>
        /// Default constructor for derived classes
        /// </summary>
        protected Exporter_SolreLio()
        {
        }

        /// <summary ToBeCompleted="True">
        /// Constructor of a Exporter_SolreLio object.
        /// </summary>
        /// <param name="parTranslator">The translator to use.</param>
        public Exporter_SolreLio(GTCTranslator parTranslator) : base(parTranslator)
        {
            // Setting up the propert-set writer
            PropertySetWriter = new PropertySetWriter_SolreLio(this);
            PropertySetWriter.Init();

            // Output path is the output folder, a directory separator, the upload file name and
            // ".trb"; for folder "C:\out" and name "model" this gives "C:\out\model.trb" on
            // Windows. GetTempFileName builds the same string.
            OutPutFileName = TranslationManager.GetOutputFilePath() + Path.DirectorySeparatorChar +
                             TranslationManager.GetUploadFileName() + ".trb";

            // Setting up the OwnerHandle & HistoryHandle
            ApplicationInfo appInfo = TranslationManager.GetApplicationInfo();
            // ownerInfo may be null, and the null-conditional reads then pass null for the user id
            // and both names; appInfo is dereferenced directly, so it has to be non-null here.
            OwnerInfo ownerInfo = TranslationManager.GetOwnerInfo();
            // A single owner handle is made once per exporter, and every product created in
            // CreateSolreLioEntity refers to it; the fields this exporter does not fill are passed
            // as empty strings.
            SolrelioOwnerHandle = ModelBuilder.ProductInformationBuilder.AddOwner(new Owner(
                                    ownerInfo?.TcUserId, 
                                    ownerInfo?.LastName,
                                    ownerInfo?.FirstName, 
                                    "", 
                                    "", 
                                    "", 
                                    "", 
                                    "", 
                                    "", 
                                    appInfo.Version, 
                                    appInfo.Name, 
                                    ""));
            // One shared history record, marked read-write and added, with both timestamps taken
            // from DateTime.Now at construction; all products point to this same record.
            SolrelioHistoryHandle = ModelBuilder.ProductInformationBuilder.AddHistory(
                new History(
                    OwnerHistoryState.OH_STATE_READWRITE,
                    OwnerHistoryChangeAction.OH_CHANGE_ADDED,
                    DateTime.Now,
                    DateTime.Now));

            // Add metadata
            ModelBuilder.MetadataBuilder.Add("RevitPublisher", appInfo.Version);

            // The same Revit document is given to the layer and location builders.
            Autodesk.Revit.DB.Document parDoc = TranslationManager.GetDocument();

            // The layer builder is always added
            mLayerbuilder = new HierarchyBuilder_Layers(parDoc, this);

            // Add location hierarchy builder
            mHierarchyBuilders.Add(
                new HierarchyBuilder_Location(
                    parDoc,
                    parTranslator.OrderedLevels,
                    this));

            // Add system builder
            mHierarchyBuilders.Add(new HierarchyBuilder_Systems(this));

            // Add ports builder
            if (TranslationManager.Configuration.Setting_PublishPorts)
                mHierarchyBuilders.Add(
                    new HierarchyBuilder_Ports(
                        this, 
                        this.mLayerbuilder));

            // Added last, so for each new entity Process runs on location, systems and the
            // optional ports builder before the layer builder. The ports builder holds a reference
            // to this same layer builder instance.
            mHierarchyBuilders.Add(mLayerbuilder);
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Returns the entity handle registered for the given GUID, or null if there is none
        /// </summary>
        /// <param name="parGUID">The GUID of the entity</param>
        public EntityHandle FindEntityHandle(string parGUID)
        {
            // A null or empty GUID returns null before the lookup; Dictionary.ContainsKey would
            // throw ArgumentNullException on a null key.
            if (string.IsNullOrEmpty(parGUID))
                return null;

            if (!mEntityHandleDict.ContainsKey(parGUID))
                return null;

            return mEntityHandleDict[parGUID];
        }

        /// <summary>
        /// Returns the surface material handle for the given color and sidedness, creating it when needed
        /// </summary>
        /// <param name="parColor">The color of the material</param>
        /// <param name="parDoubleSided">Whether the material is double sided</param>
        public SurfaceMaterialHandle GetMaterialHandle(System.Drawing.Color parColor, bool parDoubleSided)
        {
            // Key combines color and sidedness, so one color used both single and double sided
            // gets two materials. Tuple equality uses Color.Equals, which also compares how the
            // color was made, so a named color and an ARGB color with the same channels get
            // separate entries.
            Tuple<System.Drawing.Color, bool> key = new Tuple<System.Drawing.Color, bool>(parColor, parDoubleSided);
            if (!mColorHandleDict.ContainsKey(key))
            {
                // First request for a key creates the material in the model builder and caches its
                // handle; later requests with an equal key return the cached handle without adding
                // anything.
                mColorHandleDict[key] = ModelBuilder.GeometryBuilder.SurfaceMaterialBuilder.Add(
                    new SurfaceMaterial(
                        parColor,
                        uint.MaxValue,
                        parDoubleSided ? Sidedness.DoubleSided : Sidedness.SingleSided,
                        LineStyle.Solid,
                        0.2f,
                        0.5f));
            }

            return mColorHandleDict[key];
        }

        /// <summary ToBeCompleted="True">
        /// Writes the statistics of the SolreLio to the log file.
        /// </summary>
        public void WriteSolreLioStatistics()
        {
            // Reads the current counts of every entity, geometry, layer and material collection in
            // the builder. It is called from WriteExportFiles right before serialization, so the
            // numbers match what goes into the file.
            TranslationManager.Logger()
                .LogInfo(
                    "------------------  SolreLio statistics ");
            TranslationManager.Logger()
                .LogInfo(
                    $"             Entity count : {ModelBuilder.EntityStorage.Entities.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"AlignmentCurves.Count          : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.AlignmentCurves.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"Billboards.Count               : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.Billboards.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"BillboardTexts.Count           : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.BillboardTexts.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"CoordinateGeometryPoints.Count : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.CoordinateGeometryPoints.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"FacetedBReps.Count             : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.FacetedBReps.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"FacetedBRepsWithNormal.Count   : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.FacetedBRepsWithNormal.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"FacetedBRepsWithTexture.Count  : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.FacetedBRepsWithTexture.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"GeometryDefinitionHandles.Count: {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.GeometryDefinitionHandles.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"GraphicsContainers.Count       : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.GraphicsContainers.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"GridLineContainers.Count       : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.GridLineContainers.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"SweptDiskSolidContainers.Count : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.SweptDiskSolidContainers.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"TextStyles.Count               : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.TextStyles.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"TexturedBillboards.Count       : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.TexturedBillboards.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"TexturedTriangleMeshes.Count   : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.TexturedTriangleMeshes.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"TexturedTriangleMeshes8.Count  : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.TexturedTriangleMeshes8.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"TriangleMeshes.Count           : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.TriangleMeshes.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"TriangleMeshes8.Count          : {ModelBuilder.GeometryStorage.GeometryDefinitionStorage.TriangleMeshes8.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"GeometryInstanceHandles.Count  : {ModelBuilder.GeometryStorage.GeometryInstanceStorage.GeometryInstanceHandles.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"LocalPlacementHandles.Count    : {ModelBuilder.GeometryStorage.GeometryInstanceStorage.LocalPlacementHandles.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"Layers.Count                   : {ModelBuilder.GeometryStorage.LayerStorage.Layers.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"LayersDefaultVisibilities.Count: {ModelBuilder.GeometryStorage.LayerStorage.LayersDefaultVisibilities.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"SurfaceMaterials.Count         : {ModelBuilder.GeometryStorage.SurfaceMaterialStorage.SurfaceMaterials.Count}");
            TranslationManager.Logger()
                .LogInfo(
                    $"Textures.Count                 : {ModelBuilder.GeometryStorage.SurfaceMaterialStorage.Textures.Count}");
        }
        
        /// <summary>
        /// Overriden method from Exporter
        /// Writes the SolreLio file and collects the created files in the FileSet
        /// </summary>
        /// <returns>1 on success, 0 on failure</returns>
        public override int WriteExportFiles()
        {
            // Any exception in the sequence below is logged and turned into a return value of 0.
            // Steps that finished before the failure, such as a saved property set, are not
            // undone.
            try
            {
                // File_SolreLio_Property_Sets_trb
                this.PropertySetWriter.SavePropertySet();

                // Statistics are logged before serialization, so a failing Serialize call still
                // leaves the counts in the log.
                WriteSolreLioStatistics();

                // Serializes the whole builder in one pass. Every MakeGeom and
                // CreateSolreLioEntity call must happen before this, since nothing added
                // afterwards reaches the file.
                ModelSerializer serializer = new ModelSerializer(ModelBuilder);
                byte[] Data = serializer.Serialize();

                // File.WriteAllBytes creates the file or overwrites an existing one at the same
                // path.
                System.IO.File.WriteAllBytes(OutPutFileName, Data);
                // FileSet is keyed by file path, so calling this method again replaces the entries
                // instead of adding duplicates.
                TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low,
                    "------------------  Writing out SolreLio file : " + OutPutFileName);
                // Store file name in filelist
                FileSet[OutPutFileName] = new UploadFileItem
                {
                    Name = OutPutFileName,
                    FileType = UploadFileItem.FileTypes.SOLRELIO_MODEL
                };
                // Adding thumbnail image to upload file list
                string sThumbnailImagePath = TranslationManager.GetThumbnailImagePath();
                // A missing thumbnail path is only logged as an error; the method still returns 1
                // and the model file is still listed.
                if (!string.IsNullOrEmpty(sThumbnailImagePath))
                    FileSet[sThumbnailImagePath] = new UploadFileItem
                    {
                        Name = sThumbnailImagePath,
                        FileType = UploadFileItem.FileTypes.THUMBNAIL
                    };
                else
                    TranslationManager.Logger().LogError("ExporterSolreLio.WriteExportFiles : Thumbnail file undefined");

                return 1;
            }
            catch (Exception exc)
            {
                TranslationManager.Logger().LogException(exc.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Turns one GTCRvtGeom into geometry definitions, reusing cached ones when available, then
        /// ensures the entity exists and places one instance of each definition with the element
        /// transform, a material from the color and the current layer.
        /// </summary>
        internal override int MakeGeom(string entityguid, string geomguid,
            string ifctype, string rvttype, Element elem,
            ref GTCRvtGeom geom, System.Drawing.Color parColor)
        {
            // Count of raw doubles, three per point, so the point counts below divide it by 3.
            int uBound = geom.points.Count;

            List<GeometryDefinitionHandle> geom_handle_list = new List<GeometryDefinitionHandle>();

            List<double> matrix = new List<double>(16);
            // GetMatrix may leave the list empty; when filled, the code reads 16 values as four
            // rows of four, with the axes in rows 0 to 2 and the translation in row 3.
            this.GetMatrix(geom, ref matrix);

            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "----------------------------------------------------------");
            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------  Revit ID      : " + elem.Id);
            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------  Revit UniqueID: " + elem.UniqueId);
            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------  Make Geom for : " + entityguid);
            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------              Name     : " + elem.Name);
            // Type lookup only feeds the debug log, so an exception here is logged and geometry
            // creation goes on.
            try
            {
                ElementId idType = elem.GetTypeId();
                if (!idType.Equals(ElementId.InvalidElementId))
                {
                    ElementType elemType = elem.Document.GetElement(idType) as ElementType;
                    if (elemType != null)
                    {
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------           Family  Name : " + elemType.FamilyName);
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------           Family  Type : " + elemType.Name);
                    }
                }
            }
            catch (Exception exc)
            {
                TranslationManager.Logger().LogException(exc.ToString());
            }

            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------              GeomGUID : " + geomguid);

            // Cache is two-level: geometry GUID, then geometry hash. Regular geometries get a
            // fresh GUID on each call, so hits come from symbol geometries, which reuse their
            // recorded GUIDs for later instances.
            if (!mGraphicsContainerCache.ContainsKey(geomguid))
            {
                mGraphicsContainerCache.Add(geomguid, new Dictionary<string, List<GeometryDefinitionHandle>>());
            }

            if (matrix.Any())
            {
                for (int i = 0; i < 4; i++)
                {
                    string matrixStr = "";
                    for (int j = 0; j < 4; j++)
                    {
                        // Custom format with a literal space; 1.5 prints as "000 001.500" and
                        // negative values get a leading minus sign.
                        matrixStr += matrix[i * 4 + j].ToString("000 000.000") + ",";
                    }
                    TranslationManager.Logger()
                        .LogDebug(LoggerBase.DebugLevelEnum.High, "------------------  Matrix : " + matrixStr);
                }
            }
            else
            {
                TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------  Matrix : EMPTY!!!");
            }

            // Set only for "Mesh" geometries; it selects a double-sided material in
            // GetMaterialHandle below.
            bool hasMeshAsType = false;
            var geomHash = geom.GeometryHash;

            // A hit reuses every stored handle, including all chunks of a split mesh, and builds
            // nothing new.
            if (mGraphicsContainerCache[geomguid].ContainsKey(geomHash))
            {
                geom_handle_list.AddRange(mGraphicsContainerCache[geomguid][geomHash]);
            }
            else
            {
                // These four types are treated as polylines: consecutive points are joined by
                // straight segments, and the arc list stays empty.
                if (geom.type == "Curve" || geom.type == "Edge" || geom.type == "PolyLine" || geom.type == "Line")
                {
                    List<Segment3> segments = new List<Segment3>();
                    List<Arc3> arcs = new List<Arc3>();

                    // Example: 9 doubles give 3 points and 2 segments, p0 to p1 and p1 to p2. A
                    // single point gives no segments and an empty container.
                    int point_3d_cnt = uBound / 3;
                    TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------  Points in line/curve : " + point_3d_cnt.ToString("### ##0"));
                    int id = 0;

                    for (int i = 0; i < point_3d_cnt - 1; i++)
                    {
                        // id advances by three only for the first point; the second point is read
                        // without advancing, so it becomes the first point of the next segment.
                        Vector3 point1 = new Vector3(geom.points[id++], geom.points[id++], geom.points[id++]);
                        Vector3 point2 = new Vector3(geom.points[id], geom.points[id + 1], geom.points[id + 2]);

                        // Both ends are multiplied by the exporter scale, so definitions are
                        // stored in scaled units.
                        segments.Add(new Segment3(point1 * Exporter.GetScale(), point2 * Exporter.GetScale()));
                    }

                    GraphicsContainer graphicsContainer = new GraphicsContainer(segments, arcs);

                    //
                    // We just have curve data
                    //
                    var geomDefHandle = ModelBuilder.GeometryBuilder.GeometryDefinitionBuilder.Add(graphicsContainer);
                    // Stored under the GUID and hash so a later call with the same pair reuses
                    // this handle.
                    mGraphicsContainerCache[geomguid].Add(geomHash, new List<GeometryDefinitionHandle>());
                    mGraphicsContainerCache[geomguid][geomHash].Add(geomDefHandle);
                    geom_handle_list.Add(geomDefHandle);
                }
                else
                {
                    // Every other type is read as a triangle soup: each run of three points is one
                    // triangle.
                    int point_3d_cnt = uBound / 3;
                    int id = 0;

                    if (geom.type == "Mesh")
                    {
                        hasMeshAsType = true;
                    }

                    TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Low, "------------------  Points in body : " + point_3d_cnt.ToString("### ##0"));
                    // Points per chunk. It is a multiple of three, so chunk boundaries always fall
                    // between triangles.
                    int maxPointsInMesh = 123000;
                    // Chunk count is rounded up. Example: 250000 points gives 250000 / 123000 = 2
                    // with remainder 4000, so 3 chunks of 123000, 123000 and 4000 points. Zero
                    // points gives zero chunks and an empty cache entry.
                    int meshCount = point_3d_cnt / maxPointsInMesh;
                    if (point_3d_cnt % maxPointsInMesh > 0)
                    {
                        meshCount++;
                    }

                    if (meshCount > 1)
                    {
                        TranslationManager.Logger().LogInfo("More than 63000 point in a geometry ");
                    }
                    
                    // The earlier ContainsKey check guarantees this hash is not yet present, so
                    // Add cannot throw for a duplicate key.
                    mGraphicsContainerCache[geomguid].Add(geomHash, new List<GeometryDefinitionHandle>());

                    for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                    {
                        // id is declared outside this loop, so it keeps reading geom.points where
                        // the previous chunk stopped.
                        int meshStartIndex = meshIndex * maxPointsInMesh;
                        // End is the start plus the chunk size, capped at the total. For the third
                        // chunk in the example above the start is 246000, only 4000 points remain,
                        // so the end is 250000.
                        int meshEndIndex = point_3d_cnt - (meshStartIndex) > maxPointsInMesh ? meshStartIndex + maxPointsInMesh : point_3d_cnt;

                        // Duplicate removal is local to one chunk: points that compare equal as
                        // keys share one index, but vertices are not shared between chunks.
                        Dictionary<Vector3, int> pointVectorToIndex = new Dictionary<Vector3, int>();

                        int currentLoopPointCount = meshEndIndex - meshStartIndex;

                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Medium, "------------------  Points in chunk : " + currentLoopPointCount.ToString("### ##0"));

                        // Integer division drops a trailing one or two points from the faces; they
                        // still become vertices. Example: 7 points give 2 triangles.
                        int lengthOfFaceIndexArray = currentLoopPointCount / 3;

                        // For each input point in the chunk, holds the index of its deduplicated
                        // vertex.
                        int[] faceIndicesArrayStep1 = new int[currentLoopPointCount];
                        int idxNum = 0;
                        for (int i = 0; i < currentLoopPointCount; i++)
                        {
                            Vector3 tPt = new Vector3();

                            tPt.X = geom.points[id++] * Exporter.GetScale();
                            tPt.Y = geom.points[id++] * Exporter.GetScale();
                            tPt.Z = geom.points[id++] * Exporter.GetScale();

                            if (!pointVectorToIndex.ContainsKey(tPt))
                            {
                                // New vertices get indices 0, 1, 2 and so on in first-seen order,
                                // so the highest index is always one less than the dictionary
                                // count.
                                pointVectorToIndex[tPt] = idxNum++;
                            }

                            faceIndicesArrayStep1[i] = pointVectorToIndex[tPt];
                            TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.High, "                       Points : " + tPt);
                        }

                        // Sized to the unique-vertex count and filled by index, so each position
                        // in the array equals the index used in the faces.
                        Vector3[] finalPointArray = new Vector3[pointVectorToIndex.Count];

                        // Copy first based on index ID
                        foreach (KeyValuePair<Vector3, int> p in pointVectorToIndex)
                            finalPointArray[p.Value] = p.Key;

                        // Create arrays
                        int[][] faceIndexArray = new int[lengthOfFaceIndexArray][];
                        // Passed empty to the B-rep constructor.
                        Dictionary<int, int[][]> additionalIndexesForVertices = new Dictionary<int, int[][]>();

                        int indexId = 0;

                        // Fill faceIndexArray
                        for (int i = 0; i < lengthOfFaceIndexArray; i++)
                        {
                            // Each triangle takes the next three entries of faceIndicesArrayStep1
                            // in order, keeping the winding of the source points.
                            faceIndexArray[i] = new int[3];

                            faceIndexArray[i][0] = faceIndicesArrayStep1[indexId++];
                            faceIndexArray[i][1] = faceIndicesArrayStep1[indexId++];
                            faceIndexArray[i][2] = faceIndicesArrayStep1[indexId++];
                        }

                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Medium, "                       TriangleNUm in chunk  : " + lengthOfFaceIndexArray);

                        // Create the faceted body
                        FacetedBRep tmpFacetedBrep = new FacetedBRep(
                            finalPointArray,
                            faceIndexArray,
                            additionalIndexesForVertices);
                        // Each chunk becomes its own definition; all of them go into the cache
                        // list and the instance list, so one geometry can yield several instances.
                        var geomDefHandle = ModelBuilder.GeometryBuilder.GeometryDefinitionBuilder.Add(tmpFacetedBrep);
                        mGraphicsContainerCache[geomguid][geomHash].Add(geomDefHandle);
                        geom_handle_list.Add(geomDefHandle);
                    }
                }
            }

            AffineTransform3 transformMatrix;

            // No matrix means an identity transform: unit X, Y and Z axes and no translation.
            if (!matrix.Any())
            {
                transformMatrix = new AffineTransform3(UnitVector3.UnitX, UnitVector3.UnitY, UnitVector3.UnitZ, Vector3.Zero);
            }
            else
            {
                // Axis rows are normalized, so any scale in the matrix is dropped and only
                // rotation plus the row-3 translation remain. Example: a last row of (10, 0, 0, 1)
                // places the instance at (10, 0, 0).
                transformMatrix = new AffineTransform3(
                    new Vector3(matrix[0], matrix[1], matrix[2]).GetNormalized(),
                    new Vector3(matrix[4], matrix[5], matrix[6]).GetNormalized(),
                    new Vector3(matrix[8], matrix[9], matrix[10]).GetNormalized(),
                    new Vector3(matrix[12], matrix[13], matrix[14]));
            }
            
            // The entity is created once per entity GUID; later geometries of the same element
            // only add instances. The entity itself gets an identity transform, since the
            // placement is carried by each geometry instance.
            if (!mEntityHandleDict.ContainsKey(entityguid))
            {
                // make product that has BIM properties
                EntityHandle EntityHdl = CreateSolreLioEntity(
                    elem.Name,
                    ifctype.ToUpper(),
                    entityguid);

                // Hierarchy builders run only when the entity is created. new Guid throws
                // FormatException if entityguid is not a valid GUID string.
                mHierarchyBuilders.ForEach(builder => builder.Process(elem, new Guid(entityguid), EntityHdl));                
            }

            // All definitions from this call share the transform, the material and the layer that
            // is current at this moment.
            foreach (GeometryDefinitionHandle geomDefHandle in geom_handle_list)
            {
                ModelBuilder.GeometryBuilder.GeometryInstanceBuilder.Add(
                    mEntityHandleDict[entityguid],
                    transformMatrix,
                    geomDefHandle,
                    GetMaterialHandle(
                        parColor,
                        hasMeshAsType),
                    mLayerbuilder.GetLayerHandle(this.mLayerbuilder.CurrentLayerName));
            }
            // Returns 1 on every path that completes.
            return 1;
        }

        /// <summary>
        /// Returns an empty string for every input.
        /// </summary>
        public override string CompressGuid(Guid newGuid)
        {
            return "";
        }

        /// <summary ToBeCompleted="True">
        /// Creates a new EntityInformation object and adds it to the SolreLioModelBuilder.
        /// </summary>
        /// <param name="transform">The <see cref="Tekla.Common.Geometry.AffineTransform3"/> describing the transform to apply to the created entity.</param>
        /// <param name="parName">The name of the object</param>
        /// <param name="parIFCType">The IfcType of the object</param>
        /// <param name="eltGteamGuid">The unique GUID of the object</param>
        /// <param name="parDescription">The description of the object</param>
        /// <param name="ProdHandle">An existing product handle to use instead of creating a new product</param>
        public EntityHandle CreateSolreLioEntity(
            AffineTransform3 transform, string parName, string parIFCType, string eltGteamGuid,
            string parDescription = "", ProductHandle ProdHandle = null)
        {
            // Each call adds a new entity even if the GUID was seen before; the entity handle
            // dictionary then points to the newest one.
            GuidIdentifier guidIdentifier = new GuidIdentifier(new Guid(eltGteamGuid));
            var tmpEntityHdl = ModelBuilder.EntityBuilder.Add(
                new EntityInformation(
                    guidIdentifier,
                    parIFCType,
                    transform));

            // Products are shared by name plus IFC type, so elements with the same name and type
            // bind to one product. Example: "Wall" and "IFCWALL" give the key "WallIFCWALL".
            string key = parName + parIFCType;
            if (!mProductMap.ContainsKey(key))
            {
                // A supplied ProdHandle is used only when the key is new; once a product is stored
                // for the key, later ProdHandle arguments are ignored.
                var id = ProdHandle ?? ModelBuilder.ProductInformationBuilder.AddProduct(
                     this.SolrelioOwnerHandle,
                     this.SolrelioHistoryHandle,
                     parName,
                     parDescription,
                     parIFCType);
                mProductMap[key] = id;
            }

            // Every entity gets a binding to its product, whether the product was created here or
            // taken from the map.
            this.ModelBuilder.ProductInformationBuilder.AddBinding(tmpEntityHdl, mProductMap[key]);

            mEntityHandleDict[eltGteamGuid] = tmpEntityHdl;

            return tmpEntityHdl;
        }

        /// <summary ToBeCompleted="True">
        /// Creates a new EntityInformation object and adds it to the SolreLioModelBuilder
        /// </summary>
        /// <param name="parName">The name of the object</param>
        /// <param name="parIFCType">The IfcType of the object</param>
        /// <param name="eltGteamGuid">The unique GUID of the object</param>
        /// <param name="parDescription">The description of the object</param>
        /// <param name="ProdHandle">An existing product handle to use instead of creating a new product</param>
        public EntityHandle CreateSolreLioEntity(
            string parName, string parIFCType, string eltGteamGuid, string parDescription = "",
            ProductHandle ProdHandle = null)
        {
            // Same as the overload above, with an identity transform.
            return CreateSolreLioEntity(
                new AffineTransform3(UnitVector3.UnitX, UnitVector3.UnitY, UnitVector3.UnitZ, Vector3.Zero),
                parName,
                parIFCType,
                eltGteamGuid,
                parDescription,
                ProdHandle);
        }

        internal override int MakeEntityandGeom(
            string ifctype, string rvttype, Element elem,
            List<GTCRvtGeom> geoms, ref string eltGteamGuid,
            bool parSkipGeometry)
        {
            // An empty list returns -1 before the GUID is computed, so eltGteamGuid keeps the
            // value it had on entry.
            if (geoms.Count == 0)
                return -1;

            List<GTCRvtGeom> list_geoms = new List<GTCRvtGeom>();
            Dictionary<string, List<GTCRvtGeom>> map_symbolid_geoms = new Dictionary<string, List<GTCRvtGeom>>();

            // Non-symbol geometries go into one list. Symbol geometries are grouped by symbolid,
            // keeping their original order within each group, which the symbol path relies on.
            foreach (GTCRvtGeom geom in geoms)
            {
                if (geom.issymbol)
                {
                    if (map_symbolid_geoms.ContainsKey(geom.symbolid))
                    {
                        map_symbolid_geoms[geom.symbolid].Add(geom);
                    }
                    else
                    {
                        List<GTCRvtGeom> list_geom1 = new List<GTCRvtGeom>();
                        list_geom1.Add(geom);
                        map_symbolid_geoms[geom.symbolid] = list_geom1;
                    }
                }
                else
                {
                    list_geoms.Add(geom);
                }
            }

            // The entity GUID is derived from the element UniqueId; it also becomes the key in the
            // entity handle dictionary.
            Guid entityGuid = GTCTranslator.GetGuidFromUniqueId(elem.UniqueId);
            // Records the GUID against the document and the element id only when the configuration
            // asks for it.
            if (TranslationManager.Configuration.ProcessRevitIdIfcGuidCache)
            {
                RevitDocIfcGuidRevitIDCache.Instance.Add(
                    TranslationManager.Configuration.DocumentGuid,
                    entityGuid,
                    RevitSystem.GetElementIdValue(elem.Id));
            }

            // The GUID is handed back through the ref parameter before the geometry step, so
            // callers get it even when geometry is skipped.
            eltGteamGuid = entityGuid.ToString();

            // With geometry skipped, no entity is created here, because entities are created only
            // inside MakeGeom.
            if (parSkipGeometry)
            {
                return 1;
            }
            else   //  Handle geometry geometry
            {
                // Regular geometries go first; a -1 for an empty list is ignored, and symbol
                // groups are still processed.
                MakeEntityandGeom_ReqularGeom(eltGteamGuid, ifctype, rvttype, elem, list_geoms);

                foreach (KeyValuePair<string, List<GTCRvtGeom>> kvp in map_symbolid_geoms)
                {
                    List<GTCRvtGeom> list_symbol_geom = kvp.Value;
                    string symbolid = kvp.Key;
                    MakeEntityandGeom_SymbolGeom(eltGteamGuid, ifctype, rvttype, elem, symbolid, list_symbol_geom);
                }
                return 1;
            }
        }

        internal override int MakeEntityandGeom_ReqularGeom(
            string entityguid, string ifctype,
            string rvttype, Element elem, List<GTCRvtGeom> geoms)
        {
            if (geoms.Count == 0)
                return -1;

            foreach (GTCRvtGeom geom in geoms)
            {
                // Geometries without points are skipped, so they create no definition, no instance
                // and no map entry.
                if (geom.points.Count == 0)
                    continue;

                GTCRvtGeom t_geom = geom;
                // LightGray is the default; GetColor takes the color by ref and may replace it.
                System.Drawing.Color parColor = System.Drawing.Color.LightGray;
                Translator.GetColor(ifctype, ref elem, ref t_geom, ref parColor);

                // A fresh geometry GUID per call means the MakeGeom cache never matches these
                // geometries against earlier calls.
                string geomguid = GTCTranslator.CreateGuid();
                MakeGeom(entityguid, geomguid, ifctype, rvttype, elem, ref t_geom, parColor);
                // Records which entity owns each geometry GUID in the translator's shared map.
                Translator.map_geom_entity[geomguid] = entityguid;
            }

            return 1;
        }

        /// <summary>
        /// The first element seen with a symbol creates and records one geometry GUID per geometry.
        /// Later elements with the same symbol reuse those GUIDs by position, so MakeGeom can reuse
        /// cached definitions when the hashes match. Example: the first instance records [g1, g2],
        /// and a second instance maps its geometries 0 and 1 to g1 and g2.
        /// </summary>
        internal override int MakeEntityandGeom_SymbolGeom(string entityguid, string ifctype, string rvttype, Element elem,
            string symbolid, List<GTCRvtGeom> geoms)
        {
            // Hashtable returns null for a missing key, which selects the first-time branch below.
            List<string> geomids = (List<string>)map_symbolid_geomids[symbolid];

            //  Geometry defnititions have already been written out
            if (geomids != null)
            {
                for (int i = 0; i < geomids.Count; i++)
                {
                    // Stops when this element has fewer geometries than recorded ids, leaving the
                    // extra ids unused.
                    if (i >= geoms.Count)
                    {
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.None, $"Check!!!!              MakeEntityandGeom_SymbolGeom : geomids.Count > geoms.Count entityGuid = {entityguid} symbolid = {symbolid} ");
                        break; // Highly unlikely to happen
                    }

                    GTCRvtGeom geom = geoms[i];
                    string geomguid = geomids[i];
                    // Empty geometries are skipped, but the index still advances. The
                    // first-time branch also records an id for empty ones, so positions stay
                    // aligned.
                    if (geom.points.Count < 1) continue;

                    System.Drawing.Color parColor = System.Drawing.Color.LightGray;
                    Translator.GetColor(ifctype, ref elem, ref geom, ref parColor);
                    MakeGeom(entityguid, geomguid, ifctype, rvttype, elem, ref geom, parColor);
                }
            }
            else
            {
                // One entry is added for each geometry, empty or not, so recorded positions match
                // geometry positions for later elements.
                List<string> guids = new List<string>();
                for (int i = 0; i < geoms.Count; i++)
                {
                    GTCRvtGeom geom = geoms[i];
                    if (geom.points.Count < 1)
                    {
                        guids.Add(GTCTranslator.CreateGuid());
                        continue;
                    }

                    System.Drawing.Color parColor = System.Drawing.Color.LightGray;
                    Translator.GetColor(ifctype, ref elem, ref geom, ref parColor);
                    string geomguid = GTCTranslator.CreateGuid();

                    MakeGeom(entityguid, geomguid, ifctype, rvttype, elem, ref geom, parColor);
                    guids.Add(geomguid);
                }

                // This records one id per geometry, including empty ones, to keep positions aligned.
                map_symbolid_geomids[symbolid] = guids;
            }

            return 1;
        }

        /// <summary>
        /// Same path formula as the output file name set in the constructor.
        /// </summary>
        internal override string GetTempFileName()
        {
            return TranslationManager.GetOutputFilePath() + Path.DirectorySeparatorChar +
                   TranslationManager.GetUploadFileName() + ".trb";
        }

        /// <summary>
        /// Get serialized output as a byte array. Used as an buffer alternative to file output.
        /// </summary>
        /// <returns></returns>
        public byte[] GetByteRepresentation()
        {
            // Serializes the current builder state without writing a file, saving property sets or
            // logging statistics; it can be called more than once.
            ModelSerializer serializer = new ModelSerializer(ModelBuilder);
            byte[] Data = serializer.Serialize();
            return Data;
        }
    }
}
