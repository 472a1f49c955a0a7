/*
 * ViewInterop drives a native render engine through raw pointers, keeping managed tables beside
 * it: loaded files with their properties, reference objects mapped to entity slots, per-state
 * alpha pairs and point-set IDs. Requests to load or remove objects are queued and handed one job
 * at a time to a background worker, or run inline when there is none; WorkerUpdated is polled to
 * start the next queued job. WindowDX holds a Win32 window handle and hands out device contexts
 * from it. EnumeratorHelper exposes a file's reference objects as a delegate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Tekla.Common.Geometry;
using Brimeto.Technology.ModelViewerCore.InteropDx.Native;
using Brimeto.Technology.ModelViewerCore.Data;
using RenderInterface;
using std;


namespace Brimeto.Technology.ModelViewerCore.InteropDx
{    
    public unsafe partial class ViewInterop : IDisposable
    {
        /// <summary>
        /// Sets up the managed tables only. The native engine, view and ID generator stay null and
        /// IsInitialized stays false, so each member runs up to its first native call.
        /// </summary>
        public ViewInterop()
        {
            m_SolrelioFiles = new Dictionary<ReferenceFileSolreLio, SolreLioProperties>();
            m_StateAlphas = new Dictionary<int, Tuple<double, double>>();
            m_DrawableMapping = new Dictionary<ReferenceObject, ReferenceObjectInfo>();
            m_PointsetMap = new Dictionary<PotreePointSetId, UInt32>();
            // m_Load and m_Remove stay null: StartWorker reads a null list as nothing queued.
        }

        public bool IsInitialized { get { return m_IsInitialized; } }    
        public Angle EdgeInterpolationAngleLimit
        {
            // Clamps the limit to 0–45 degrees, so 60 is stored as 45 and -5 as 0. Every loaded
            // file is then updated, the stored camera and size are reapplied, and a worker job is
            // requested.
            set
            {                
                // The check is against the stored value, which is already clamped, so an unchanged
                // setting skips the reload work.
                if (value.Equals(m_EdgeInterpolationAngleLimit))
                {
                    // Keeps this instance reachable up to here, so it cannot be finalized while
                    // its native pointers are still in use within the call; the same call recurs
                    // throughout the class.
                    GC.KeepAlive(this);
                    return;
                }

                if (value.Degrees < 0.0)
                {
                    m_EdgeInterpolationAngleLimit = Angle.FromDegrees(0.0);
                }
                else if (value.Degrees > 45.0)
                {
                    m_EdgeInterpolationAngleLimit = Angle.FromDegrees(45.0);
                }                
                else
                {
                    m_EdgeInterpolationAngleLimit = value;
                }

                foreach (var kp in m_SolrelioFiles)
                {                    
                    Update(kp.Key);
                }
                LoadCamera(m_Camera, m_Width, m_Height);
                StartWorker();


            }

            get { return m_EdgeInterpolationAngleLimit; }

        }

        /// <summary>
        /// Links a reference object to the file it came from and to the index of its entity in that
        /// file's entity-property table, as read by GetIdentifiersNative.
        /// </summary>
        class ReferenceObjectInfo
        {
            public ReferenceFileSolreLio SolreLioFile;
            public uint EntityIndex;

            public ReferenceObjectInfo(ReferenceFileSolreLio solrelioFile, uint entityIndex)
            {
                SolreLioFile = solrelioFile;
                EntityIndex = entityIndex;
            }
        }

        public enum Compass
        {
            None,
            XYZ,
            YXZ
        };
        public enum DrawableType
        {
            TriMesh,
            Cylinder,
            Graphic,
        };
        /// <summary>
        /// The non-zero values are single bits, so they combine: Visible | Clipable is 0x0003.
        /// </summary>
        public enum PresentationFlags
        {
            Empty = 0x0000,
            Visible = 0x0001,
            Clipable = 0x0002,
            Glowing = 0x0004,
        };
        public enum VisualObjectTypes
        {
            None = 0x00,
            Potree = 0x20,
            SDE = 0x40,
        }

        /// <summary>
        /// Without a BackgroundWorker the job runs inline on the calling thread, and the completion
        /// handler gets its result as a job that was not cancelled. With one, RunWorkerAsync would
        /// throw if the worker were already busy, which is why StartWorker() checks IsWorkerBusy
        /// first.
        /// </summary>
        private void StartWorker(WorkerParameters parameters)
        {
            if (m_BackgroundWorker == null)
            {
                DoWorkEventArgs e = new DoWorkEventArgs(parameters);
                Worker.Execute(null, e);
                WorkCompleted(null, new RunWorkerCompletedEventArgs(e.Result, null, false));                
                GC.KeepAlive(this);
                return;
            }
            m_BackgroundWorker.RunWorkerAsync(parameters);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Queues the native removal list through AddRemoved, then tries to start a job;
        /// StartWorker() sends removals ahead of loads.
        /// </summary>
        private void StartWorker(bw* remove)
        {            
            AddRemoved(remove);
            StartWorker();

        }
        /// <summary>
        /// The first batch is copied into a new list, so the caller's list is never held. Later
        /// batches are appended: queuing [a, b] while the worker is busy and then [c] sends [a, b,
        /// c] as one job.
        /// </summary>
        private void StartWorker(List<ReferenceObject> referenceObjects)
        {
            if (referenceObjects.Count == 0)
            {
                GC.KeepAlive(this);
                return;
            }

            if (m_Load == null)
            {
                m_Load = new List<ReferenceObject>(referenceObjects);
            }
            else
            {
                m_Load.AddRange(referenceObjects);
            }
            StartWorker();
        }

        /// <summary>
        /// Starts at most one job per call, in priority order: removals, then queued loads, then
        /// loading the parts of files not yet fully loaded for the pending view camera. Anything
        /// left waits until the next call, usually from WorkerUpdated. Nothing starts without an
        /// engine or while the worker is busy.
        /// </summary>
        private void StartWorker()
        {            
            if (m_pEngine == null)
            {
                return;
            }

            if(IsWorkerBusy())
            {
                return;
            }

            if (m_Remove != null)
            {
                StartWorker(new WorkerParameters(m_pEngine, m_Remove));
                m_Remove = null;
                return;
            }

            // With no files loaded, queued loads stay in m_Load until a file is added.
            if (m_SolrelioFiles.Count == 0)
            {
                return;
            }




            if (m_Load != null)
            {
                // The worker gets a snapshot of the file table, so later edits to m_SolrelioFiles
                // do not affect a running job.
                var solrelioFiles = new List<KeyValuePair<ReferenceFileSolreLio, SolreLioProperties> >(m_SolrelioFiles);
                StartWorker(new WorkerParameters(m_pEngine, solrelioFiles, m_Load, m_GenerateAdjacentIndicies));
                m_Load = null;
                return;
            }

            if (m_pViewCamera == null)
            {
                return;
            }

            {
                var list = new List<KeyValuePair<ReferenceFileSolreLio, SolreLioProperties>>();
                foreach (var kp in m_SolrelioFiles)
                {
                    if (!kp.Value.IsAllLoaded())
                    {
                        list.Add(kp);
                    }
                }

                if (list.Count > 0)
                {
                    StartWorker(new WorkerParameters(m_pEngine, list, m_pViewCamera, m_GenerateAdjacentIndicies));
                }
            }
            // The pending camera is used only once; it is cleared even when every file was already
            // fully loaded.
            m_pViewCamera = null;
        }

        /// <summary>
        /// With no BackgroundWorker, jobs run inline, so the worker is never reported busy.
        /// </summary>
        private bool IsWorkerBusy()
        {
            if (m_BackgroundWorker == null)
            {
                return false;
            }
            bool busy = m_BackgroundWorker.IsBusy;
            GC.KeepAlive(this);
            return busy;
        }

        /// <summary>
        /// Locks on the BackgroundWorker object itself. With no worker this is a no-op, and
        /// TryEnterWorkerLock then returns true. Each successful enter must be paired with
        /// ExitWorkerLock on the same thread, since Monitor.Exit throws when the thread does not
        /// hold the lock.
        /// </summary>
        private void EnterWorkerLock()
        {
            if (m_BackgroundWorker != null)
            {
                Monitor.Enter(m_BackgroundWorker);
            }
            GC.KeepAlive(this);
        }

        private bool TryEnterWorkerLock()
        {
            if (m_BackgroundWorker != null && !Monitor.TryEnter(m_BackgroundWorker))
            {
                GC.KeepAlive(this);
                return false;
            }
            return true;
        }

        private void ExitWorkerLock()
        {
            if (m_BackgroundWorker != null)
            {
                Monitor.Exit(m_BackgroundWorker);
            }
            GC.KeepAlive(this);
        }

        private void SetReload()
        {
            m_Reload = true;
        }

        /// <summary>
        /// All three output vectors are resized to the request count. Objects that are not mapped,
        /// or whose file is no longer loaded, leave their slot as the resize left it.
        /// </summary>
        private unsafe void GetIdentifiersNative(List<ReferenceObject> referenceObjects, bw* trimeshIDs, bw* cylinderIDs, bw* graphicIDS)
        {                        
            ReferenceObjectInfo referenceObjectInfo = null;
            SolreLioProperties solrelioProperties = null;

            var count = (ulong)referenceObjects.Count;
            trimeshIDs->resize(count);
            cylinderIDs->resize(count);
            graphicIDS->resize(count);
            long index = -1;

            foreach (var referenceObject in referenceObjects)
            {
                index++;
                referenceObjectInfo = null;
                if (m_DrawableMapping.TryGetValue(referenceObject, out referenceObjectInfo))
                {
                    solrelioProperties = null;
                    if (m_SolrelioFiles.TryGetValue(referenceObjectInfo.SolreLioFile, out solrelioProperties))
                    {
                        // GetEntityProperties points at a location holding the base address of the
                        // entity array. That address is read as a long and offset by whole
                        // records: EntityIndex 3 gives base + 3 * sizeof(EntityProperties).
                        var entityProperty = (EntityProperties*)(*(long*)solrelioProperties.GetEntityProperties() + (long)(referenceObjectInfo.EntityIndex * sizeof(EntityProperties)));
                        // Each ID is written at the position of its object in the requested list.
                        trimeshIDs->set(index, entityProperty->TrimeshID);
                        cylinderIDs->set(index, entityProperty->CylinderID);
                        graphicIDS->set(index, entityProperty->GraphicsID);
                    }
                }
            }
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// A new native ID is generated on every call, even for a reference that is already mapped.
        /// A duplicate reference keeps its first file and index.
        /// </summary>
        private unsafe uint AddDrawable(ReferenceFileSolreLio solrelioFile, uint entityIndex)
        {
            var id = m_pIDGenerator->GenerateIDNative();
            var reference = solrelioFile.ReferenceObjects[(int)entityIndex];
            if (m_DrawableMapping.ContainsKey(reference))
            {
                GC.KeepAlive(this);
                return id;
            }
            var info = new ReferenceObjectInfo(solrelioFile, entityIndex);
            m_DrawableMapping.Add(reference, info);
            GC.KeepAlive(this);
            return id;
        }

        /// <summary>
        /// A state with no stored pair gets (1.0, 1.0); the default is returned without being added
        /// to the table.
        /// </summary>
        private Tuple<double, double> GetStateAlpha(int state)
        {
            Tuple<double, double> value = null;
            if (m_StateAlphas.TryGetValue(state, out value))
            {
                GC.KeepAlive(this);
                return value;
            }

            var tuple = Tuple.Create(1.0, 1.0);
            GC.KeepAlive(this);
            return tuple;
        }
        
      
        /// <summary>
        /// Requires the native ID generator, which the constructor leaves null, so it can only be
        /// used after native initialization.
        /// </summary>
        public uint GenerateID()
        {            
            var id = m_pIDGenerator->GenerateIDNative();
            GC.KeepAlive(this);
            return id;
        }

        
        /// <summary>
        /// The ID is generated first and passed to the overload, so the caller can refer to the
        /// texture by the returned ID.
        /// </summary>
        public uint InsertTexture(Bitmap image)
        {            
            var id = m_pIDGenerator->GenerateIDNative();
            GC.KeepAlive(this);            
            InsertTexture(id, image);
            return id;
        }

        /// <summary>
        /// Returns null until the native engine has been created.
        /// </summary>
        public IRenderEngine* GetNative()
        {
            return m_pEngine;
        }
        /// <summary>
        /// Returns false when no job completion has been flagged. Otherwise it tries to start the
        /// next queued job, clears the flag, and reports true unless the view has been purged.
        /// </summary>
        public bool WorkerUpdated()
        {
            if (!m_BackgroundWorkerUpdate)
            {
                return false;
            }
            StartWorker();            
            m_BackgroundWorkerUpdate = false;
            return !m_Purged;
        }
        
        public void StateChange(int state, List<ReferenceObject> referenceObjects)
        {
            if (referenceObjects.Count == 0)
            {
                GC.KeepAlive(this);
                return;
            }

            // When StoreState returns true, the purged flag is cleared and a reload is marked. The
            // state's alpha pair is applied in either case.
            if (StoreState(state, referenceObjects))
            {            
                m_Purged = false;                            
                m_Reload = true;
            }
            
            Tuple<double, double> stateAlpha = GetStateAlpha(state);
            SetStateChange(state, referenceObjects, stateAlpha.Item1, stateAlpha.Item2);
           
            GC.KeepAlive(this);
        }

        public void InsertGraphics(List<MarkupLine3D> markups)
        {
            InsertGraphics(markups, 1000.0);
        }

        /// <summary>
        /// Only stores the value; nothing is redrawn here.
        /// </summary>
        public void SetPointSize(int pointSize)
        {
            m_PointSize = pointSize;
        }

        private Dictionary<ReferenceObject, ReferenceObjectInfo> m_DrawableMapping;
        private Dictionary<PotreePointSetId, UInt32> m_PointsetMap;
        private Dictionary<int, Tuple<double, double>> m_StateAlphas;
        private Bitmap m_Background;
        private string m_Settings;
        private Lighting m_Lighting;
        /// <summary>
        /// Pending loads and removals; null means nothing is queued, and StartWorker sets each back
        /// to null once it has been handed to a job.
        /// </summary>
        private List<ReferenceObject> m_Load;
        private List<UInt32> m_Remove;
        private Camera m_Camera;
        private int m_Width;
        private int m_Height;
        private Dictionary<ReferenceFileSolreLio, SolreLioProperties> m_SolrelioFiles;
        private BackgroundWorker m_BackgroundWorker;
        private bool m_BackgroundWorkerUpdate;        
        private bool m_Purged;
        private bool m_Reload;
        /// <summary>
        /// Camera waiting for a load pass; StartWorker consumes it and sets it back to null.
        /// </summary>
        private ViewCamera* m_pViewCamera;        
        private IRenderEngine* m_pEngine;
        private IRenderView* m_pView;
        private DebugOptions m_DebugOptions;
        private ObjectManipulator* m_pObjectManipulator;
        private GraphicsManager* m_pSolreLioGraphics;        
        private HDC__* m_HDC;        
        private bool m_IsInitialized;
        private int m_MainThreadId;
        private bw* m_pLineStyles;
        private IDGenerator* m_pIDGenerator;
        private bool m_GenerateAdjacentIndicies;
        private int m_PointSize;
        private Angle m_EdgeInterpolationAngleLimit;

        /// <summary>
        /// Runs GlobalStaticCleanUp whether or not disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            GlobalStaticCleanUp();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
    public unsafe class WindowDX : IDisposable
    {
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern HDC__* NativeGetDC(HWND__* hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int NativeReleaseDC(HWND__* hWnd, HDC__* hDC);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        private static extern int NativeDestroyWindow(HWND__* hWnd);

        public  WindowDX()
        {
            m_hDC = null;
            m_hWnd = null;
            m_ParentHwnd = null;
        }
        /// <summary>
        /// HandleRef pairs the handle with this wrapper, so the wrapper stays reachable for the
        /// duration of a platform call that takes it.
        /// </summary>
        public HandleRef GetWindowRefHandle()
        {
            HandleRef value = new HandleRef((object)this, (IntPtr)m_hWnd);
            HandleRef result = value;
            GC.KeepAlive(this);
            return result;
        }
        public HWND__* GetHwnd()
        {
            return m_hWnd;
        }

        /// <summary>
        /// Each DC obtained here must be handed back through ReleaseDC. While m_hWnd is still null,
        /// Win32 GetDC returns the DC of the whole screen.
        /// </summary>
        public HDC__* GetDC()
        {
            HDC__* dC = NativeGetDC(m_hWnd);
            GC.KeepAlive(this);
            return dC;
        }
        public void ReleaseDC(HDC__* hDC)
        {
            NativeReleaseDC(m_hWnd, hDC);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both branches end in GlobalStaticCleanUp; disposing only chooses whether the path goes
        /// through Destroy.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                GlobalStaticCleanUp();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        private void Destroy()
        {
            GlobalStaticCleanUp();
        }
        /// <summary>
        /// Under Win32, DestroyWindow succeeds only on the thread that created the window. The
        /// handle is nulled afterwards, so a second call does not destroy again.
        /// </summary>
        private void GlobalStaticCleanUp()
        {
            if (m_hWnd != null)
            {
                NativeDestroyWindow(m_hWnd);
                m_hWnd = null;
            }
            m_hDC = null;
            m_ParentHwnd = null;
        }
        private unsafe HDC__* m_hDC;
        private unsafe HWND__* m_hWnd;
        private unsafe HWND__* m_ParentHwnd;

    }
    internal class EnumeratorHelper
    {
        private static IEnumerable<ReferenceObject> GetReferenceObjects(ReferenceFileSolreLio solrelioFile)
        {
            return solrelioFile.ReferenceObjects;
        }
        /// <summary>
        /// Wraps the private static method in a delegate that returns the file's ReferenceObjects
        /// as an IEnumerable.
        /// </summary>
        public static Func<ReferenceFileSolreLio, IEnumerable<ReferenceObject>> GetReferenceObjects()
        {
            return new Func<ReferenceFileSolreLio, IEnumerable<ReferenceObject>>(GetReferenceObjects);
        }
    }
}
