/*
 * Managed layout of a 32-byte native block. Size reserves the full 32 bytes although only one long
 * field is declared, and CopyAssign ignores a null destination.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable disable
namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [UnsafeValueType]
    internal struct NativeBlock32
    {
      private long _storage;

      [SpecialName]
      public static unsafe void CopyAssign(NativeBlock32* destination, NativeBlock32* source)
      {
        if (destination == null)
          return;
        NativeMethods.AssignNativeBlock32(destination, source);
      }
    }
}
