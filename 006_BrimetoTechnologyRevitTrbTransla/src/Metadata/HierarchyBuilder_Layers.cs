/*
 * Maps Revit categories to DWG export layer names and hands out layer handles for the model
 * builder. The constructor reads the layer table of a named DWG export setting, creates that
 * setting if the document lacks it, and fills a category-to-layer-name lookup. Process matches an
 * element's category against that lookup and leaves the result in CurrentLayerName. GetLayerHandle
 * adds each distinct layer name to the layer builder once and reuses that handle afterwards.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Types;
using TC4RResources = WelleVia.Localizations.Resources;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    public class HierarchyBuilder_Layers : HierarchyBuilder
    {
        public Document RevitDoc { get; protected set; }

        /// <summary>
        /// Layer handles keyed by layer name, filled lazily by GetLayerHandle.
        /// </summary>
        protected Dictionary<string, Brimeto.Technology.SolreLio.Builder.LayerHandle> mLayerHandleDict = new Dictionary<string, SolreLio.Builder.LayerHandle>();
        public string CurrentLayerName { get; protected set; }

        /// <summary>
        /// Maps the category name, or the category name directly followed by the subcategory name
        /// with no separator, to the DWG layer name; only the public constructor fills it.
        /// </summary>
        Dictionary<string, string> mLayerNameLookupDict = new Dictionary<string, string>();
        protected HierarchyBuilder_Layers() { }
        protected HierarchyBuilder_Layers(Exporter_SolreLio parExporter) : base(parExporter) { }
        public HierarchyBuilder_Layers(Document parRevitDoc, Exporter_SolreLio parExporter) : base(parExporter) {
            try
            {
                ExportDWGSettings dwgExportSettings = Autodesk.Revit.DB.ExportDWGSettings.FindByName(parRevitDoc, TC4RResources.Strings.STR_DWG_EXPORT_OPTIONSNAME);
                if (dwgExportSettings == null)
                {
                    // A SubTransaction can only start inside an open transaction, so this path
                    // expects the caller to have one running; CreateOwnDWGSettings makes the same
                    // setting in a transaction of its own and can be called beforehand.
                    using (SubTransaction st = new SubTransaction(parRevitDoc))
                    {
                        st.Start();
                        dwgExportSettings = Autodesk.Revit.DB.ExportDWGSettings.Create(parRevitDoc, TC4RResources.Strings.STR_DWG_EXPORT_OPTIONSNAME);
                        st.Commit();
                    }
                }
                ExportLayerTable layerTable = dwgExportSettings.GetDWGExportOptions().GetExportLayerTable();
                foreach (KeyValuePair<Autodesk.Revit.DB.ExportLayerKey, Autodesk.Revit.DB.ExportLayerInfo> li in layerTable)
                {
                    // Example: category Walls with subcategory Common Edges gives the key
                    // WallsCommon Edges, and with no subcategory the key is just Walls; Process
                    // builds its key the same way.
                    string lookupKey = string.IsNullOrEmpty(li.Key.SubCategoryName) ? li.Key.CategoryName : li.Key.CategoryName + li.Key.SubCategoryName;
                    // On a duplicate key the first layer name is kept and later ones are only
                    // logged.
                    if (!mLayerNameLookupDict.ContainsKey(lookupKey))
                    {
                        mLayerNameLookupDict.Add(lookupKey, li.Value.LayerName);
                    }
                    else
                    {
                        TranslationManager.Logger().LogError($"HierarchyBuilder_Layers.key error :  {lookupKey} alread exists. {li.Key}");
                    }
                }
            }
            catch( Exception ex)
            {
                // Any failure is logged and the lookup stays as filled so far, so Process falls
                // back to the undefined name for keys it cannot find.
                TranslationManager.Logger().LogException($"HierarchyBuilder_Layers.erarchyBuilder_Layers :  {ex}");
            }
        }
        /// <summary>
        /// Leaves an existing setting of that name unchanged.
        /// </summary>
        public static void CreateOwnDWGSettings(Document parRevitDoc)
        {
            try
            {
                ExportDWGSettings dwgExportSettings = Autodesk.Revit.DB.ExportDWGSettings.FindByName(parRevitDoc, TC4RResources.Strings.STR_DWG_EXPORT_OPTIONSNAME);
                if(dwgExportSettings == null)
                {
                    using (Transaction t = new Transaction(parRevitDoc))
                    {
                        t.Start(WelleVia.Localizations.Resources.Strings.STR_TRANS_CREATE_DWG_EXPORTOPS);
                        dwgExportSettings = Autodesk.Revit.DB.ExportDWGSettings.Create(parRevitDoc, TC4RResources.Strings.STR_DWG_EXPORT_OPTIONSNAME);
                        t.Commit();
                    }
                }
            }
            catch(Exception ex)
            {
                TranslationManager.Logger().LogException($"HierarchyBuilder_Layers.erarchyBuilder_Layers :  {ex}");
            }
        }
        public Brimeto.Technology.SolreLio.Builder.LayerHandle GetLayerHandle(string parLayerName)
        {

            // A repeated name returns the handle from its first call.
            if (!mLayerHandleDict.ContainsKey(parLayerName))
            {
                mLayerHandleDict[parLayerName] = ExporterObject.ModelBuilder.GeometryBuilder.LayerBuilder.Add(parLayerName);
            }
           
            return mLayerHandleDict[parLayerName];
        }

        public override void Process(Element element, Guid elementGuid, EntityHandle parEntityHandle)
        {

            try
            {
                // A subcategory's key is its parent's name plus its own name, which matches the
                // table keys built in the constructor; a key with no match yields the undefined
                // node name.
                string categoryDictKey = (element.Category.Parent != null) ? element.Category.Parent.Name + element.Category.Name : element.Category.Name;
                string layerName;
                // if layer not found, use default value for layer

                if (!mLayerNameLookupDict.TryGetValue(categoryDictKey,out layerName))
                    CurrentLayerName = WelleVia.Localizations.Resources.Strings.STR_NODE_UNDEFINED;
                else
                    CurrentLayerName = layerName;

               
            }
            catch (Exception ex)
            {
                // If the key cannot be built, for example because the category is null,
                // CurrentLayerName is not updated for this element.
                TranslationManager.Logger().LogException($"Error in HierarchyBuilder_Layers.Process  ElementID : {element.Id} , ElementGuid : {elementGuid} Error : {ex}");
            }
        }
    }

}
