/*
 * Base type with one static flag, set to true and shared by every derived class.
 */
#nullable disable
namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }
}
