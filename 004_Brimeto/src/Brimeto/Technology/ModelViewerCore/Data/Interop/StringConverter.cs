/*
 * Turns native string pointers into managed strings through four FromNative overloads. The byte
 * and UTF-16 pointer overloads return an empty string for null or for an immediately terminated
 * string; otherwise they read up to the terminating zero. The other two overloads build the string
 * from what a native helper returns for the storage.
 */
#nullable disable

namespace Brimeto.Technology.ModelViewerCore.Data.Interop
{
    internal struct StringConverter
    {
        public static unsafe string FromNative(std.NativeBlock32* pString)
        {
            return new string(NativeMethods.GetStorageChars((std.NativeStringStorage*)pString));
        }

        public static unsafe string FromNative(sbyte* pString)
        {
            if (pString == null || *pString == 0)
                return string.Empty;
            return new string(pString);
        }

        public static unsafe string FromNative(std.NativeStringHolder* pString)
        {
            return new string(NativeMethods.GetHolderChars((std.NativeStringHolderStorage*)pString));
        }

        public static unsafe string FromNative(char* pString)
        {
            if (pString == null || *pString == '\0')
                return string.Empty;
            return new string(pString);
        }
    }
}
