using System;
using System.Runtime.InteropServices;

#nullable disable

namespace Brimeto.Technology.ModelViewerCore.Data.Interop
{
    public partial class PotreeLibrary
    {
        /// <summary>
        /// The native view handle is freed on both the dispose and the finalizer path.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.DestroyViewHandle();
        }
    }
}
