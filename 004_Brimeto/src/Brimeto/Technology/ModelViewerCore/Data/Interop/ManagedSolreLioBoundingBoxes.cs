/*
 * Holds an array of axis-aligned boxes for callers to read and lets Dispose drop it.
 * GetBoundingBoxes returns the stored array reference itself, so callers share one array, and
 * after Dispose it returns null.
 */
using System;
using System.Runtime.InteropServices;
using Tekla.Common.Geometry;

#nullable disable

namespace Brimeto.Technology.ModelViewerCore.Data.Interop
{
    public class ManagedSolreLioBoundingBoxes : IDisposable
    {
        private AxisAlignedBox3[] _boundingBoxes;

        public ManagedSolreLioBoundingBoxes()
        {
        }

        public AxisAlignedBox3[] GetBoundingBoxes() => this._boundingBoxes;

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._boundingBoxes = (AxisAlignedBox3[])null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize((object)this);
        }
    }
}
