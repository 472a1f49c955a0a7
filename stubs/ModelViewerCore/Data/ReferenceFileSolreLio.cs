// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001); not the library itself.
namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>A SolreLio model file loaded into the viewer, with one reference object per entity.</summary>
    public class ReferenceFileSolreLio
    {
        public List<ReferenceObject> ReferenceObjects { get; } = new List<ReferenceObject>();
    }
}
