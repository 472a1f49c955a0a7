// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 009); not the library itself.
using System.Collections;
using System.Windows;
using Brimeto.Technology.ModelViewerCore.Data;
using Brimeto.Technology.ModelViewerCore.Workspace.Graphics;
using Tekla.Common.Geometry;

namespace Brimeto.Technology.ModelViewerCore.Workspace
{
    /// <summary>
    /// A 3D view of loaded model files: its objects, camera and behaviours. No renderer here: the viewport is an
    /// empty WPF 3D viewport; hiding and colouring are kept per object; camera moves happen at once.
    /// </summary>
    public class Workspace : IDisposable
    {
        public Workspace(ViewportType viewportType)
        {
            Manipulator = new WorkspaceManipulator(this);
        }

        public List<object> Behaviors { get; } = new List<object>();

        public Camera Camera { get; } = new Camera();

        public WorkspaceObjects Objects { get; } = new WorkspaceObjects();

        public WorkspaceManipulator Manipulator { get; }

        public UIElement Viewport3D => _viewport ??= new System.Windows.Controls.Viewport3D();

        private UIElement _viewport;

        /// <summary>
        /// <paramref name="camera"/> moved back along its direction until <paramref name="box"/> fits: it looks at
        /// the box centre from as far as the box's diagonal.
        /// </summary>
        public Camera GetCameraZoomTo(AxisAlignedBox3 box, Camera camera) => new Camera(camera)
        {
            Location = box.Center - camera.Direction * box.Min.DistanceTo(box.Max),
        };

        public void Dispose()
        {
            Objects.Clear();
            Behaviors.Clear();
            _viewport = null;
        }
    }

    /// <summary>The reference objects shown in a workspace, with what is hidden and what is coloured.</summary>
    public class WorkspaceObjects : IEnumerable<ReferenceObject>
    {
        private readonly List<(ReferenceFileSolreLio File, AffineTransform3 Placement)> _files = new();
        private readonly HashSet<ReferenceObject> _hidden = new();
        private readonly Dictionary<ReferenceObject, System.Drawing.Color> _colours = new();

        public void Add(ReferenceFileSolreLio file, AffineTransform3 placement) => _files.Add((file, placement));

        public void Clear()
        {
            _files.Clear();
            _hidden.Clear();
            _colours.Clear();
        }

        /// <summary>Hides exactly <paramref name="objects"/>, showing every other one again.</summary>
        public void ReplaceHidden(IEnumerable<ReferenceObject> objects, bool redraw)
        {
            _hidden.Clear();
            _hidden.UnionWith(objects);
        }

        public void SetColor(System.Drawing.Color color, IEnumerable<ReferenceObject> objects, bool redraw)
        {
            foreach (var referenceObject in objects)
                _colours[referenceObject] = color;
        }

        /// <summary>Back to the objects' own materials.</summary>
        public void SetMaterialDefault(IEnumerable<ReferenceObject> objects)
        {
            foreach (var referenceObject in objects)
                _colours.Remove(referenceObject);
        }

        /// <summary>The box around the objects, in workspace coordinates; null when none has geometry.</summary>
        internal AxisAlignedBox3? Bounds()
        {
            var corners = _files
                .SelectMany(entry => entry.File.ReferenceObjects
                    .Select(entry.File.GetBoundingBox)
                    .Where(box => box.HasValue)
                    .SelectMany(box => ReferenceFileSolreLio.Corners(box.Value).Select(entry.Placement.Transform)))
                .ToList();
            return corners.Count == 0 ? null : ReferenceFileSolreLio.Bounds(corners);
        }

        public IEnumerator<ReferenceObject> GetEnumerator() => _files.SelectMany(entry => entry.File.ReferenceObjects).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Moves a workspace's camera.</summary>
    public class WorkspaceManipulator
    {
        private readonly Workspace _workspace;

        internal WorkspaceManipulator(Workspace workspace)
        {
            _workspace = workspace;
        }

        /// <summary>The box around the workspace's objects; an empty box at the origin when there are none.</summary>
        public AxisAlignedBox3 WorldBoundingBox => _workspace.Objects.Bounds() ?? new AxisAlignedBox3(Vector3.Zero, Vector3.Zero);

        /// <summary>Puts the camera where <paramref name="target"/> is; without a renderer there is nothing to animate over <paramref name="duration"/>.</summary>
        public void AnimateCamera(Camera target, TimeSpan duration) => _workspace.Camera.CopyFrom(target);
    }
}
