/*
 * Groups elements into named system nodes by reading two Revit parameters. MEP system
 * classification goes under an MEP group and the electrical circuit panel under an electrical
 * group, both aggregated under one systems root built in the constructor. For each comma-separated
 * name the parameter holds, a system entity is created once per parameter-and-name key. It is
 * cached in mHierarchyNodes together with the GUIDs of elements already attached, so each element
 * is linked to each system at most once.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Builder;
using Localizations = WelleVia.Localizations;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
  internal class HierarchyBuilder_Systems : HierarchyBuilder
  {
    #region Fields

    /// <summary>
    /// Root group made from a fixed GUID string; the MEP and electrical groups are aggregated under
    /// it in the constructor.
    /// </summary>
    protected EntityHandle SystemRootEntityHandle;
    protected EntityHandle SystemRootEntityHandle_Mep;
    protected EntityHandle SystemRootEntityHandle_Electrical;
    /// <summary>
    /// The key is the parameter's hash code text followed by the trimmed system name; the value is
    /// the system entity plus the element GUIDs already linked to it.
    /// </summary>
    protected Dictionary<string, Tuple<EntityHandle, List<Guid>>> mHierarchyNodes = new Dictionary<string, Tuple<EntityHandle, List<Guid>>>();
    #endregion

    #region Constructors

    protected HierarchyBuilder_Systems()
    {
    }

    public HierarchyBuilder_Systems(Exporter_SolreLio parExporter)
      : base(parExporter)
    {
      SolreLioModelBuilder modelBuilder = ExporterObject.ModelBuilder;

      SystemRootEntityHandle = ExporterObject.CreateSolreLioEntity(Localizations.Resources.Strings.STR_HIERARCHY_NODE_SYSTEMS, IFC_GROUP, "ED96AE3C-DF9B-4726-8526-C9C57F076A8D", string.Empty, null);
      SystemRootEntityHandle_Mep = ExporterObject.CreateSolreLioEntity(Localizations.Resources.Strings.STR_HIERARCHY_NODE_SYSTEMS_MEP, IFC_GROUP, "CB64DCEE-1600-4099-8D20-38B4E3A6F97D", string.Empty, null);
      modelBuilder.EntityBuilder.AddHierarchyNode(SystemRootEntityHandle, SystemRootEntityHandle_Mep, HierarchyType.Aggregation);

      SystemRootEntityHandle_Electrical = ExporterObject.CreateSolreLioEntity(Localizations.Resources.Strings.STR_HIERARCHY_NODE_SYSTEMS_ELECTRICAL, IFC_GROUP, "B43B42B8-180F-4409-ABA8-DDE43B0F77FD", string.Empty, null);
      modelBuilder.EntityBuilder.AddHierarchyNode(SystemRootEntityHandle, SystemRootEntityHandle_Electrical, HierarchyType.Aggregation);

    }
    #endregion

    #region Methods

    /// <summary>
    /// Returns without adding a node when the parameter is missing or has no string value. An empty
    /// or blank value links the element to the undefined node instead. Errors are logged, not
    /// rethrown.
    /// </summary>
    protected void Process(Element element, Guid elementGuid, EntityHandle parEntityHandle,  BuiltInParameter parameter ,EntityHandle parentHandle)
    {
      try
      {
        SolreLioModelBuilder modelBuilder = ExporterObject.ModelBuilder;
        // try get the needed parameter from the element, if not, no system assigned
        Parameter systemParameter = element.get_Parameter(parameter);

        if (systemParameter == null)
          return;

        string systemString = systemParameter.AsString();

        if (systemString == null)
          return;

        string systemName = systemString.Trim();
        if (string.IsNullOrEmpty(systemName))
          systemName = Localizations.Resources.Strings.STR_NODE_UNDEFINED;

        // Example: "Supply Air, Return Air" gives two names, each trimmed and handled as its own
        // system.
        string[] systemNames = systemName.Split(',');
        foreach (var name in systemNames)
        {
          var nodeName = name.Trim();
          // Prefixing the parameter keeps a name used under both parameters as two separate nodes,
          // one in each parent group.
          var nodeHash = parameter.GetHashCode().ToString() + nodeName;

          if (!mHierarchyNodes.ContainsKey(nodeHash))
          {

            // The node GUID is hashed from the key and written upper-case in D format.
            Guid guid = ConversionUtilities.HashGuid(nodeHash);
            string sNodeGuid = guid.ToString("D").ToUpperInvariant();

            EntityHandle childEntityHandle = ExporterObject.CreateSolreLioEntity(nodeName, IFC_SYSTEM,
              sNodeGuid, string.Empty, null);

            mHierarchyNodes.Add(nodeHash, new Tuple<EntityHandle, List<Guid>>(childEntityHandle, new List<Guid>()));
            // now link "[parentHandle]/[ONE S_ SYSTEM]" hierarchy
            modelBuilder.EntityBuilder.AddHierarchyNode(parentHandle, childEntityHandle, HierarchyType.PartOf);
          }

          // The element list prevents a second Controls link when the same element reaches the
          // same system again.
          if (!mHierarchyNodes[nodeHash].Item2.Contains(elementGuid))
          {
            mHierarchyNodes[nodeHash].Item2.Add(elementGuid);
            // link "[AHU]/[ONE SYSTEM TO BELOG TO SYSTEM]" hierarchy
            modelBuilder.EntityBuilder.AddHierarchyNode(mHierarchyNodes[nodeHash].Item1, parEntityHandle, HierarchyType.Controls);
          }
        }
      }
      catch (Exception ex)
      {
        TranslationManager.Logger().LogException($"Error in HierarchyBuilder_Systems.Process  ElementID : {element.Id} , ElementGuid : {elementGuid} Error : {ex}");
      }
    }

    /// <summary>
    /// Two independent passes, each with its own error handling, so a failure on the MEP parameter
    /// still lets the electrical one run.
    /// </summary>
    public override void Process(Element element, Guid elementGuid, EntityHandle parEntityHandle)
    {
      Process(element, elementGuid, parEntityHandle, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, SystemRootEntityHandle_Mep );  // MEP systems stored here
      Process(element, elementGuid, parEntityHandle, BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM, SystemRootEntityHandle_Electrical);  // electrical stored here

    }
    #endregion
  }
}
