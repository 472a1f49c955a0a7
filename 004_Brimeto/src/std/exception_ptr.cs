/*
 * Managed layout of a 16-byte native exception pointer; Destroy forwards its address to the native
 * destroy routine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable disable
namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct exception_ptr
    {
        private long _storage;

        [SpecialName]
        public static unsafe void Destroy(exception_ptr* exceptionPtr)
        {
            NativeMethods.__ExceptionPtrDestroy((void*)exceptionPtr);
        }
    }
}
