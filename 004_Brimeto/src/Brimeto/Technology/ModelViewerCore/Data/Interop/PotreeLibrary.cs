/*
 * Drives a native point cloud view through a raw view handle pointer. Setters compare the new
 * value with a cached one and call native code only when it differs, reloading the view
 * afterwards. When the handle is null, no native call is made. Both maximum point count setters
 * share one cache.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable

namespace Brimeto.Technology.ModelViewerCore.Data.Interop
{
    public partial class PotreeLibrary : IDisposable
    {
        /// <summary>
        /// Null when no native view exists; DestroyViewHandle resets it to null.
        /// </summary>
        private unsafe PotreeManager.ViewHandle* m_pPotreeManagerViewHandle;
        private ulong m_maxPointCount;
        private int m_pointSize;

        private unsafe void DestroyViewHandle()
        {
            PotreeManager.ViewHandle* pHandle = this.m_pPotreeManagerViewHandle;
            if (pHandle != null)
            {
                // Releases the handle through the native delete and clears the field, so a second
                // call finds null and does nothing.
                NativeMethods.@delete((void*)pHandle, 8UL);
                this.m_pPotreeManagerViewHandle = null;
            }
        }

        public unsafe void SetPointSize(int pointSize)
        {
            if (this.m_pointSize != pointSize)
            {
                // The size is cached even without a handle; here only a reload of the view is
                // requested.
                this.m_pointSize = pointSize;
                PotreeManager.ViewHandle* pManager = this.m_pPotreeManagerViewHandle;
                if (pManager != null)
                {
                    NativeMethods.ReloadViewHandle(pManager);
                }
            }
            GC.KeepAlive((object)this);
        }

        public void SetMinimumNodeSize(double size)
        {
        }

        public void SetMinimumPointCount(int count)
        {
        }

        public unsafe void SetMaximumPointCount(int count)
        {
            PotreeManager.ViewHandle* pManager = this.m_pPotreeManagerViewHandle;
            // Without a handle the method returns before caching, so sending the same count again
            // once a handle exists still reaches the native view.
            if (pManager == null)
                return;
            ulong num = (ulong)count;
            // Compared as ulong against the cache shared with SetMaximumPointCountExt: setting
            // 1000 through either setter and then 1000 through the other skips the native calls.
            if (num == this.m_maxPointCount)
                return;
            NativeMethods.SetViewHandleMaximumPointCount(pManager, count);
            NativeMethods.ReloadViewHandle(this.m_pPotreeManagerViewHandle);
            this.m_maxPointCount = num;
        }

        public unsafe void SetMaximumPointCountExt(ulong count)
        {
            PotreeManager.ViewHandle* pManager = this.m_pPotreeManagerViewHandle;
            if (pManager == null || count == this.m_maxPointCount)
                return;
            NativeMethods.SetViewHandleMaximumPointCountExt(pManager, count);
            NativeMethods.ReloadViewHandle(this.m_pPotreeManagerViewHandle);
            this.m_maxPointCount = count;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool WorkInProgress()
        {
            PotreeManager.ViewHandle* pHandle = this.m_pPotreeManagerViewHandle;
            // No handle means no native work, so this reports false.
            if (pHandle == null)
                return false;
            bool flag = NativeMethods.IsViewHandleWorkInProgress(pHandle);
            GC.KeepAlive((object)this);
            return flag;
        }

        public unsafe void ReloadCurrentPoints()
        {
            PotreeManager.ViewHandle* pHandle = this.m_pPotreeManagerViewHandle;
            if (pHandle == null)
                return;
            NativeMethods.ReloadViewHandle(pHandle);
            GC.KeepAlive((object)this);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize((object)this);
            GC.KeepAlive((object)this);
        }
    }
}
