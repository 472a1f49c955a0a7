using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Metadata;
using Brimeto.Technology.SolreLio.Utility;
using System;
using System.Xml.Schema;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
  /// <summary>
  /// Abstract class to build geometry hierarchy - Class related to CoreHierarchy and PortHierarchy
  /// </summary>
  public abstract class HierarchyBuilder
  {
    //---------------------------------------------------------------
    #region Lifecycle Management

    /// <summary>
    /// Default constructor
    /// </summary>
    protected HierarchyBuilder()
    {
    }

    /// <summary>
    /// Creates a new instance of a HierarchyBuilder derived class
    /// </summary>
    /// <param name="parExporter"></param>
    protected HierarchyBuilder(Exporter_SolreLio parExporter)
    {
      // Derived builders that use the default constructor leave ExporterObject null.
      ExporterObject = parExporter;
    }

    #endregion Lifecycle Management


    // IFC classes to be used for Core Geometry Hierarchy
    public const string IFC_GROUP = "IFCGROUP";
    /// <summary>
    /// Upper-case IFC class names used when building the core hierarchy.
    /// </summary>
    public const string IFC_PROJECT = "IFCPROJECT";
    public const string IFC_SITE = "IFCSITE";
    public const string IFC_BLDG = "IFCBUILDING";
    public const string IFC_BLDGSTOREY = "IFCBUILDINGSTOREY";
    /// <summary>
    /// Used for the system grouping level of the core hierarchy.
    /// </summary>
    public const string IFC_SYSTEM = "IFCSYSTEM";
    // IFC classes to be used for Port Geometry Hierarchy
    public const string IFC_PORT = "IFCDISTRIBUTIONPORT";

    /// <summary>
    /// To create Core or Port Hierarchy classes
    /// </summary>
    /// <param name="element"></param>
    /// <param name="elementGuid"></param>
    /// <param name="parEntityHandle"></param>
    public abstract void Process(Element element, System.Guid elementGuid, EntityHandle parEntityHandle);


    //*******************************************************************************************//
    // Please Note:                                                                              //
    // ============                                                                              //
    // Include all your method definitions and variables here which are common                   //
    // in all the other derived class which are inheriting these abstract class - HierarchyBuilder"  //
    // This class allows only one common abstract method (Process) to be available to override   //
    //*******************************************************************************************//
    #region Properties
    /// <summary>
    /// Exporter_SolreLio object to use accross the hierarchy building process
    /// </summary>
    public Exporter_SolreLio ExporterObject { get; protected set; }

    #endregion Properties

  }
}
