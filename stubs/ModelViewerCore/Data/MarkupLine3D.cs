// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001); not the library itself.
namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>A 3D markup line drawn over the model.</summary>
    public class MarkupLine3D
    {
    }
}
