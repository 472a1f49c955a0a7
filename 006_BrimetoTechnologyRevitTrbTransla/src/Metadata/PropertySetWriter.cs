/*
 * Abstract base holding the exporter and an output file name for property set output. Init and
 * AddPropertySet do nothing unless overridden, while SavePropertySet must be implemented.
 */
using Brimeto.Technology.RevitTrbTranslator.Exporters;


namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{
  internal abstract class PropertySetWriter
  {
    public string OutputFileName { get; protected set; }
    
    public Exporter ExporterObject { get; private set; }

    protected PropertySetWriter(Exporter parExporter)
    {
      ExporterObject = parExporter;
    }

    public virtual void Init()
    {}

    public abstract void SavePropertySet();

    internal virtual void AddPropertySet(propset pset)
    {}
  }
}
