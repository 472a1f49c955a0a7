using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Brimeto.Technology.ModelViewerCore.InteropDx.Native;
using Brimeto.Technology.ModelViewerCore.Data;
using RenderInterface;
using std;


namespace Brimeto.Technology.ModelViewerCore.InteropDx
{
    /// <summary>
    /// The other half of ViewInterop: the members the first half calls. The geometry, texture and
    /// camera work happens in the native renderer, which is not here (stubs/ModelViewerCore.Native),
    /// so those steps throw; the managed bookkeeping around them is kept.
    /// </summary>
    public unsafe partial class ViewInterop
    {
        /// <summary>
        /// One job for the worker: removing drawables, loading queued objects, or loading what the
        /// camera sees. Each constructor fills the fields its job uses.
        /// </summary>
        private class WorkerParameters
        {
            public IRenderEngine* Engine;
            public List<UInt32> Remove;
            public List<KeyValuePair<ReferenceFileSolreLio, SolreLioProperties>> SolrelioFiles;
            public List<ReferenceObject> Load;
            public ViewCamera* ViewCamera;
            public bool GenerateAdjacentIndicies;

            public WorkerParameters(IRenderEngine* engine, List<UInt32> remove)
            {
                Engine = engine;
                Remove = remove;
            }

            public WorkerParameters(IRenderEngine* engine, List<KeyValuePair<ReferenceFileSolreLio, SolreLioProperties>> solrelioFiles, List<ReferenceObject> load, bool generateAdjacentIndicies)
            {
                Engine = engine;
                SolrelioFiles = solrelioFiles;
                Load = load;
                GenerateAdjacentIndicies = generateAdjacentIndicies;
            }

            public WorkerParameters(IRenderEngine* engine, List<KeyValuePair<ReferenceFileSolreLio, SolreLioProperties>> solrelioFiles, ViewCamera* viewCamera, bool generateAdjacentIndicies)
            {
                Engine = engine;
                SolrelioFiles = solrelioFiles;
                ViewCamera = viewCamera;
                GenerateAdjacentIndicies = generateAdjacentIndicies;
            }
        }

        private static class Worker
        {
            /// <summary>
            /// Runs one job with its WorkerParameters as the argument; the job itself is native.
            /// </summary>
            public static void Execute(object sender, DoWorkEventArgs e)
            {
                throw NativeStandIn.Missing();
            }
        }

        /// <summary>
        /// Reports the finished job to WorkerUpdated, which schedules the next one.
        /// </summary>
        private void WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            m_BackgroundWorkerUpdate = true;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Queues the IDs held in the native vector for removal. The vector holds its first and
        /// last element addresses in its first two words, 4 bytes an ID.
        /// </summary>
        private void AddRemoved(bw* remove)
        {
            if (m_Remove == null)
            {
                m_Remove = new List<UInt32>();
            }
            long count = (*((long*)remove + 1) - *(long*)remove) / 4L;
            for (long i = 0; i < count; ++i)
            {
                m_Remove.Add(*Module1.GetBwUIntAt(remove, (ulong)i));
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Marks a loaded file as not fully loaded, so the next camera-driven job rebuilds it. A
        /// file that is not loaded is ignored.
        /// </summary>
        public void Update(ReferenceFileSolreLio solrelioFile)
        {
            SolreLioProperties solrelioProperties = null;
            if (m_SolrelioFiles.TryGetValue(solrelioFile, out solrelioProperties))
            {
                solrelioProperties.SetAllLoaded(false);
                SetReload();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Keeps the camera and view size. Without an engine there is no view camera to request.
        /// </summary>
        public void LoadCamera(Camera camera, int width, int height)
        {
            m_Camera = camera;
            m_Width = width;
            m_Height = height;
            if (m_pEngine == null)
            {
                return;
            }
            throw NativeStandIn.Missing();
        }

        public void InsertTexture(uint textureID, Bitmap image)
        {
            throw NativeStandIn.Missing();
        }

        public void InsertGraphics(List<MarkupLine3D> markups, double scale)
        {
            throw NativeStandIn.Missing();
        }

        /// <summary>
        /// Records the state of each object and reports whether any of them changed.
        /// </summary>
        private bool StoreState(int state, List<ReferenceObject> referenceObjects)
        {
            if (m_States == null)
            {
                m_States = new Dictionary<ReferenceObject, int>();
            }
            bool changed = false;
            foreach (var referenceObject in referenceObjects)
            {
                int previous;
                if (!m_States.TryGetValue(referenceObject, out previous) || previous != state)
                {
                    m_States[referenceObject] = state;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Applies the state's two alpha values to the objects' drawables in the renderer.
        /// </summary>
        private void SetStateChange(int state, List<ReferenceObject> referenceObjects, double alpha, double edgeAlpha)
        {
            throw NativeStandIn.Missing();
        }

        /// <summary>
        /// Frees the native view camera and graphics and drops the worker. Nulling each pointer
        /// makes a second call do nothing.
        /// </summary>
        private void GlobalStaticCleanUp()
        {
            if (m_pViewCamera != null)
            {
                Module1.DestroyViewCamera(m_pViewCamera, 1U);
                m_pViewCamera = null;
            }
            if (m_pSolreLioGraphics != null)
            {
                Module1.DestroyGraphicsManager(m_pSolreLioGraphics, 1U);
                m_pSolreLioGraphics = null;
            }
            if (m_BackgroundWorker != null)
            {
                m_BackgroundWorker.Dispose();
                m_BackgroundWorker = null;
            }
            m_IsInitialized = false;
        }

        private Dictionary<ReferenceObject, int> m_States;
    }
}
