/*
 * Turns the MEP connectors of Revit elements into port entities in the exported model. It links
 * each port under its host element, links each host element under a shared ports root, and ties
 * connected ports together. Process picks the connector manager by element type, then calls
 * CreatePort for every real connector. CreatePort makes the port entity once per
 * element-and-connector GUID, writes its Direction and level property sets and, if configured, its
 * marker geometry. CreatePortReferences then follows the connector's references to other elements,
 * creating or reusing their ports and recording each pair once. Marker meshes and materials per
 * flow direction are built on first use and shared by every later port of that direction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Shapes;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Builder;
using Localizations = WelleVia.Localizations;
using Color = System.Drawing.Color;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
  internal class HierarchyBuilder_Ports : HierarchyBuilder
  {
    #region Fields

    /// <summary>
    /// Root group for all ports, created in the constructor from a fixed GUID string; each element
    /// that has connectors is aggregated under it.
    /// </summary>
    protected readonly EntityHandle PortsRootEntityHandle;
    /// <summary>
    /// Supplies the layer handle for port geometry; it is asked only when the first port marker is
    /// exported.
    /// </summary>
    protected readonly HierarchyBuilder_Layers LayerBuilder;

    /// <summary>
    /// Fetched from LayerBuilder on the first port geometry export and reused for every later
    /// marker.
    /// </summary>
    protected LayerHandle DistributionPortLayer;

    /// <summary>
    /// Each flow direction has its own definition and material pair, created on first use and then
    /// instanced for every port of that direction.
    /// </summary>
    private GeometryDefinitionHandle m_distributionPortSourceDefinitionID;
    private SurfaceMaterialHandle m_distributionPortSourceMaterial;
    /// <summary>
    /// Marker coordinates are written in these units and divided by this value, so a ring radius of
    /// 10 becomes 0.01 and a cone height of 20 becomes 0.02.
    /// </summary>
    private const double PortGeomScale = 1000.0; // 1 meter = 1000 millimeters

    private GeometryDefinitionHandle m_distributionPortSinkDefinitionID;
    private SurfaceMaterialHandle m_distributionPortSinkMaterial;
    private GeometryDefinitionHandle m_distributionPortSourceAndSinkDefinitionID;
    private SurfaceMaterialHandle m_distributionPortSourceAndSinkMaterial;
    private GeometryDefinitionHandle m_distributionPortNotSDefinedDefinitionID;
    private SurfaceMaterialHandle m_distributionPortNotDefinedkMaterial;

    /// <summary>
    /// Cache from port GUID to its entity, so a port reached both from its own element and as a
    /// neighbour's reference is created only once.
    /// </summary>
    protected Dictionary<Guid, EntityHandle> mPortHandleDict = new Dictionary<Guid, EntityHandle>();
    /// <summary>
    /// Port pairs already linked; a pair is stored in one order but looked up in both, so each
    /// connection is linked once.
    /// </summary>
    protected HashSet<Tuple<Guid, Guid>> mPortRefHandleSet = new HashSet<Tuple<Guid, Guid>>();
    #endregion

    #region Constructors
    /// <summary>
    /// Callable only from derived types; leaves the ports root and layer builder unset.
    /// </summary>
    protected HierarchyBuilder_Ports()
    {
    }

    public HierarchyBuilder_Ports(Exporter_SolreLio parExporter, HierarchyBuilder_Layers parLayerBuilder)
      : base(parExporter)
    {
      // Created with an identity transform and a fixed GUID string, so there is one ports root
      // shared by every element this builder processes.
      PortsRootEntityHandle = ExporterObject.CreateSolreLioEntity(AffineTransform3.Identity, Localizations.Resources.Strings.STR_HIERARCHY_NODE_PORTS, IFC_GROUP, "62A284A4-5C28-4EC9-8D8D-F5F6A2043A71", "", null);
      LayerBuilder = parLayerBuilder;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Element types are tested in this order and the first match wins; an element that is none of
    /// them gets no ports. A FamilyInstance without an MEP model passes a null manager, which the
    /// private overload ignores. Exceptions are logged with the element id and GUID and not
    /// rethrown, so one bad element does not stop the export.
    /// </summary>
    public override void Process(Element element, Guid elementGuid, EntityHandle parEntityHandle)
    {
      try
      {
        MEPCurve curve = element as MEPCurve;
        if (curve != null)
        {
          Process(curve.ConnectorManager, element, elementGuid, parEntityHandle);
          return;
        }

        FamilyInstance familyInstance = element as FamilyInstance;
        if (familyInstance != null)
        {
          MEPModel mepModel = familyInstance.MEPModel;
          Process(mepModel?.ConnectorManager, element, elementGuid, parEntityHandle);
          return;
        }

        FabricationPart fab = element as FabricationPart;
        if (fab != null)
        {
          Process(fab.ConnectorManager, element, elementGuid, parEntityHandle);
          return;
        }

        MEPModel model = element as MEPModel;
        if (model != null)
        {
          Process(model.ConnectorManager, element, elementGuid, parEntityHandle);
          return;
        }
      }
      catch(Exception ex)
      {
        TranslationManager.Logger().LogException($"Error in HierarchyBuilder_Ports.Process  ElementID : {element.Id} , ElementGuid : {elementGuid} Error : {ex}" );
      }
    }

    /// <summary>
    /// The port key depends only on the element GUID text followed by the connector id.
    /// CreatePortReferences builds the same key for neighbour connectors, which lets the cache in
    /// CreatePort find ports made from either side.
    /// </summary>
    private Guid GetPortGuid(Connector connector, Guid elementGuid)
    {
      string portObjID = elementGuid.ToString() + connector.Id.ToString();
      return ConversionUtilities.HashGuid(portObjID);
    }

    /// <summary>
    /// Returns the cached handle when the port GUID is already known. Otherwise it builds the
    /// entity, its optional geometry, its Direction property set and its level property set, then
    /// caches the handle, so property sets are written only on first creation.
    /// </summary>
    protected EntityHandle CreatePort(Connector connector, Element element, Guid elementGuid)
    {
      PropertySetWriter psWriter = ExporterObject.PropertySetWriter;

      Guid portGuid = GetPortGuid(connector, elementGuid);

      if (mPortHandleDict.ContainsKey(portGuid) == false)
      {
        String directionPartial = "";
        String directionPartialFull = "";
        // Reading Direction can throw InvalidOperationException, caught below, which gives an
        // empty name prefix and "NOTDEFINED". Any value not listed in the switch leaves both
        // strings empty.
        try
        {
          switch (connector.Direction)
          {
            case FlowDirectionType.In:
              directionPartial = "In";
              directionPartialFull = "IN";
              break;

            case FlowDirectionType.Out:
              directionPartial = "Out";
              directionPartialFull = "OUT";
              break;

            case FlowDirectionType.Bidirectional:
              directionPartial = "InOut";
              directionPartialFull = "BIDIRECTIONAL";
              break;

          }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
          directionPartial = "";
          directionPartialFull = "NOTDEFINED";
        }

        TranslationManager.Logger().LogDebug(WelleVia.Utils.LoggerBase.DebugLevelEnum.Max, $"CreatePort ElementID : {element.Id} , ElementGuid : {elementGuid}");
        TranslationManager.Logger().LogDebug(WelleVia.Utils.LoggerBase.DebugLevelEnum.Max, $"CreatePort PortID : {connector.Id} , PortGuid : {portGuid}");

        
        // Example: an Out connector with id 2 on element 123 gives "OutPort_123_2"; when the
        // direction could not be read the name is "Port_123_2".
        var portName = $"{directionPartial}Port_{element.Id}_{connector.Id}";

        // Placement is the connector's coordinate system combined with the translation matrix;
        // port geometry is later instanced at identity relative to it.
        EntityHandle portHandle = ExporterObject.CreateSolreLioEntity(GetLocalPlacement(connector), portName, IFC_PORT, portGuid.ToString(), connector.Description, null);
        if( TranslationManager.Configuration.Setting_PublishPortGeometry )
        { 
          ExportDistributionPortGeometry(connector, portHandle);
        }

        // create port property Set
        propset dirPset = new propset();
        // Entity id and source id both point at the port GUID, while the set's own id is a new
        // random GUID each time a port is created.
        dirPset.entity_id = portGuid.ToString();
        dirPset.entity_type = "BIMElement";

        // mep props
        dirPset.id = Guid.NewGuid().ToString();
        dirPset.project_id = "aaaaaa";
        dirPset.source_id = portGuid.ToString();
        dirPset.propertyset_name = "Paraameters";
        dirPset.propertyset_display_name = "Parameters";
        dirPset.Rank = 1;

        PropertyString property = new PropertyString(dirPset);
        // Holds the upper-case direction text chosen above, for example "BIDIRECTIONAL".
        property.string_value = directionPartialFull;
        property.property_name = "Direction";
        property.rank = 1;
        dirPset.AddProperty(property);
        psWriter.AddPropertySet(dirPset);

        // create a 0-level Psets for the Port
        bool levelRefExists = false;
        // Only a non-null level produces a level property set, which is keyed by the port GUID.
        Autodesk.Revit.DB.Element levelRef = ExporterObject.Translator.GetLevel(element, ref levelRefExists);
        if (levelRef != null)
        {
          ExporterObject.Translator.PropertySetHandler.GenerateLevelPropertySet(levelRef, portGuid.ToString());
        }

        // save the Host-port combination
        mPortHandleDict[portGuid] = portHandle;
      }

      return mPortHandleDict[portGuid];
    }

    /// <summary>
    /// Only Curve, End and Physical connectors become ports; any other type is skipped, both on the
    /// host and among its references.
    /// </summary>
    protected static bool IsRealConnector(Connector parConnector)
    {
      return ((parConnector.ConnectorType == ConnectorType.Curve) || 
          (parConnector.ConnectorType == ConnectorType.End) || 
        (parConnector.ConnectorType == ConnectorType.Physical));
    }

    /// <summary>
    /// Walks every connector in the host connector's AllRefs. For each real one on another element,
    /// it links the host port to that element's port as AssociatedToProduct, creating the other
    /// port if it has not been made yet.
    /// </summary>
    protected void CreatePortReferences(Connector hostConnector, EntityHandle hostConnectorHandle, Element element, Guid elementGuid)
    {
      var modelBuilder = ExporterObject.ModelBuilder;
      Guid connectorGuid = GetPortGuid(hostConnector, elementGuid);

      // for each reference to the host connector, add a port that references back to host connector
      foreach (Connector refConnector in hostConnector.AllRefs)
      {
        // check we're dealing with a proper connector
        // remaining ConnectorTypes are Logical and Invalid
        if (IsRealConnector(refConnector))
        {
          // The neighbour's element GUID comes from its owner's UniqueId, and its port GUID from
          // the same hash CreatePort uses. The port made here is therefore the one returned from
          // the cache when CreatePort is later called with that element GUID and connector.
          Guid refElementGuid = GTCTranslator.GetGuidFromUniqueId(refConnector.ConnectorManager.Owner.UniqueId);
          Guid refConnectorGuid = GetPortGuid(refConnector, refElementGuid);

          // this is to prevent a fan pack & air terminal from referencing each side to each other
          // to stop one of the ports going missing in TC.
          if (elementGuid.Equals(refElementGuid))
          {
            continue;
          }

          // HOST-PORT  ->  PORT
          Tuple<Guid, Guid> portRef1 = new Tuple<Guid, Guid>(connectorGuid, refConnectorGuid);
          Tuple<Guid, Guid> portRef2 = new Tuple<Guid, Guid>(refConnectorGuid, connectorGuid);
          // Example: processing element A with port a and neighbour port b adds (a, b). When B is
          // processed, its pair (b, a) matches the stored (a, b) as portRef2 and is skipped,
          // leaving one link between the two ports.
          if (!mPortRefHandleSet.Contains(portRef1) && !mPortRefHandleSet.Contains(portRef2))
          {
            // we either create the port or retrieve it from our container 
            // of ports which needs a call to CreatePort
            EntityHandle refConnectorHandle = CreatePort(refConnector, refConnector.ConnectorManager.Owner, refElementGuid);
            // add port to set to stop double addition
            mPortRefHandleSet.Add(portRef1);
            // add element to reference port
            modelBuilder.EntityBuilder.AddHierarchyNode(hostConnectorHandle, refConnectorHandle, HierarchyType.AssociatedToProduct);
          }
        }
      }
    }

    /// <summary>
    /// Shared path for all element types; a null manager means the element has no MEP connectors,
    /// and nothing is added.
    /// </summary>
    private void Process(ConnectorManager connectorManager, Element element, Guid elementGuid, EntityHandle parEntityHandle)
    {
      if (connectorManager == null)
        return;

      var modelBuilder = ExporterObject.ModelBuilder;

      // just add the "ports" root node if there are actually ports under it, we have it alread, it wont be dup'd here
      if (!connectorManager.Connectors.IsEmpty)
      {
        modelBuilder.EntityBuilder.AddHierarchyNode(PortsRootEntityHandle, parEntityHandle, HierarchyType.Aggregation);
      }
      
      // for each connector on the element we want to create a port
      foreach (Connector connector in connectorManager.Connectors)
      {
        // check our connector is a valid type before proceeding
        // connector types are Logical, Invalid, Curve, End and Physical
        if(IsRealConnector(connector))
        {
          // we either create the port or retrieve it from our container 
          // of ports which needs a call to CreatePort
          EntityHandle portHandle = CreatePort(connector, element, elementGuid);

          // this is our hook to create/merge references when there is an 
          // associated reference from the element being processed
          CreatePortReferences(connector, portHandle, element, elementGuid);

          // create host "has port" -> port reference
          modelBuilder.EntityBuilder.AddHierarchyNode(parEntityHandle, portHandle, HierarchyType.ProductHasPort);
        }
      }
    }

    /// <summary>
    /// Picks a marker by flow direction: Out uses the source cone, In the sink cone, Bidirectional
    /// the double marker, and anything else the not-defined marker. If Direction cannot be read,
    /// the not-defined marker is used as well.
    /// </summary>
    protected void ExportDistributionPortGeometry(Connector connector, EntityHandle portHandle)
    {
      if (DistributionPortLayer == null)
      {
        DistributionPortLayer = LayerBuilder.GetLayerHandle(IFC_PORT);
      }

      try
      {
        switch (connector.Direction)
        {
          case FlowDirectionType.Bidirectional:
            ExportDistributionPortSourceAndSink(connector, portHandle);
            break;

          case FlowDirectionType.In:
            ExportDistributionPortSink(connector, portHandle);
            break;

          case FlowDirectionType.Out:
            ExportDistributionPortSource(connector, portHandle);
            break;
          default:
            ExportDistributionPortNotDefined(connector, portHandle);
            break;
        }
      }
      catch (Autodesk.Revit.Exceptions.InvalidOperationException)
      {
        ExportDistributionPortNotDefined(connector, portHandle);
      }
    }

    /// <summary>
    /// Builds a 16-value matrix with the connector's basis vectors in the first three rows and its
    /// origin in the last row. It combines this with the translation matrix from TranslationManager
    /// and reads the axes and origin back from the same positions. The axes are normalized so any
    /// scale in the combined matrix does not stretch the port frame; the origin is kept as is.
    /// </summary>
    protected AffineTransform3 GetLocalPlacement(Connector connector)
    {
      //multiply with TranslationMatrix
      List<double> connectorLocalMatrixDoubles = new List<double>(16)
                  {
            connector.CoordinateSystem.BasisX.X, connector.CoordinateSystem.BasisX.Y, connector.CoordinateSystem.BasisX.Z, 0,
            connector.CoordinateSystem.BasisY.X, connector.CoordinateSystem.BasisY.Y, connector.CoordinateSystem.BasisY.Z, 0,
            connector.CoordinateSystem.BasisZ.X, connector.CoordinateSystem.BasisZ.Y, connector.CoordinateSystem.BasisZ.Z, 0,
            connector.Origin.X,                  connector.Origin.Y,                  connector.Origin.Z,                  1
    };

      List<double> translationRelativeMatrixDoubles = TranslationManager.GetTranslationMatrix();
      
      List<double> connectorAbsoluteMatrixDoubles = ConversionUtilities.MatrixMultiply(translationRelativeMatrixDoubles, connectorLocalMatrixDoubles);

      // now we get the origin and basis vectors out of the transformed matrix
      Vector3 xAxis = new Vector3(connectorAbsoluteMatrixDoubles[0], connectorAbsoluteMatrixDoubles[1], connectorAbsoluteMatrixDoubles[2]);
      // Indices 3, 7, 11 and 15 hold the homogeneous column and are not read.
      Vector3 yAxis = new Vector3(connectorAbsoluteMatrixDoubles[4], connectorAbsoluteMatrixDoubles[5], connectorAbsoluteMatrixDoubles[6]);
      Vector3 zAxis = new Vector3(connectorAbsoluteMatrixDoubles[8], connectorAbsoluteMatrixDoubles[9], connectorAbsoluteMatrixDoubles[10]);
      Vector3 origin = new Vector3(connectorAbsoluteMatrixDoubles[12], connectorAbsoluteMatrixDoubles[13], connectorAbsoluteMatrixDoubles[14]);

      AffineTransform3 connectorTransform =
        new AffineTransform3(
          xAxis.GetNormalized(), // force «normalize» XVec
          yAxis.GetNormalized(), // force «normalize» YVec
          zAxis.GetNormalized(), // force «normalize» ZVec
          origin);

      return connectorTransform;
    }

    /// <summary>
    /// Source marker: a cone whose 24-point base ring of radius 10 lies in the port plane z=0, with
    /// its tip at vertex 0 at z=20, pointing along the port's Z axis. It is built once, shared by
    /// all source ports and coloured red.
    /// </summary>
    protected void ExportDistributionPortSource(Connector connector, EntityHandle portHandle)
    {
      if (m_distributionPortSourceDefinitionID == null)
      {
        Vector3[] vertexListArray = new Vector3[25];
        for (var i = 0; i < 24; i++)
        {
          // The angle steps by 15 degrees; for example i=6 gives a = pi/2, so x=10 and y=0 before
          // scaling.
          double a = i * 2 * Math.PI / 24.0D;
          double x = Math.Sin(a) * 10;
          double y = Math.Cos(a) * 10;
          // Ring points go at indices 1 to 24, leaving index 0 for the tip.
          vertexListArray[1 + i] = new Vector3(x, y, 0) / PortGeomScale;
        }
        vertexListArray[0] = new Vector3(0, 0, 20) / PortGeomScale;
        int[][] faceVertexIndexListArray = new int[24][];
        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i] = new int[3];
          faceVertexIndexListArray[i][0] = 1 + i;
          // The modulo closes the ring: the last face, i=23, uses vertices 24, 1 and 0.
          faceVertexIndexListArray[i][1] = 1 + ((i + 1) % 24);
          faceVertexIndexListArray[i][2] = 0;
        }

        // No face has holes, so the holes map stays empty.
        var holesInFacesIDictionary = new Dictionary<int, int[][]>();

        var cylinderSolid = new FacetedBRep(vertexListArray.ToArray(), faceVertexIndexListArray, holesInFacesIDictionary);

        // create the one generic DistributionPort source mesh
        m_distributionPortSourceDefinitionID = ExporterObject.ModelBuilder.GeometryBuilder.GeometryDefinitionBuilder.Add(cylinderSolid);
      }

      if (m_distributionPortSourceMaterial == null)
      {
        // Pure red.
        m_distributionPortSourceMaterial = ExporterObject.GetMaterialHandle(Color.FromArgb(255, 0, 0), true);
      }
      // With an identity transform, the marker sits directly in the port's own placement.
      ExporterObject.ModelBuilder.GeometryBuilder.GeometryInstanceBuilder.Add(portHandle, AffineTransform3.Identity, m_distributionPortSourceDefinitionID, m_distributionPortSourceMaterial, DistributionPortLayer);
    }

    /// <summary>
    /// Sink marker: a cone with its 24-point ring at z=-20 and its tip at the port origin, so it
    /// points into the port. It is built once and coloured blue.
    /// </summary>
    protected void ExportDistributionPortSink(Connector connector, EntityHandle portHandle)
    {
      if (m_distributionPortSinkDefinitionID == null)
      {
        Vector3[] vertexListArray = new Vector3[25];
        for (var i = 0; i < 24; i++)
        {
          double a = i * 2 * Math.PI / 24.0D;
          double x = Math.Sin(a) * 10;
          double y = Math.Cos(a) * 10;
          vertexListArray[1 + i] = new Vector3(x, y, -20) / PortGeomScale;
        }
        vertexListArray[0] = new Vector3(0, 0, 0) / PortGeomScale;

        int[][] faceVertexIndexListArray = new int[24][];
        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i] = new int[3];
          faceVertexIndexListArray[i][0] = 1 + i;
          faceVertexIndexListArray[i][1] = 1 + (i + 1) % 24;
          faceVertexIndexListArray[i][2] = 0;
        }

        var holesInFacesIDictionary = new Dictionary<int, int[][]>();

        var cylinderSolid = new FacetedBRep(vertexListArray.ToArray(), faceVertexIndexListArray, holesInFacesIDictionary);

        // create the one generic DistributionPort sink mesh
        m_distributionPortSinkDefinitionID = ExporterObject.ModelBuilder.GeometryBuilder.GeometryDefinitionBuilder.Add(cylinderSolid);
      }

      if (m_distributionPortSinkMaterial == null)
      {
        // Pure blue.
        m_distributionPortSinkMaterial = ExporterObject.GetMaterialHandle(Color.FromArgb(0, 0, 255), true);
      }
      ExporterObject.ModelBuilder.GeometryBuilder.GeometryInstanceBuilder.Add(portHandle, AffineTransform3.Identity, m_distributionPortSinkDefinitionID, m_distributionPortSinkMaterial, DistributionPortLayer);
    }

    /// <summary>
    /// Bidirectional marker with 98 vertices and 72 faces. It has a downward cone from the outer
    /// ring at z=0 to a tip at z=-10, a tube of radius 5 from z=0 to z=20, and an upward cone from
    /// the outer ring at z=20 to a tip at z=30. It is coloured green.
    /// </summary>
    protected void ExportDistributionPortSourceAndSink(Connector connector, EntityHandle portHandle)
    {
      if (m_distributionPortSourceAndSinkDefinitionID == null)
      {
        // Vertex layout: 0 is the lower tip, 1 to 24 the outer ring at z=0, 25 to 48 the inner
        // ring at z=0, 49 to 72 the inner ring at z=20, 73 to 96 the outer ring at z=20, and 97
        // the upper tip.
        var vertexListArray = new Vector3[98];
        
        // source tube
        for (var i = 0; i < 24; i++)
        {
          double a = i * 2 * Math.PI / 24.0D;
          double x = Math.Sin(a) * 10;
          double y = Math.Cos(a) * 10;
          vertexListArray[1 + i] = new Vector3(x, y, 0) / PortGeomScale;
          vertexListArray[1 + i + 24] = new Vector3(x * 0.5, y * 0.5, 0) / PortGeomScale;
        }
        vertexListArray[0] = new Vector3(0, 0, -10) / PortGeomScale;

        // sink tube
        for (var i = 0; i < 24; i++)
        {
          double a = i * 2 * Math.PI / 24.0D;
          double x = Math.Sin(a) * 10;
          double y = Math.Cos(a) * 10;
          vertexListArray[1 + i + 48] = new Vector3(x * 0.5, y * 0.5, 20) / PortGeomScale;
          vertexListArray[1 + i + 72] = new Vector3(x, y, 20) / PortGeomScale;
        }
        vertexListArray[97] = new Vector3(0, 0, 30) / PortGeomScale;

        var faceVertexIndexListArray = new int[72][];
        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i] = new int[3];
          faceVertexIndexListArray[i][0] = 1 + i;
          faceVertexIndexListArray[i][1] = 1 + ((i + 1) % 24);
          faceVertexIndexListArray[i][2] = 0;
        }
        
        // Quads join matching points of the two inner rings to form the tube side; for example
        // i=23 gives vertices 48, 25, 49 and 72.
        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i+24] = new int[4];
          faceVertexIndexListArray[i+24][0] = 25 + i;
          faceVertexIndexListArray[i+24][1] = 25 + ((i + 1) % 24);
          faceVertexIndexListArray[i+24][2] = 49 + ((i + 1) % 24);
          faceVertexIndexListArray[i+24][3] = 49 + i;
        }

        // The upper cone faces fill slots 48 to 71 of the face array and use the outer ring at
        // z=20 with tip 97.
        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i+48] = new int[3];
          faceVertexIndexListArray[i+48][0] = 73 + i;
          faceVertexIndexListArray[i+48][1] = 73 + ((i + 1) % 24);
          faceVertexIndexListArray[i+48][2] = 97;
        }

        var holesInFacesIDictionary = new Dictionary<int, int[][]>();

        var portSolid = new FacetedBRep(vertexListArray, faceVertexIndexListArray, holesInFacesIDictionary);
        // create the one generic DistributionPort source-and-sink mesh
        m_distributionPortSourceAndSinkDefinitionID = ExporterObject.ModelBuilder.GeometryBuilder.GeometryDefinitionBuilder.Add(portSolid);
      }

      if (m_distributionPortSourceAndSinkMaterial == null)
      {
        // Medium green.
        m_distributionPortSourceAndSinkMaterial = ExporterObject.GetMaterialHandle(Color.FromArgb(0, 192, 0), true);
      }
      ExporterObject.ModelBuilder.GeometryBuilder.GeometryInstanceBuilder.Add(portHandle, AffineTransform3.Identity, m_distributionPortSourceAndSinkDefinitionID, m_distributionPortSourceAndSinkMaterial, DistributionPortLayer);
    }

    /// <summary>
    /// Same 98-vertex, 72-face layout as the bidirectional marker with every z lowered by 5: lower
    /// tip at z=-15, rings at z=-5 and z=15, upper tip at z=25. It is coloured grey.
    /// </summary>
    protected void ExportDistributionPortNotDefined(Connector connector, EntityHandle portHandle)
    {
      if (m_distributionPortNotSDefinedDefinitionID == null)
      {
        var vertexListArray = new Vector3[98];

        // sink tube
        for (var i = 0; i < 24; i++)
        {
          double a = i * 2 * Math.PI / 24.0D;
          double x = Math.Sin(a) * 10;
          double y = Math.Cos(a) * 10;
          vertexListArray[1 + i] = new Vector3(x, y, -5) / PortGeomScale;
          vertexListArray[1 + i + 24] = new Vector3(x * 0.5, y * 0.5, -5) / PortGeomScale;
        }
        vertexListArray[0] = new Vector3(0, 0, -15) / PortGeomScale;

        // source tube
        for (var i = 0; i < 24; i++)
        {
          double a = i * 2 * Math.PI / 24.0D;
          double x = Math.Sin(a) * 10;
          double y = Math.Cos(a) * 10;
          vertexListArray[1 + i + 48] = new Vector3(x * 0.5, y * 0.5, 15) / PortGeomScale;
          vertexListArray[1 + i + 72] = new Vector3(x , y, 15) / PortGeomScale;
        }
        vertexListArray[97] = new Vector3(0, 0, 25) / PortGeomScale;
        
        var faceVertexIndexListArray = new int[72][];
        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i] = new int[3];
          faceVertexIndexListArray[i][0] = 1 + i;
          faceVertexIndexListArray[i][1] = 1 + ((i + 1) % 24);
          faceVertexIndexListArray[i][2] = 0;
        }

        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i + 24] = new int[4];
          faceVertexIndexListArray[i + 24][0] = 25 + i;
          faceVertexIndexListArray[i + 24][1] = 25 + ((i + 1) % 24);
          faceVertexIndexListArray[i + 24][2] = 49 + ((i + 1) % 24);
          faceVertexIndexListArray[i + 24][3] = 49 + i;
        }

        for (var i = 0; i < 24; i++)
        {
          faceVertexIndexListArray[i + 48] = new int[3];
          faceVertexIndexListArray[i + 48][0] = 73 + i;
          faceVertexIndexListArray[i + 48][1] = 73 + ((i + 1) % 24);
          faceVertexIndexListArray[i + 48][2] = 97;
        }

        var holesInFacesIDictionary = new Dictionary<int, int[][]>();

        var portSolid = new FacetedBRep(vertexListArray, faceVertexIndexListArray, holesInFacesIDictionary);
        // create the one generic DistributionPort not-defined mesh
        m_distributionPortNotSDefinedDefinitionID = ExporterObject.ModelBuilder.GeometryBuilder.GeometryDefinitionBuilder.Add(portSolid);
      }

      if (m_distributionPortNotDefinedkMaterial == null)
      {
        // Light grey.
        m_distributionPortNotDefinedkMaterial = ExporterObject.GetMaterialHandle(Color.FromArgb(192, 192, 192), true);
      }
      ExporterObject.ModelBuilder.GeometryBuilder.GeometryInstanceBuilder.Add(portHandle, AffineTransform3.Identity, m_distributionPortNotSDefinedDefinitionID, m_distributionPortNotDefinedkMaterial, DistributionPortLayer);
    }
    #endregion
  }
}
