// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001 and 009); not the library itself.
namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>One drawable object of a loaded reference file: the geometry instances of one entity.</summary>
    public class ReferenceObject
    {
        internal ReferenceObject(uint entityIndex, IReadOnlyList<uint> geometryInstances)
        {
            EntityIndex = entityIndex;
            GeometryInstances = geometryInstances;
        }

        internal uint EntityIndex { get; }

        internal IReadOnlyList<uint> GeometryInstances { get; }
    }
}
