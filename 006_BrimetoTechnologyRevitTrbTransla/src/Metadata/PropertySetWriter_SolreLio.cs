using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Technology.SolreLio.Collections;
using Brimeto.Technology.SolreLio.Components.Properties;
using Brimeto.Technology.SolreLio.Geometry;
using WelleVia.Utils;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{

    class PropertySetWriter_SolreLio : PropertySetWriter
    {

        public PropertySetWriter_SolreLio(Exporter parExporter ) : base(parExporter)
        {
            OutputFileName = "";
            PropertyWriter = new PropertyWriter_SolreLio( parExporter, this );
        }        
        
        //-------------------------------------------------------------------------------------------------
        internal override void AddPropertySet(propset pset)
        {

            if (pset == null)
            {
                Core.TranslationManager.Logger().LogError("PropertySetWriter_SolreLio::AddPropertySet: null pset parameter!!!");
            }
            else
            {
                string psetHashValue = pset.HashValue;

#if DEBUG
                Core.TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug3, $"PropertySetWriter.AddPropertySet : Pset ID : {pset.id} , PsetHASH : {psetHashValue}");
#endif
                if (!PSetHashElemDict.ContainsKey(psetHashValue))
                {
#if DEBUG
                    Core.TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug3, $"PropertySetWriter.AddPropertySet : Pset not found in the cache, adding...");
#endif
                    IPropertySetBuilder psetBuilder = (ExporterObject as Exporter_SolreLio).ModelBuilder.PropertiesBuilder.CreatePropertySetBuilder(pset.propertyset_display_name);
                    PSetHashElemDict[psetHashValue] = new(psetBuilder, pset.Rank, new List<string>(), new List<propset>());
                    // storing the first pset for reference only, not being changed afterwards
                    PSetHashElemDict[psetHashValue].Item4.Add(pset);
                }

                PSetHashElemDict[psetHashValue].Item3.Add(pset.source_id);

            }
        }

        //-------------------------------------------------------------------------------------------------
        public IPropertySetBuilder FindPSetBuilder(propset pset)
        {
            if (pset == null)
            {
                Core.TranslationManager.Logger().LogError("PropertySetWriter_SolreLio::FindPSetBuilder: null pset parameter!!!");
                return null;
            }

            string psetHashValue = pset.HashValue;

#if DEBUG
            Core.TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug3, $"PropertySetWriter.FindPSetBuilder : Pset ID : {pset.id} , PsetHASH : {psetHashValue}");
#endif
            if (PSetHashElemDict.ContainsKey(psetHashValue))
            {
                #region DEBUG_OUT
#if DEBUG
                Core.TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug3, $"PropertySetWriter.FindPSetBuilder : Found.");
#endif
                #endregion
                return PSetHashElemDict[psetHashValue].Item1;
            }
            return null;
        }

        //-------------------------------------------------------------------------------------------------
        ~PropertySetWriter_SolreLio()
        {
            // Property sets are exported only by an explicit SavePropertySet call, never from the finalizer thread.
            Debug.WriteLineIf(PSetHashElemDict.Count > 0, "PropertySetWriter_SolreLio finalized with unsaved property sets.");
        }

        //-------------------------------------------------------------------------------------------------
        public override void SavePropertySet()
        {
            foreach(var pset in PSetHashElemDict.OrderBy(k => k.Value.Item2.ToString("D5") + k.Value.Item4[0].propertyset_display_name.ToUpperInvariant()))
            {
                Debug.Assert(pset.Value.Item3.Any());
                List<EntityHandle> elemsForProperty = new List<EntityHandle>();

#if DEBUG
                Core.TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug3, $"PropertySetWriter.SavePropertySet : Pset ID : {pset.Value.Item4[0].id} ,Name : {pset.Value.Item4[0].propertyset_display_name} PsetHASH : {pset.Value.Item4[0].HashValue}");
                Core.TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.Debug3, $"                                    elem count     : {pset.Value.Item3.Count}");
#endif

                foreach (var kvp in pset.Value.Item4[0].Properties)
                {
                    PropertyWriter.AddProperty(kvp.Value);
                }

                PropertySetHandle psh = pset.Value.Item1.Build();

                foreach (string elem in pset.Value.Item3)
                {
                    EntityHandle eh = (ExporterObject as Exporter_SolreLio).FindEntityHandle(elem);

                    if (eh != null)
                    {
                        elemsForProperty.Add(eh);
                    }

                }
                (ExporterObject as Exporter_SolreLio).ModelBuilder.PropertiesBuilder.Bind(psh, elemsForProperty);

            }
            PSetHashElemDict.Clear();
        }
                
        //-------------------------------------------------------------------------------------------------
        protected PropertyWriter_SolreLio PropertyWriter = null;
        Dictionary<string, Tuple<IPropertySetBuilder, int, List<string>, List<propset>>> PSetHashElemDict = new Dictionary<string, Tuple<IPropertySetBuilder, int, List<string>, List<propset>>>();
    }

}
