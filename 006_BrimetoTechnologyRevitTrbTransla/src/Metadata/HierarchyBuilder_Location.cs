/*
 * Builds the spatial tree for the export and files each element under the storey of its Revit
 * level. The constructor creates, in this order, a spatial root, a project, a site and a building
 * node, each beneath the one before. It then adds one storey per supplied level plus an undefined
 * storey, recording each storey handle by level id. Process links an element's entity under the
 * handle for its LevelId, so every level an element can reference must have been passed to the
 * constructor.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Types;
using TC4RResources = WelleVia.Localizations.Resources;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    internal class HierarchyBuilder_Location : HierarchyBuilder
    {
        public Document RevitDoc { get; protected set; }

        /// <summary>
        /// Storey handles by level ElementId; ElementId.InvalidElementId maps to the undefined
        /// storey so that elements without a level still find a parent.
        /// </summary>
        protected Dictionary<ElementId, EntityHandle> mLevelHandleDict = new Dictionary<ElementId, EntityHandle>();
        protected HierarchyBuilder_Location() { }
        protected EntityHandle SpatialBuildingEntityHandle;

        public HierarchyBuilder_Location(Document parRevitDoc, IOrderedEnumerable<Level> ordereledLevels, Exporter_SolreLio parExporter) : base(parExporter)
        {

            SolreLioModelBuilder bim = ExporterObject.ModelBuilder;
            RevitDoc = parRevitDoc;

            #region Hierarchy build

            // Each fixed node gets a constant GUID string, whereas a storey's GUID is derived from
            // its level's UniqueId.
            EntityHandle SpatialStructureEntityHandle = ExporterObject.CreateSolreLioEntity(TC4RResources.Strings.STR_HIERARCHY_NODE_SPATIAL, IFC_GROUP, "AB991810-9E24-4908-B301-C8FF43CF0D7E");

            ProjectInfo projInfo = parRevitDoc.ProjectInformation;

            string projName = TranslationManager.GetParameterAsString(projInfo, BuiltInParameter.PROJECT_NAME, TC4RResources.Strings.STR_NODE_UNNAMED);
            string projNumber = TranslationManager.GetParameterAsString(projInfo, BuiltInParameter.PROJECT_NUMBER, TC4RResources.Strings.STR_NODE_UNNAMED);

            // The project number is the first format argument and the name the second; each falls
            // back to the unnamed string when the parameter yields nothing.
            string projNameString = String.Format(TC4RResources.Strings.STR_HIERARCHY_NODE_PROJECT_FORMAT, projNumber, projName);

            EntityHandle ProjectEntityHandle = ExporterObject.CreateSolreLioEntity(projNameString, IFC_PROJECT, "ABE3809C-EA66-42A3-8FE3-464BF6578E2B");
            bim.EntityBuilder.AddHierarchyNode(SpatialStructureEntityHandle, ProjectEntityHandle, SolreLio.HierarchyType.Spatial);


            string siteNameStr = parRevitDoc.SiteLocation.PlaceName;

            // A null or empty place name is replaced, so the site label always has a name part.
            if(string.IsNullOrEmpty(siteNameStr))
                siteNameStr = TC4RResources.Strings.STR_NODE_UNNAMED;

            string siteName = String.Format(TC4RResources.Strings.STR_HIERARCHY_NODE_SITE_FORMAT, siteNameStr);


            EntityHandle siteEntityHandle = ExporterObject.CreateSolreLioEntity(siteName, IFC_SITE, "C6D3F725-ED3F-4CD7-9B13-6E2699E29DFE");
            bim.EntityBuilder.AddHierarchyNode(ProjectEntityHandle, siteEntityHandle, SolreLio.HierarchyType.Spatial);

            string buildingName = TranslationManager.GetParameterAsString(projInfo, BuiltInParameter.PROJECT_BUILDING_NAME, TC4RResources.Strings.STR_NODE_UNDEFINED);
            string buildingNameStr = String.Format(TC4RResources.Strings.STR_HIERARCHY_NODE_BLDG_FORMAT, buildingName);

            SpatialBuildingEntityHandle = ExporterObject.CreateSolreLioEntity(buildingNameStr, IFC_BLDG, "A9CFB1C7-A9A9-4C43-A466-0F4E182462CE");
            bim.EntityBuilder.AddHierarchyNode(siteEntityHandle, SpatialBuildingEntityHandle, SolreLio.HierarchyType.Spatial);


            // Storeys are created and attached in the order in which the caller sorted the levels.
            foreach (Level lvl in ordereledLevels)
            {
                EntityHandle lvlEntityHandle = ExporterObject.CreateSolreLioEntity(lvl.Name, IFC_BLDGSTOREY, GTCTranslator.GetGuidFromUniqueId(lvl.UniqueId).ToString());
                bim.EntityBuilder.AddHierarchyNode(SpatialBuildingEntityHandle, lvlEntityHandle, SolreLio.HierarchyType.Spatial);

                // Indexer assignment, so a repeated level id would replace the earlier handle
                // rather than throw.
                mLevelHandleDict[lvl.Id] = lvlEntityHandle;
            }

            // Undefined level for having categories with nolevel assigned
            EntityHandle undefinedLevelHandle = ExporterObject.CreateSolreLioEntity(TC4RResources.Strings.STR_NODE_UNDEFINED, IFC_BLDGSTOREY, "DD5DC233-8B28-4C94-A0D2-92695AB69D54");
            bim.EntityBuilder.AddHierarchyNode(SpatialBuildingEntityHandle, undefinedLevelHandle, SolreLio.HierarchyType.Spatial);
            mLevelHandleDict[ElementId.InvalidElementId] = undefinedLevelHandle;



            #endregion

        }
     
        public EntityHandle GetLevelHandle(ElementId parLevelId)
        {
            // Throws KeyNotFoundException for a level id that was not passed to the constructor.
            return mLevelHandleDict[parLevelId];
        }
        public override void Process(Element element, Guid elementGuid, EntityHandle parEntityHandle)
        {

            try
            {
                // Element-to-storey links use the Structural hierarchy type, while the tree above
                // uses Spatial; when the level key is missing, the exception is logged below and
                // the element stays unattached.
                ExporterObject.ModelBuilder.EntityBuilder.AddHierarchyNode(GetLevelHandle(element.LevelId),
                                    parEntityHandle, Brimeto.Technology.SolreLio.HierarchyType.Structural);
                
            }
            catch (Exception ex)
            {
                TranslationManager.Logger().LogException($"Error in HierarchyBuilder_Location.Process  ElementID : {element.Id} , ElementGuid : {elementGuid} Error : {ex}");
            }
        }
    }
}
