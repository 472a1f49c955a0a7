// Plain stand-in for the native functions and types that 004 (ModelViewerCore.Data.Interop) names: the Potree
// view handle, the native string storage and the C++ runtime helpers; not the native code itself. In the original
// they are compiled into the mixed-mode image; here they are only declared, under a library name that does not
// exist, so a call throws DllNotFoundException. 004's own std structs are passed as plain pointers.
using System.Runtime.InteropServices;

namespace PotreeManager
{
    public struct ViewHandle { }
}

namespace std
{
    public struct NativeStringStorage { }
    public struct NativeStringHolder { }
    public struct NativeStringHolderStorage { }
}

public static unsafe class NativeMethods
{
    private const string Lib = "ModelViewerCore.Data.Interop.Native (stand-in: not available)";

    [DllImport(Lib)] public static extern void delete(void* pointer, ulong size);
    [DllImport(Lib)] public static extern void free(void* pointer);
    [DllImport(Lib)] public static extern void __ExceptionPtrDestroy(void* exceptionPtr);
    [DllImport(Lib)] public static extern void AssignNativeBlock32(void* destination, void* source);
    [DllImport(Lib)] public static extern void AssignNativeSlot24(void* destination, void* source);
    [DllImport(Lib)] public static extern void DestroyNativeSlot24(void* slot);
    [DllImport(Lib)] public static extern sbyte* GetStorageChars(std.NativeStringStorage* storage);
    [DllImport(Lib)] public static extern char* GetHolderChars(std.NativeStringHolderStorage* storage);
    [DllImport(Lib)] public static extern void ReloadViewHandle(PotreeManager.ViewHandle* handle);
    [DllImport(Lib)] public static extern void SetViewHandleMaximumPointCount(PotreeManager.ViewHandle* handle, int count);
    [DllImport(Lib)] public static extern void SetViewHandleMaximumPointCountExt(PotreeManager.ViewHandle* handle, ulong count);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool IsViewHandleWorkInProgress(PotreeManager.ViewHandle* handle);
}
