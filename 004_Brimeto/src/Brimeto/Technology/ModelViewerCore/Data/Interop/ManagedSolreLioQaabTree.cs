/*
 * Holds a quantized axis-aligned box tree together with its origin, quantization vector and node
 * array, and each getter returns its field as stored. Dispose clears only the tree reference. The
 * origin, quantization and node array keep their values, so GetNodes still returns the same array
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;
using Tekla.Common.Geometry;
using Tekla.Common.Geometry.Algorithms;

#nullable disable

namespace Brimeto.Technology.ModelViewerCore.Data.Interop
{
    public class ManagedSolreLioQaabTree : IDisposable
    {
        private QuantizedAxisAlignedBox3Tree _qaabTree;
        private Vector3 _origin;
        private Vector3 _quantization;
        private QuantizedAxisAlignedBox3TreeNode[] _nodes;

        public ManagedSolreLioQaabTree()
        {
        }

        public QuantizedAxisAlignedBox3Tree GetQaabTree() => this._qaabTree;

        public Vector3 GetOrigin() => this._origin;

        public Vector3 GetQuantization() => this._quantization;

        public QuantizedAxisAlignedBox3TreeNode[] GetNodes() => this._nodes;

        /// <summary>
        /// The disposing flag is marshaled as a one-byte bool; when it is false nothing is cleared.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._qaabTree = (QuantizedAxisAlignedBox3Tree)null;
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
