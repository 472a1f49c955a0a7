// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001 and 009); not the library itself.
namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>One drawable object of a loaded reference file: the geometry instances of one entity.</summary>
    public class ReferenceObject
    {
        internal ReferenceObject(IReadOnlyList<uint> geometryInstances)
        {
            GeometryInstances = geometryInstances;
        }

        internal IReadOnlyList<uint> GeometryInstances { get; }
    }
}
