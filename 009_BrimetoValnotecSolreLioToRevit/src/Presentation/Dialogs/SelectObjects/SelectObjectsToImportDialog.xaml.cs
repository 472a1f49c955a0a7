/*
 * Runs a caller-supplied conversion on a worker thread to get a model file, validates and parses
 * its bytes, then shows a 3D preview beside a list of objects the user can select and assign
 * categories to. Loading goes resolve, read bytes, validate, build the selection model, create the
 * view model and workspace, then load the preview, and every await is followed by a check of
 * _windowClosed because the user can close the window mid-way. Selection and colour-mode events
 * from the view model drive the viewer through maps from reference objects to entity ids and class
 * names, built lazily on first use. Import stores SelectionResult and sets DialogResult to true,
 * while cancel during resolution only signals the token and lets Window_Loaded close the window.
 * Closing cancels, records whether resolution was still running, and disposes the workspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;
using Brimeto.Technology.ModelViewerCore.Data;
using Brimeto.Technology.ModelViewerCore.Workspace;
using Brimeto.Technology.ModelViewerCore.Workspace.Graphics;
using Brimeto.Technology.ModelViewerCore.Workspace.Graphics.Manipulation.Navigation3D;
using Tekla.Common.Geometry;
using Visibility = System.Windows.Visibility;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects
{
    public partial class SelectObjectsToImportDialog : Window
    {
        /// <summary>
        /// Called once in Window_Loaded on the thread pool with _resolveCts.Token; its result
        /// supplies the path, success and cancelled flags, a temporary flag and an optional user
        /// message.
        /// </summary>
        private readonly Func<System.Threading.CancellationToken, SkpConversionResult> _resolveTrb;
        /// <summary>
        /// Not called here; handed unchanged to the view model.
        /// </summary>
        private readonly Func<string, BuiltInCategory> _defaultCategoryResolver;
        /// <summary>
        /// Cancelled by the cancel action while resolving and again on close; it is never reset, so
        /// once cancelled it stays cancelled for this dialog.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _resolveCts = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// True only while the resolve delegate runs; it decides whether cancel signals the token
        /// or closes the window, and feeds ClosedWhileResolving.
        /// </summary>
        private bool _resolving;
        /// <summary>
        /// Set in Window_Closed and checked after each await, since continuations can run after
        /// close, and setting DialogResult on a closed window throws.
        /// </summary>
        private bool _windowClosed;
        /// <summary>
        /// Replaced by InitializeWorkspace, which disposes this instance first.
        /// </summary>
        private Workspace _workspace = new Workspace(ViewportType.Dynamic);
        private SelectObjectsToImportViewModel? _viewModel;
        private IReadOnlyList<ImportObjectInfo> _allObjects = Array.Empty<ImportObjectInfo>();
        private ReferenceFileSolreLio? _referenceFile;
        /// <summary>
        /// Indexed by geometry instance index and giving an entity id; while it is empty,
        /// EnsureObjectMap does nothing.
        /// </summary>
        private int[] _giToEntity = Array.Empty<int>();
        private readonly Dictionary<int, List<ReferenceObject>> _objectsByEntity = new Dictionary<int, List<ReferenceObject>>();
        /// <summary>
        /// Case-insensitive keys, so class names that differ only in case fall into one colour
        /// group.
        /// </summary>
        private readonly Dictionary<string, List<ReferenceObject>> _objectsByIfcClass = new Dictionary<string, List<ReferenceObject>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ReferenceObject> _allReferenceObjects = new List<ReferenceObject>();

        /// <summary>
        /// Set whenever resolution succeeded with a non-empty path, even if the later preview steps
        /// fail.
        /// </summary>
        public string? ResolvedTrbPath { get; private set; }
        public ImportSelectionResult? SelectionResult { get; private set; }
        /// <summary>
        /// Lets the caller know the window closed while the conversion delegate was still running.
        /// </summary>
        public bool ClosedWhileResolving { get; private set; }

        public SelectObjectsToImportDialog(
            string displayName,
            Func<System.Threading.CancellationToken, SkpConversionResult> resolveTrb,
            Func<string, Autodesk.Revit.DB.BuiltInCategory> defaultCategoryResolver)
        {
            _resolveTrb = resolveTrb;
            _defaultCategoryResolver = defaultCategoryResolver;
            WpfCulture.Apply(this);
            InitializeComponent();
            WpfTheme.Apply(this);
            Closed += Window_Closed;

            Title = string.IsNullOrEmpty(displayName)
                ? UiStrings.SelectObjectsHeader
                : UiStrings.SelectObjectsDialogTitle(displayName);
            // Import stays disabled until the preview has fully loaded.
            ImportButton.IsEnabled = false;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _resolving = true;
            StartSpinner();
            SkpConversionResult resolution;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the control access after this
                // await is valid.
                resolution = await Task.Run(() => _resolveTrb(_resolveCts.Token)).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // A cancellation exception closes the dialog with false, unless the window is
                // already gone.
                if (!_windowClosed) DialogResult = false;
                return;
            }
            catch (Exception ex)
            {
                if (!_windowClosed) ShowOverlayError(UiStrings.PreviewFailed(ex.Message));
                return;
            }
            finally
            {
                _resolving = false;
            }

            if (resolution.Success && !string.IsNullOrEmpty(resolution.TrbPath))
            {
                ResolvedTrbPath = resolution.TrbPath;
            }

            // After a close, nothing else will use the file, so a temporary result is deleted
            // here.
            if (_windowClosed)
            {
                if (resolution.IsTemporary)
                    TemporaryFiles.DeleteFileQuietly(resolution.TrbPath);
                return;
            }

            // Cancellation can be reported by the result or by the token; either way the dialog
            // closes with false.
            if (resolution.Cancelled || _resolveCts.IsCancellationRequested) { DialogResult = false; return; }
            // The File.Exists check catches a reported path that no longer exists on disk.
            if (!resolution.Success || string.IsNullOrEmpty(resolution.TrbPath) || !File.Exists(resolution.TrbPath))
            {
                ShowOverlayError(resolution.UserMessage ?? UiStrings.PreviewCouldNotGenerate);
                return;
            }

            try
            {
                var bytes = await Task.Run(() => File.ReadAllBytes(resolution.TrbPath!)).ConfigureAwait(true);
                if (_windowClosed) return;

                // A failed validation shows a fixed message in the overlay instead of throwing.
                if (!new SolreLioValidator().Validate(bytes))
                {
                    ShowOverlayError(UiStrings.PreviewInvalidTrbFile);
                    return;
                }

                // Build yields both the object list and the geometry-instance-to-entity table that
                // EnsureObjectMap later joins.
                var model = await Task.Run(() => ImportSelectionBuilder.Build(bytes)).ConfigureAwait(true);
                if (_windowClosed) return;

                _allObjects = model.Objects;
                _giToEntity = model.GeometryInstanceToEntity;
                _viewModel = new SelectObjectsToImportViewModel(_allObjects, _defaultCategoryResolver);
                _viewModel.ImportRequested += OnImportRequested;
                _viewModel.CancelRequested += OnCancelRequested;
                _viewModel.SelectionChanged += (_, __) => ApplyViewerSelection();
                _viewModel.ColourByChanged += (_, __) => ApplyViewerColouring();
                // The new workspace must exist before LoadPreviewAsync, which adds the file to it.
                InitializeWorkspace();
                await LoadPreviewAsync(bytes, Path.GetFileName(resolution.TrbPath));
                if (_windowClosed) return;
                // DataContext is set only after the preview loaded, so the list binds once
                // everything is ready.
                DataContext = _viewModel;
                // ClearValue rather than true, so any style or binding on IsEnabled applies again.
                ImportButton.ClearValue(IsEnabledProperty);
            }
            catch (Exception ex)
            {
                if (!_windowClosed) ShowOverlayError(UiStrings.PreviewFailed(ex.Message));
                return;
            }
            if (_windowClosed) return;
            // The overlay is hidden only on full success; every failure path leaves it showing an
            // error.
            StopSpinner();
            PreviewOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Leaves the dialog open with Import disabled and the spinner hidden, so the user can only
        /// cancel.
        /// </summary>
        private void ShowOverlayError(string message)
        {
            StopSpinner();
            PreviewSpinner.Visibility = Visibility.Collapsed;
            PreviewOverlay.Visibility = Visibility.Visible;
            PreviewStatusText.Text = message;
            ImportButton.IsEnabled = false;
        }

        private void StartSpinner()
        {
            // One full turn per second, repeated until StopSpinner removes it.
            var animation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            PreviewSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void StopSpinner()
        {
            // Passing null removes the animation, returning the angle to its base value.
            PreviewSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        private void InitializeWorkspace()
        {
            // Detaches and disposes any earlier workspace before creating a new one.
            DisposeWorkspace();
            _workspace = new Workspace(ViewportType.Dynamic);
            _workspace.Behaviors.Add(new Navigation());
            // A viewport that is not a UIElement throws; Window_Loaded catches it and shows it as
            // an error.
            if (_workspace.Viewport3D is not UIElement viewport)
                throw new InvalidOperationException(UiStrings.PreviewViewportFailed);
            PreviewViewportHost.Child = viewport;
        }

        private async Task LoadPreviewAsync(byte[] bytes, string fileName)
        {
            var validator = new SolreLioValidator();
            // Throws with the validator's own text when it has one; Window_Loaded catches this and
            // shows it.
            if (!validator.Validate(bytes))
            {
                var error = validator.GetError();
                throw new InvalidDataException(string.IsNullOrWhiteSpace(error)
                    ? UiStrings.PreviewInvalidTrbFile
                    : error);
            }

            _referenceFile = new ReferenceFileSolreLio(bytes, fileName);
            // Clearing first keeps exactly one reference file in the scene.
            _workspace.Objects.Clear();
            _workspace.Objects.Add(_referenceFile, AffineTransform3.Identity);
            SeedInitialDiagonalIsoCamera();
            ZoomToWorldBounds();
            // No real asynchronous work is done, so the returned task is already complete.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Places the camera on the (1,1,1) diagonal from the bounds centre, at the camera's
        /// current distance, looking back at the centre. The direction is about
        /// (-0.577,-0.577,-0.577), so |Z| is below 0.9 and Up is UnitZ; UnitY would be used only
        /// for a near-vertical view.
        /// </summary>
        private void SeedInitialDiagonalIsoCamera()
        {
            AxisAlignedBox3 worldBounds = _workspace.Manipulator.WorldBoundingBox;
            Vector3 center = worldBounds.Center;
            double distance = DistanceVector3.DistanceTo(worldBounds.Center, _workspace.Camera.Location);

            UnitVector3 viewDirection = new Vector3(1, 1, 1).GetNormalized();
            var cameraDirection = -viewDirection;
            UnitVector3 cameraUp = Math.Abs(cameraDirection.Z) > 0.9 ? UnitVector3.UnitY : UnitVector3.UnitZ;

            var initialCamera = new Camera(_workspace.Camera)
            {
                Location = center + distance * viewDirection,
                Direction = cameraDirection,
                Up = cameraUp
            };

            _workspace.Camera.CopyFrom(initialCamera);
        }

        private void ZoomToWorldBounds()
        {
            // The zoom target is computed on a copy, so the live camera changes only through the
            // 200 ms animation.
            var temporaryCamera = new Camera();
            temporaryCamera.CopyFrom(_workspace.Camera);
            var zoomToCamera = _workspace.GetCameraZoomTo(_workspace.Manipulator.WorldBoundingBox, temporaryCamera);
            _workspace.Manipulator.AnimateCamera(zoomToCamera, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Hides every reference object that is not linked to a selected entity. An object linked
        /// to several entities stays visible if any one of them is selected, and an empty selection
        /// hides everything.
        /// </summary>
        private void ApplyViewerSelection()
        {
            if (_viewModel == null) return;
            try
            {
                EnsureObjectMap();
                // With no mapped objects the viewer is left as it is.
                if (_objectsByEntity.Count == 0) return;
                var selectedEntityIds = new HashSet<int>(_viewModel.SelectedItems.Select(item => item.ElementId));
                var visible = new HashSet<ReferenceObject>();
                foreach (var map in _objectsByEntity)
                    if (selectedEntityIds.Contains(map.Key))
                        foreach (var ro in map.Value) visible.Add(ro);

                var unselected = _allReferenceObjects.Where(referenceObject => !visible.Contains(referenceObject));
                _workspace.Objects.ReplaceHidden(unselected, false);
            }
            catch (Exception ex)
            {
                // Failures are logged, not rethrown, because this runs from view-model event
                // handlers.
                Log.Warning("Viewer selection update failed: " + ex.Message);
            }
        }

        private void ApplyViewerColouring()
        {
            if (_viewModel == null) return;
            try
            {
                EnsureObjectMap();
                if (_objectsByEntity.Count == 0) return;
                // Materials mode restores default materials on all objects; otherwise each class
                // group gets its palette colour, and objects with no known class keep their
                // current look.
                if (_viewModel.ColourBy == ColourBy.Materials)
                {
                    _workspace.Objects.SetMaterialDefault(_allReferenceObjects);
                    return;
                }

                foreach (var grouping in _objectsByIfcClass)
                    _workspace.Objects.SetColor(ColourForIfcClass(grouping.Key), grouping.Value, true);
            }
            catch (Exception ex)
            {
                Log.Warning("Viewer colouring update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ten colours; classes are mapped by hash, so two classes can share a colour.
        /// </summary>
        private static readonly System.Drawing.Color[] IfcClassPalette =
        {
            System.Drawing.Color.FromArgb(0x1F, 0x77, 0xB4),
            System.Drawing.Color.FromArgb(0xFF, 0x7F, 0x0E),
            System.Drawing.Color.FromArgb(0x2C, 0xA0, 0x2C),
            System.Drawing.Color.FromArgb(0xD6, 0x27, 0x28),
            System.Drawing.Color.FromArgb(0x94, 0x67, 0xBD),
            System.Drawing.Color.FromArgb(0x8C, 0x56, 0x4B),
            System.Drawing.Color.FromArgb(0xE3, 0x77, 0xC2),
            System.Drawing.Color.FromArgb(0x7F, 0x7F, 0x7F),
            System.Drawing.Color.FromArgb(0xBC, 0xBD, 0x22),
            System.Drawing.Color.FromArgb(0x17, 0xBE, 0xCF),
        };

        /// <summary>
        /// Fills the entity and class maps from the objects in the workspace, skipping the work
        /// once an entity entry exists or while the file or table is missing.
        /// </summary>
        private void EnsureObjectMap()
        {
            if (_objectsByEntity.Count > 0 || _referenceFile == null || _giToEntity.Length == 0) return;
            var ifcByEntity = new Dictionary<int, string>(_allObjects.Count);
            foreach (var info in _allObjects) ifcByEntity[info.ElementId] = info.IfcClassName;

            var entityIds = new List<int>();
            var seenEntities = new HashSet<int>();
            foreach (var referenceObject in _workspace.Objects)
            {
                _allReferenceObjects.Add(referenceObject);
                entityIds.Clear();
                seenEntities.Clear();
                foreach (uint giIndex in _referenceFile.GetGeometryInstances(referenceObject))
                {
                    // Indices past the end of the table are skipped, and seenEntities keeps each
                    // entity once per object, in the order first met.
                    if (giIndex < (uint)_giToEntity.Length && seenEntities.Add(_giToEntity[(int)giIndex]))
                        entityIds.Add(_giToEntity[(int)giIndex]);
                }
                foreach (var entityId in entityIds) Add(_objectsByEntity, entityId, referenceObject);
                // The object's class comes from its first entity only.
                if (entityIds.Count > 0 && ifcByEntity.TryGetValue(entityIds[0], out var ifcClass))
                    Add(_objectsByIfcClass, ifcClass, referenceObject);
            }
        }

        /// <summary>
        /// Appends to the list under the key, creating the list on first use.
        /// </summary>
        private static void Add<TKey>(Dictionary<TKey, List<ReferenceObject>> map, TKey key, ReferenceObject value) where TKey : notnull
        {
            if (!map.TryGetValue(key, out var list))
            {
                list = new List<ReferenceObject>();
                map[key] = list;
            }
            list.Add(value);
        }

        /// <summary>
        /// Null is hashed as empty text, giving hash 0 and palette index 0.
        /// </summary>
        private static System.Drawing.Color ColourForIfcClass(string? ifcClass)
        {
            unchecked
            {
                int hash = 0;
                string text = ifcClass ?? string.Empty;
                // Hash is h*31+char, masked non-negative at each step, with overflow allowed by
                // unchecked. For "AB": 65, then 65*31+66 = 2081, and 2081 % 10 gives index 1.
                for (int i = 0; i < text.Length; i++) hash = (hash * 31 + text[i]) & int.MaxValue;
                return IfcClassPalette[hash % IfcClassPalette.Length];
            }
        }

        private void OnImportRequested(object? sender, EventArgs e)
        {
            // The result is built before DialogResult is set, because setting it closes the
            // window.
            SelectionResult = BuildSelectionResult();
            DialogResult = true;
        }

        private void OnCancelRequested(object? sender, EventArgs e)
        {
            // While resolving, cancel only signals the token; Window_Loaded then sees the
            // cancellation and closes with false.
            if (_resolving)
            {
                _resolveCts.Cancel();
                return;
            }
            DialogResult = false;
        }

        private ImportSelectionResult BuildSelectionResult()
        {
            // Each selected item becomes a selection with its element id, its category as a long,
            // its shape type and the native class for that category. Every loaded object id is
            // passed as well, and both are empty when no view model exists.
            var selections = _viewModel != null
                ? _viewModel.SelectedItems.Select(item =>
                    new ImportObjectSelection(item.ElementId, (long)item.SelectedCategory, item.SelectedShapeType, NativeShapeSupport.NativeClassFor(item.SelectedCategory)))
                : Enumerable.Empty<ImportObjectSelection>();

            return new ImportSelectionResult(
                selections,
                _allObjects.Select(info => info.ElementId));
        }

        /// <summary>
        /// Clicks on combo boxes or buttons inside a row are left to those controls; Shift extends
        /// the selection and Ctrl toggles it.
        /// </summary>
        private void GroupRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel == null) return;
            if (sender is not FrameworkElement element) return;
            if (element.DataContext is not ObjectGroupRowViewModel group) return;
            if (IsWithinInteractiveControl(e.OriginalSource as DependencyObject)) return;

            var modifiers = Keyboard.Modifiers;
            bool extendSelection = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool toggleSelection = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            _viewModel.HandleRowClicked(group, extendSelection, toggleSelection);
        }

        /// <summary>
        /// Walks up the visual tree and stops with false at a non-visual element, since
        /// VisualTreeHelper.GetParent accepts only Visual or Visual3D.
        /// </summary>
        private static bool IsWithinInteractiveControl(DependencyObject? source)
        {
            var current = source;
            while (current != null)
            {
                if (current is ComboBox || current is System.Windows.Controls.Primitives.ButtonBase) return true;
                if (current is not System.Windows.Media.Visual && current is not System.Windows.Media.Media3D.Visual3D) return false;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            _windowClosed = true;
            // Captured before cancelling, while _resolving still reflects whether the delegate was
            // running.
            ClosedWhileResolving = _resolving;
            _resolveCts.Cancel();
            DisposeWorkspace();
        }

        private void DisposeWorkspace()
        {
            // The viewport is detached only if it is still the host's child, so a newer viewport
            // is not removed.
            if (_workspace?.Viewport3D is UIElement viewport && PreviewViewportHost.Child == viewport)
                PreviewViewportHost.Child = null;
            _workspace?.Dispose();
        }
    }
}
