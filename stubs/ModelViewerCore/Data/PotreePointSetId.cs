// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 001); not the library itself.
namespace Brimeto.Technology.ModelViewerCore.Data
{
    /// <summary>Identifies a Potree point set shown in a view.</summary>
    public class PotreePointSetId
    {
    }
}
