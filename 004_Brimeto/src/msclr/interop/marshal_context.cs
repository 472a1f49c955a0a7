/*
 * Collects objects to clean up and disposes them when the context is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#nullable disable
namespace msclr.interop
{
    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Entries that are not IDisposable stay in the list but are skipped during cleanup.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        /// <summary>
        /// Walks from the first entry to the last. An empty list returns at once, and a Dispose
        /// that throws stops the entries after it.
        /// </summary>
        private void CleanUp()
        {
            LinkedList<object>.Enumerator enumerator = this._clean_up_list.GetEnumerator();
            if (!enumerator.MoveNext())
                return;
            do
            {
                IDisposable disposable = enumerator.Current as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            while (enumerator.MoveNext());
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                this.CleanUp();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize((object)this);
        }
    }
}
