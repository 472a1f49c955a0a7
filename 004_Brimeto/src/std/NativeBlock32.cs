using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable disable
namespace std
{
    /// <summary>
    /// Opaque 32-byte native value; managed code only passes pointers to it.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [UnsafeValueType]
    internal struct NativeBlock32
    {
      private long _storage;

      [SpecialName]
      public static unsafe void CopyAssign(NativeBlock32* A_0, NativeBlock32* A_1)
      {
        // A null destination makes the copy a no-op; the source is not checked.
        if (A_0 == null)
          return;
        NativeMethods.AssignNativeBlock32(A_0, A_1);
      }
    }
}
