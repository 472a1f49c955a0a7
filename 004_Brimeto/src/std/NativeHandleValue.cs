/*
 * Native C++ value type exposed to managed code; its CopyAssign hook has an empty body.
 */
using System.Runtime.CompilerServices;

#nullable disable
namespace std
{
    [NativeCppClass]
    internal struct NativeHandleValue
    {
        [SpecialName]
        public static unsafe void CopyAssign(NativeHandleValue* destination, NativeHandleValue* source)
        {
        }
    }
}
