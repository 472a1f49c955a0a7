/*
 * Copies a managed string into unmanaged memory as null-terminated UTF-16 and writes the pointer
 * to a caller-supplied slot. It keeps the pointer so that Dispose can hand it to FreeString.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace msclr.interop
{
    internal partial class HGlobalStringMarshaler : context_node_base, IDisposable
    {
        private nint _ip;

        public unsafe HGlobalStringMarshaler(char** _to_object, string _from_object)
        {
            // A null string gives a zero pointer, and that zero pointer is also what the caller's
            // slot receives.
            nint val = Marshal.StringToHGlobalUni(_from_object);
            _ip = val;
            *_to_object = (char*)_ip;
            GC.KeepAlive((object)this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.FreeString();
            }
            else
            {
                this.FreeString();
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
