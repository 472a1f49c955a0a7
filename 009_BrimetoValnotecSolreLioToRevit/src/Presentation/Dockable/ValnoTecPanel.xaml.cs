using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    /// <summary>
    /// Body of the dockable ValnoTec panel: the Entity Info, Materials and Outliner
    /// sections in a settings-configurable order, each resizable by splitters. Every
    /// section can be popped out into its own window, and sections can be
    /// collapsed/expanded through their headers or the panel's Options menu.
    /// </summary>
    public partial class ValnoTecPanel : UserControl, IValnoTecPanelSectionHost
    {
        /// <summary>The splitter bar's size across its resize axis.</summary>
        private const double SplitterRowHeight = 6.0;

        // --- Split panel ---
        // One splitter between each adjacent pair of the three sections. Whether it is
        // placed between two sections is decided when the layout is rebuilt
        // (RebuildDockerLayout).
        private readonly GridSplitter[] _splitters = { CreateSectionSplitter(), CreateSectionSplitter() };

        /// <summary>The section windows currently popped out of the panel.</summary>
        private readonly List<DockerPopoutWindow> _openPopouts = new List<DockerPopoutWindow>();

        /// <summary>
        /// Set while a whole section list change is being applied programmatically, so the
        /// expander/layout notifications it causes do not each persist; the caller saves
        /// once at the end.
        /// </summary>
        private bool _suspendExpansionSave;

        /// <summary>The user-configured stacking order of the sections.</summary>
        private List<string> _configuredOrder = new List<string>();

        /// <summary>Lookup of the sections by their settings tag, built lazily.</summary>
        private Dictionary<string, ValnoTecPanelSectionUserControl> _sectionsById;

        /// <summary>
        /// Effective size ratio of every stacked section, keyed by its settings tag.
        /// </summary>
        private Dictionary<string, double> _sizeRatios = ValnoTecPanelLayout.EqualSizeRatios(ValnoTecPanelSectionIds.DefaultOrder);

        private static GridSplitter CreateSectionSplitter()
        {
            return new GridSplitter
            {
                Height = SplitterRowHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ResizeDirection = GridResizeDirection.Rows,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                ShowsPreview = true,
                Background = Brushes.Transparent,
                Cursor = Cursors.SizeNS
            };
        }

        public ValnoTecPanel()
        {
            WpfCulture.Apply(this);
            InitializeComponent();
            WpfTheme.Apply(this);
            this.EntityInfo = new EntityInfoViewModel();
            EntityInfoSection.DataContext = this.EntityInfo;
            EntityInfoSection.HostPanel = this;
            this.Materials = new MaterialsViewModel();
            MaterialsSection.DataContext = this.Materials;
            MaterialsSection.HostPanel = this;
            this.Outliner = new OutlinerViewModel();
            OutlinerSection.DataContext = this.Outliner;
            OutlinerSection.HostPanel = this;

            foreach (GridSplitter splitter in _splitters)
            {
                splitter.DragCompleted += OnSectionSplitterDragCompleted;
            }

            foreach (ValnoTecPanelSectionUserControl section in SectionsById().Values)
            {
                section.Expander.Expanded += OnSectionExpanderToggled;
                section.Expander.Collapsed += OnSectionExpanderToggled;
            }

            // Entity Info's selection state changes which sections split the panel; refit
            // when it flips.
            this.EntityInfo.PropertyChanged += OnEntityInfoPropertyChanged;

            // Entity Info tells the Materials section which element is selected and it
            // fetches that element's materials; an empty selection clears whatever the
            // module was showing.
            this.EntityInfo.SelectionMaterialsFetchRequested += this.Materials.FetchMaterialsForElement;
            this.EntityInfo.EmptyStateMaterialsResetRequested += this.Materials.ResetForEmptyState;
        }

        public EntityInfoViewModel EntityInfo { get; }

        public MaterialsViewModel Materials { get; }

        public OutlinerViewModel Outliner { get; }

        /// <summary>Whether the user has an unapplied edit or keyboard focus in the Entity Info section.</summary>
        internal bool HasPendingUserEdit =>
            EntityInfoSection.EntityDirty ||
            EntityInfoSection.IsKeyboardFocusWithin;

        /// <summary>
        /// Applies a resolved ValnoTec selection across the sections.
        /// </summary>
        public void ApplySelection(SelectionResolution resolution)
        {
            // Apply is suppressed while the selection is pushed into Entity Info, so the incoming
            // values are not treated as a user edit and written back; the dirty flag is cleared
            // first for the same reason.
            EntityInfoSection.SuppressEntityApply = true;
            EntityInfoSection.EntityDirty = false;

            EntityInfo.UpdateSelection(resolution.CategoryId, resolution.SelectedElementIds, resolution.Info);

            // Re-enabled after the update so later user edits apply again.
            EntityInfoSection.SuppressEntityApply = false;

            Outliner.SyncSelectionFromRevit(new HashSet<long>(resolution.SelectedElementIds));
        }

        /// <summary>
        /// Shows or hides every stacked section according to the user's settings and
        /// applies their configured order and size ratios.
        /// </summary>
        public void ApplySettings(ValnoTecPanelSettings settings)
        {
            HashSet<string> visible = ValnoTecPanelLayout.ResolveVisibleSections(settings);
            foreach (KeyValuePair<string, ValnoTecPanelSectionUserControl> pair in SectionsById())
            {
                string identifier = pair.Key;
                ValnoTecPanelSectionUserControl section = pair.Value;
                section.Visibility = visible.Contains(identifier) ? Visibility.Visible : Visibility.Collapsed;
            }

            _configuredOrder = ValnoTecPanelLayout.ResolveDockerOrder(settings.DockerOrder, ValnoTecPanelSectionIds.DefaultOrder);
            _sizeRatios = ValnoTecPanelLayout.ResolveSizeRatios(settings.SectionSizeRatios, ValnoTecPanelSectionIds.DefaultOrder);
            RebuildDockerLayout();

            // A refresh that was deferred while a section was not shown is applied now;
            // no-op when nothing was deferred.
            ValnoTecPanelController.FlushPendingRefresh();
        }

        /// <summary>
        /// Restores the persisted expanded state of each section, without
        /// writing it back.
        /// </summary>
        public void RestoreExpandedState(ValnoTecPanelSettings settings)
        {
            WithoutSavingExpansion(() =>
            {
                foreach (KeyValuePair<string, ValnoTecPanelSectionUserControl> pair in SectionsById())
                {
                    string identifier = pair.Key;
                    ValnoTecPanelSectionUserControl section = pair.Value;
                    section.Expander.IsExpanded = !settings.IsCollapsed(identifier);
                }
            });

            RebuildDockerLayout();
        }

        /// <summary>
        /// Persists the expanded state of the sections still docked in the panel.
        /// Popped-out sections are skipped.
        /// </summary>
        private void SaveExpandedState()
        {
            ValnoTecPanelSettings settings = ValnoTecPanelSettings.Load();
            foreach (KeyValuePair<string, ValnoTecPanelSectionUserControl> pair in SectionsById())
            {
                string identifier = pair.Key;
                ValnoTecPanelSectionUserControl section = pair.Value;
                if (!IsPoppedOut(section))
                {
                    settings.SetCollapsed(identifier, !section.Expander.IsExpanded);
                }
            }

            settings.Save();
        }

        /// <summary>Applies a whole list of expander changes without writing it back.</summary>
        private void WithoutSavingExpansion(Action change)
        {
            // The previous flag value is restored rather than cleared, so nested calls keep
            // suppressing saves until the outermost one finishes, even if the change throws.
            bool wasSuspended = _suspendExpansionSave;
            _suspendExpansionSave = true;
            try
            {
                change();
            }
            finally
            {
                _suspendExpansionSave = wasSuspended;
            }
        }

        /// <summary>
        /// Closes every popped-out section window, so the floaters are not stranded on
        /// screen when the panel shuts down.
        /// </summary>
        internal void CloseOpenPopout()
        {
            // Iterates a copy because closing a window calls ReturnSection, which removes it from
            // the list during enumeration.
            foreach (DockerPopoutWindow window in _openPopouts.ToList())
            {
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Error("[ValnoTecPanel] Closing popout during shutdown", ex);
                }
            }

            // Cleared in case a close failed and its window never removed itself.
            _openPopouts.Clear();
        }

        // Pins the sections grid to the scroll viewer's height, so the star-sized rows
        // split the visible area.
        private void RootScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Without a fixed height the grid inside a scroll viewer gets unbounded height, and
            // star rows would collapse to their content instead of dividing the visible area.
            SectionsHost.Height = e.NewSize.Height;
        }

        // --- Section layout ---

        /// <summary>
        /// Rebuilds the panel grid for the current section set and order. Expanded
        /// sections claim star-sized rows proportional to their effective size ratio;
        /// adjacent star-sized sections get a splitter between them.
        /// </summary>
        private void RebuildDockerLayout()
        {
            Dictionary<string, ValnoTecPanelSectionUserControl> dockers = SectionsById();
            // Order comes from OrderForRender, given which sections are currently expanded.
            List<ValnoTecPanelSectionUserControl> rendered = ValnoTecPanelLayout.OrderForRender(
                    _configuredOrder, id => IsSectionExpanded(dockers[id]))
                .Select(id => dockers[id])
                .ToList();

            // Every rendered section takes its recorded share, or an even split when it
            // has none.
            double equalShare = 1.0 / Math.Max(1, rendered.Count);
            foreach (ValnoTecPanelSectionUserControl section in rendered)
            {
                section.SizeRatio = _sizeRatios.TryGetValue(SectionTag(section), out double ratio)
                    ? ratio
                    : equalShare;
            }

            // Children and rows are rebuilt from scratch each time; the same splitter instances
            // are reused, so they must be removed before being placed in new rows.
            SectionsHost.Children.Clear();
            SectionsHost.RowDefinitions.Clear();

            int row = 0;
            int splitterIndex = 0;
            for (int i = 0; i < rendered.Count; i++)
            {
                ValnoTecPanelSectionUserControl section = rendered[i];

                // A splitter goes only between two adjacent star-sized sections, and at most two
                // exist; with three sections all star-sized, both are used. An Auto-sized
                // neighbour gets no splitter, since dragging against a header-only row would not
                // redistribute the split.
                if (i > 0 && splitterIndex < _splitters.Length
                    && IsSectionStarSized(rendered[i - 1]) && IsSectionStarSized(section))
                {
                    GridSplitter splitter = _splitters[splitterIndex++];
                    SectionsHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(SplitterRowHeight) });
                    Grid.SetRow(splitter, row++);
                    SectionsHost.Children.Add(splitter);
                }

                // A plain RowDefinition is star-sized; UpdateSectionRow sets the final height and
                // minimum afterwards, once every row exists.
                SectionsHost.RowDefinitions.Add(new RowDefinition());
                Grid.SetRow(section, row++);
                SectionsHost.Children.Add(section);
            }

            foreach (ValnoTecPanelSectionUserControl section in rendered)
            {
                UpdateSectionRow(section);
            }
        }

        /// <summary>Sections by their settings tag; they are fixed child elements of the panel XAML.</summary>
        private Dictionary<string, ValnoTecPanelSectionUserControl> SectionsById()
        {
            return _sectionsById ??= new Dictionary<string, ValnoTecPanelSectionUserControl>(StringComparer.Ordinal)
            {
                { ValnoTecPanelSectionIds.EntityInfo, EntityInfoSection },
                { ValnoTecPanelSectionIds.Materials, MaterialsSection },
                { ValnoTecPanelSectionIds.Outliner, OutlinerSection }
            };
        }

        /// <summary>
        /// Whether a section actually renders expanded: visible in settings and its
        /// expander open.
        /// </summary>
        private static bool IsSectionExpanded(ValnoTecPanelSectionUserControl section)
        {
            return section.Visibility == Visibility.Visible
                && section.Expander.Visibility == Visibility.Visible
                && section.Expander.IsExpanded;
        }

        /// <summary>
        /// Sizes a section's host row: star-sized by its effective ratio while the
        /// section is star-sized, or Auto so it sizes to its header alone.
        /// MinHeight is reset as well, so a collapsed row claims no minimum.
        /// </summary>
        private void UpdateSectionRow(ValnoTecPanelSectionUserControl section)
        {
            RowDefinition row = SectionsHost.RowDefinitions[Grid.GetRow(section)];
            if (IsSectionStarSized(section))
            {
                row.Height = new GridLength(section.SizeRatio, GridUnitType.Star);
                row.MinHeight = section.MinSectionHeight;
            }
            else
            {
                row.Height = GridLength.Auto;
                row.MinHeight = 0;
            }
        }

        /// <summary>
        /// Whether a section should take a star-sized row among its siblings: only while
        /// it is actually expanded. Entity Info additionally needs a selection.
        /// </summary>
        private bool IsSectionStarSized(ValnoTecPanelSectionUserControl section)
        {
            bool expanded = section.Visibility == Visibility.Visible
                && section.Expander.Visibility == Visibility.Visible
                && section.Expander.IsExpanded;
            // Entity Info with no selection takes only its header height, so the others share the
            // space.
            if (section == EntityInfoSection)
            {
                expanded &= EntityInfo.HasSelection;
            }

            return expanded;
        }

        private Expander ExpanderOf(string sectionTag)
        {
            return SectionsById().TryGetValue(sectionTag, out ValnoTecPanelSectionUserControl section) ? section.Expander : null;
        }

        /// <summary>A section's settings identifier.</summary>
        private string SectionTag(ValnoTecPanelSectionUserControl section)
        {
            // Falls back to the type name when the section is not one of the three known ones, so
            // a lookup in the ratio table simply misses.
            return SectionsById().FirstOrDefault(pair => ReferenceEquals(pair.Value, section)).Key ?? section.GetType().Name;
        }

        /// <summary>Expanding or collapsing a section re-weights the split.</summary>
        private void OnSectionExpanderToggled(object sender, EventArgs e)
        {
            if (sender is not Expander expander)
            {
                return;
            }

            // Expanded and Collapsed are routed events, so an expander nested inside a section's
            // content would also reach this handler; only the section headers themselves may
            // trigger a rebuild and save.
            bool isSectionExpander = SectionsById().Values.Any(section => ReferenceEquals(section.Expander, expander));
            if (!isSectionExpander)
            {
                return;
            }

            RebuildDockerLayout();
            if (expander.IsExpanded)
            {
                // Apply any refresh deferred while the section was collapsed.
                ValnoTecPanelController.FlushPendingRefresh();
            }

            if (!_suspendExpansionSave)
            {
                SaveExpandedState();
            }
        }

        /// <summary>
        /// Entity Info's selection state changes how many sections the split divides
        /// among; refit the host.
        /// </summary>
        private void OnEntityInfoPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EntityInfoViewModel.HasSelection))
            {
                RebuildDockerLayout();
            }
        }

        /// <summary>
        /// After a splitter drag, records every star-sized section's height, rebalances
        /// the share ratios and persists them.
        /// </summary>
        private void OnSectionSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Forces a layout pass so each row's ActualHeight reflects the drag before it is read;
            // without it the heights may still be the pre-drag values.
            SectionsHost.UpdateLayout();

            // Collect the dragged sizes first and rebalance the whole set once.
            var visibleHeights = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, ValnoTecPanelSectionUserControl> pair in SectionsById())
            {
                string identifier = pair.Key;
                ValnoTecPanelSectionUserControl section = pair.Value;
                int row = Grid.GetRow(section);
                // A section not placed in the rebuilt grid can keep a stale row index past the
                // current row count; indexing it would throw.
                if (row >= SectionsHost.RowDefinitions.Count)
                {
                    continue;
                }

                RowDefinition rowDef = SectionsHost.RowDefinitions[row];
                // Only star-sized rows carry a share; Auto rows are header height and must not be
                // turned into ratios.
                if (rowDef.Height.IsStar)
                {
                    visibleHeights[identifier] = rowDef.ActualHeight;
                }
            }

            // Rebalancing runs once over every collected height, so each section's new share is
            // relative to the full set rather than to whichever row was read first.
            _sizeRatios = ValnoTecPanelLayout.RebalanceSizeRatios(_sizeRatios, visibleHeights, ValnoTecPanelSectionIds.DefaultOrder);
            foreach (KeyValuePair<string, ValnoTecPanelSectionUserControl> pair in SectionsById())
            {
                string identifier = pair.Key;
                ValnoTecPanelSectionUserControl section = pair.Value;
                if (_sizeRatios.TryGetValue(identifier, out double ratio))
                {
                    section.SizeRatio = ratio;
                }
            }

            ValnoTecPanelSettings settings = ValnoTecPanelSettings.Load();
            settings.SectionSizeRatios = new Dictionary<string, double>(_sizeRatios);
            settings.Save();
        }

        internal bool IsOutlinerOnScreen()
        {
            return IsPoppedOut(OutlinerSection) || (IsVisible && OutlinerSection.Visibility == Visibility.Visible && OutlinerSection.Expander.IsExpanded);
        }

        internal bool IsMaterialsOnScreen()
        {
            return IsPoppedOut(MaterialsSection) || (IsVisible && MaterialsSection.Visibility == Visibility.Visible && MaterialsSection.Expander.IsExpanded);
        }

        private static bool IsPoppedOut(ValnoTecPanelSectionUserControl section)
        {
            // A popped-out section is recognised purely by its expander having no content, because
            // PopoutSection moves the content into the window and ReturnSection puts it back.
            return section.Expander.Content == null;
        }

        /// <summary>
        /// Routes the mouse wheel to the nearest scroll viewer under the pointer that can
        /// still scroll in that direction, so the wheel never goes dead. Each tick scrolls
        /// a third of its delta.
        /// </summary>
        private void Panel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            ScrollViewer viewer = FindScrollableAncestor(e.OriginalSource as DependencyObject, e.Delta);
            if (viewer == null)
            {
                return;
            }

            // For example, a standard delta of 120 scrolls 40 device-independent units; a negative
            // delta scrolls down.
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset - (e.Delta / 3.0));
            e.Handled = true;
        }

        /// <summary>
        /// The nearest ScrollViewer the wheel delta can still act on, falling back to the
        /// outermost one found (even when already at its end) so the event is still handled.
        /// </summary>
        private static ScrollViewer FindScrollableAncestor(DependencyObject element, int delta)
        {
            ScrollViewer fallback = null;
            while (element != null)
            {
                if (element is ScrollViewer viewer)
                {
                    fallback = viewer;

                    // Only vertical scrolling is considered; a viewer at its end in the wheel's
                    // direction is skipped so an outer one can take over.
                    bool canScrollDown = delta < 0 && viewer.VerticalOffset < viewer.ScrollableHeight;
                    bool canScrollUp = delta > 0 && viewer.VerticalOffset > 0;
                    if (canScrollDown || canScrollUp)
                    {
                        return viewer;
                    }
                }

                element = VisualTreeHelper.GetParent(element);
            }

            // Returning the outermost viewer still lets the handler mark the event handled, even
            // if nothing moves.
            return fallback;
        }

        // --- Pop-out ---

        public void PopoutSection(string sectionTag)
        {
            Expander targetExpander = ExpanderOf(sectionTag);
            if (targetExpander == null)
            {
                return;
            }

            if (targetExpander.Content is not FrameworkElement content)
            {
                return;
            }

            // Hiding and collapsing the expander fire toggle events; suppressing saves keeps the
            // popped-out section's state from being persisted as collapsed.
            WithoutSavingExpansion(() =>
            {
                targetExpander.Content = null;
                targetExpander.Visibility = Visibility.Collapsed;
                targetExpander.IsExpanded = false;
            });

            RebuildDockerLayout();

            var window = new DockerPopoutWindow(sectionTag, content, ReturnSection);
            // The popped-out content leaves the panel's tree, so it needs its view model set
            // explicitly on the window.
            window.DataContext = sectionTag switch
            {
                ValnoTecPanelSectionIds.EntityInfo => EntityInfo,
                ValnoTecPanelSectionIds.Materials => Materials,
                ValnoTecPanelSectionIds.Outliner => Outliner,
                _ => DataContext
            };
            SetOwner(window);
            _openPopouts.Add(window);
            window.Show();
        }

        /// <summary>
        /// Re-docks a popped-out section into the panel when its window closes; a
        /// <c>null</c> content means there is nothing to return.
        /// </summary>
        private void ReturnSection(string sectionTag, FrameworkElement content)
        {
            // The window removes itself by tag when it closes, so the list only holds windows
            // still open.
            _openPopouts.RemoveAll(w => w.DockerTag == sectionTag);

            Expander targetExpander = ExpanderOf(sectionTag);
            // Null content means the window had nothing to give back; the layout is still rebuilt.
            if (targetExpander != null && content != null)
            {
                WithoutSavingExpansion(() =>
                {
                    targetExpander.Content = content;
                    targetExpander.Visibility = Visibility.Visible;
                    targetExpander.IsExpanded = true;
                });
            }

            RebuildDockerLayout();
        }

        // --- Options menu ---

        /// <summary>Expands or collapses every section, as one settings save.</summary>
        public void SetAllSectionsExpanded(bool expanded)
        {
            WithoutSavingExpansion(() =>
            {
                foreach (ValnoTecPanelSectionUserControl section in SectionsById().Values)
                {
                    section.Expander.IsExpanded = expanded;
                }
            });

            // Saved once here, because the per-expander saves were suppressed inside the loop.
            SaveExpandedState();
        }

        // --- Manage Trays ---

        public void ShowManageTrays()
        {
            try
            {
                ValnoTecPanelSettings settings = ValnoTecPanelSettings.Load();

                var dialog = new ManageTraysWindow(settings);
                SetOwner(dialog);
                // Settings are saved and applied only when the dialog is confirmed; cancelling
                // leaves both untouched.
                if (dialog.ShowDialog() == true)
                {
                    settings.Save();
                    ApplySettings(settings);
                }
            }
            catch (Exception ex)
            {
                Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Error("[ValnoTecPanel] Showing Manage Trays dialog", ex);
                MessageBox.Show(
                    UiStrings.ManageTraysFailed,
                    UiStrings.PanelManageTrays,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shows <paramref name="dialog"/> as a modal child of the panel's window, or of
        /// Revit's main window when no WPF window hosts the panel.
        /// </summary>
        public bool ShowDialogWithOwner(Window dialog)
        {
            SetOwner(dialog);
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Shows a <see cref="Microsoft.Win32.CommonDialog"/> owned by the panel's window,
        /// or, when no WPF window hosts the panel, by an invisible proxy window parented
        /// to Revit's main window.
        /// </summary>
        public bool ShowFileDialogWithOwner(CommonDialog dialog)
        {
            Window ownerWindow = Window.GetWindow(this);
            if (ownerWindow != null)
            {
                return dialog.ShowDialog(ownerWindow) == true;
            }

            // Invisible, off-screen proxy used as the dialog's owner.
            var proxyOwner = new Window
            {
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Opacity = 0,
                Width = 0,
                Height = 0,
                Left = -10000,
                Top = -10000,
                ShowActivated = false
            };
            try
            {
                var proxyHelper = new System.Windows.Interop.WindowInteropHelper(proxyOwner);
                // A zero handle means no host window is known; the proxy then stays unowned.
                if (OwnerWindowHandle != IntPtr.Zero)
                {
                    proxyHelper.Owner = OwnerWindowHandle;
                }

                try
                {
                    // Creates the native handle so the proxy can own the dialog without ever being
                    // shown.
                    proxyHelper.EnsureHandle();
                    return dialog.ShowDialog(proxyOwner) == true;
                }
                catch (InvalidOperationException noHostException)
                {
                    // The proxy was refused as owner; show it first and retry.
                    Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Error("[ValnoTecPanel] Showing proxy window before file dialog (retrying with Show())", noHostException);
                    proxyOwner.Show();
                    return dialog.ShowDialog(proxyOwner) == true;
                }
            }
            catch (Exception ex)
            {
                Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Error("[ValnoTecPanel] Setting up proxy owner window for file dialog", ex);
                // As a last resort the dialog is shown without an owner.
                return dialog.ShowDialog() == true;
            }
            finally
            {
                // The proxy is closed on every path, including after a fallback or exception.
                proxyOwner.Close();
            }
        }

        private void SetOwner(Window window)
        {
            Window ownerWindow = Window.GetWindow(this);
            if (ownerWindow != null)
            {
                window.Owner = ownerWindow;
                return;
            }

            // No WPF window backs the panel, so fall back to the Revit main-window HWND
            // the panel was given.
            try
            {
                // A zero handle leaves the window unowned.
                if (OwnerWindowHandle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(window).Owner = OwnerWindowHandle;
                }
            }
            catch (Exception ex)
            {
                Brimeto.Valnotec.SolreLioToRevit.Domain.Log.Error("[ValnoTecPanel] Parenting a window to Revit's main window", ex);
            }
        }

        /// <summary>Revit's main window handle, used to parent windows when no WPF window hosts the panel.</summary>
        internal IntPtr OwnerWindowHandle { get; set; }
    }
}
