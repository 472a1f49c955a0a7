/*
 * Owns a native byte pointer and releases it with the native free when disposed; both branches of
 * Dispose(bool) reach the same free call, directly or through ReleasePointer.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace msclr.interop
{
    internal class PinnedPointerScope : context_node_base, IDisposable
    {
        /// <summary>
        /// Owned by this object: once Dispose runs, the memory it points to is released.
        /// </summary>
        private unsafe sbyte* _ptr;

        private unsafe void ReleasePointer()
        {
            NativeMethods.free((void*)_ptr);
            GC.KeepAlive((object)this);
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                NativeMethods.free((void*)_ptr);
                GC.KeepAlive((object)this);
            }
            else
            {
                this.ReleasePointer();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize((object)this);
            GC.KeepAlive((object)this);
        }
    }
}
