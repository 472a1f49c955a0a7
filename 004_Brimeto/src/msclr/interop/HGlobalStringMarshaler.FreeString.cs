using System;
using System.Runtime.InteropServices;

#nullable disable
namespace msclr.interop
{
    internal partial class HGlobalStringMarshaler
    {
        /// <summary>
        /// Frees the unmanaged copy made by the constructor.
        /// </summary>
        private void FreeString()
        {
            Marshal.FreeHGlobal(_ip);
            GC.KeepAlive((object)this);
        }
    }
}
