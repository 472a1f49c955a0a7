/*
 * Abstract base for property writers. It keeps an output file name and the exporter, and leaves
 * AddProperty and WriteProperties to subclasses.
 */
using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Exporters;


namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
    abstract class PropertyWriter
    {
        //-------------------------------------------------------------------------------------------------
        public PropertyWriter(string propsetOutputFileName, Exporter    parExporter)
        {
            // An empty name is passed by the SolreLio writer.
            OutputFileName = propsetOutputFileName;
            ExporterObject = parExporter;
        }

        //-------------------------------------------------------------------------------------------------
        public string OutputFileName
        {
            // Subclasses may replace the name after construction.
            get; protected set;
        }

        //-------------------------------------------------------------------------------------------------
        public Exporter ExporterObject
        {
            // Assigned only in the constructor.
            get; private set;
        }

        //-------------------------------------------------------------------------------------------------
        public abstract void AddProperty(Property prop);
        
        //-------------------------------------------------------------------------------------------------
        public abstract void WriteProperties();
    }
}
