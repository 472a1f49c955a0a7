/*
 * Managed layout of a 24-byte native slot whose copy and destruction run in native code.
 * CopyAssign skips a null destination, Destroy passes the slot straight through, and the nested
 * guard type reserves 40 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable disable
namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct NativeSlot24
    {
        private long _storage;

        [SpecialName]
        public static unsafe void CopyAssign(NativeSlot24* destination, NativeSlot24* source)
        {
            if (destination == null)
                return;
            NativeMethods.AssignNativeSlot24(destination, source);
        }

        [SpecialName]
        public static unsafe void Destroy(NativeSlot24* slot)
        {
            NativeMethods.DestroyNativeSlot24(slot);
        }

        [StructLayout(LayoutKind.Sequential, Size = 40)]
        [NativeCppClass]
        internal struct _Reallocation_guard
        {
            private long _storage;
        }
    }
}
