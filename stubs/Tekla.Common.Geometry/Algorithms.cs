// Working replacement for the Tekla.Common.Geometry library, written from this project's callers; not the library itself.
namespace Tekla.Common.Geometry.Algorithms
{
    /// <summary>A quantized box tree; the viewer interop only holds and hands it on.</summary>
    public class QuantizedAxisAlignedBox3Tree
    {
    }

    /// <summary>A node of <see cref="QuantizedAxisAlignedBox3Tree"/>; only held and handed on.</summary>
    public class QuantizedAxisAlignedBox3TreeNode
    {
    }
}
