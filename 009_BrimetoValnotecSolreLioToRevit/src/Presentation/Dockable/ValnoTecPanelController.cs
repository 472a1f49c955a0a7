using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Configuration;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo.Services;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable
{
    /// <summary>
    /// Registers the ValnoTec Panel dockable pane, wires the ExternalEvents behind its
    /// sections and keeps the pane's visibility in step with the login state and the
    /// remembered open state. Singleton: only one panel may exist per Revit session.
    /// </summary>
    internal static class ValnoTecPanelController
    {
        // Guards the cross-thread UIApplication handoff. Locked on every read and write of
        // _uiApplication.
        private static readonly object LockObj = new object();

        private static UIApplication _uiApplication;

        /// <summary>
        /// Pane singleton instance, created in RegisterPanel. The live dockable pane itself is
        /// looked up via GetDockablePane each time a visibility change is requested.
        /// </summary>
        public static ValnoTecPanel PanelInstance { get; private set; }

        // Guards the one-shot SelectionChanged subscription — set the first time the active
        // view changes.
        private static bool _selectionEventWired;
        private static ILoginService _loginService;
        private static bool _isRegistered;

        // Set once, after the first visibility restore. Visibility changes before that are
        // not saved, so they cannot overwrite the stored state.
        private static bool _visibilityRestored;

        // True once the host is quitting. The pane teardown raises DockableFrameVisibilityChanged
        // with Shown == false, which would overwrite the saved state.
        private static bool _isClosing;

        // Last active document and view, recorded from ViewActivated.
        private static string _lastActiveDocumentKey;
        private static long _lastActiveViewId;

        // ExternalEvent handler + instance for view operations (zoom, isolate, section box).
        private static ViewOperationHandler _viewOperationHandler;
        private static ExternalEvent _viewOperationEvent;

        // ExternalEvent handler + instance for entity edit operations (Apply/Reset).
        private static EntityEditHandler _entityEditHandler;
        private static ExternalEvent _entityEditEvent;

        // ExternalEvent handler + instance for fetching family types from Revit.
        private static FetchFamilyTypesHandler _fetchFamilyTypesHandler;
        private static ExternalEvent _fetchFamilyTypesEvent;

        // ExternalEvent handler + instance for changing family type on selected element.
        private static ChangeFamilyTypeHandler _changeFamilyTypeHandler;
        private static ExternalEvent _changeFamilyTypeEvent;

        // ExternalEvent handler + instance for entity info refresh.
        private static EntityInfoRefreshHandler _refreshHandler;
        private static ExternalEvent _refreshEvent;

        // ExternalEvent handler + instance for fetching outliner data.
        private static OutlinerHandler _outlinerHandler;
        private static ExternalEvent _outlinerEvent;

        // ExternalEvent handler + instance for outliner→Revit selection sync.
        private static OutlinerSelectionHandler _outlinerSelectionHandler;
        private static ExternalEvent _outlinerSelectionEvent;

        // ExternalEvent handler + instance for outliner context menu operations.
        private static OutlinerContextMenuHandler _outlinerContextMenuHandler;
        private static ExternalEvent _outlinerContextMenuEvent;

        // ExternalEvent handler + instance for fetching all scene materials.
        private static AllMaterialsHandler _allMaterialsHandler;
        private static ExternalEvent _allMaterialsEvent;

        // ExternalEvent handler + instance for fetching material detail.
        private static MaterialDetailHandler _materialDetailHandler;
        private static ExternalEvent _materialDetailEvent;

        // ExternalEvent handler + instance for editing material properties.
        private static MaterialEditHandler _materialEditHandler;
        private static ExternalEvent _materialEditEvent;

        // ExternalEvent handler + instance for material appearance edits.
        private static AppearanceEditHandler _appearanceEditHandler;
        private static ExternalEvent _appearanceEditEvent;

        // ExternalEvent handler + instance for opening material manager.
        private static OpenMaterialManagerHandler _openMaterialManagerHandler;
        private static ExternalEvent _openMaterialManagerEvent;

        // ExternalEvent handler + instance for ValnoTec→Revit material mapping.
        private static MapMaterialsHandler _mapMaterialsHandler;
        private static ExternalEvent _mapMaterialsEvent;

        // ExternalEvent handler + instance for keynote-mode tag search entries.
        private static KeynoteEntriesHandler _keynoteEntriesHandler;
        private static ExternalEvent _keynoteEntriesEvent;

        // ExternalEvent handler + instance for fill pattern picker list.
        private static FillPatternPickerHandler _fillPatternPickerHandler;
        private static ExternalEvent _fillPatternPickerEvent;

        // Trailing-edge debounce shared by the refresh ExternalEvents of this pane, so bursts
        // of document changes coalesce into one fetch. Scheduling is marshalled onto the UI
        // thread, so no locking is needed.
        private const int RefreshDebounceMs = 300;
        private const int RefreshMaxDeferralMs = 2000;
        private static System.Windows.Threading.DispatcherTimer _refreshTimer;
        private static bool _entityInfoRefreshPending;
        private static bool _outlinerRefreshPending;
        private static bool _materialsRefreshPending;

        // Keynote entries are fetched once per document switch. Pending means "fetch on the
        // next flush".
        private static bool _keynoteEntriesPending;

        // Start of the current deferral window, capped by RefreshMaxDeferralMs.
        private static DateTime _firstPendingUtc;

        /// <summary>
        /// Wire up the pane. Call once during Revit context startup.
        /// </summary>
        public static void RegisterPanel(UIControlledApplication application)
        {
            var panel = new ValnoTecPanel();
            PanelInstance = panel;

            // Refreshes queued while the panel is hidden are flushed once it becomes visible.
            panel.IsVisibleChanged += (_, args) =>
            {
                // Refreshes skipped while the panel was hidden stay flagged, and this flushes them
                // the moment it is shown again.
                if (args.NewValue is bool visible && visible) FlushPendingRefresh();
            };

            WireEntityInfo(panel);
            WireOutliner(panel);
            WireMaterials(panel);

            var settings = ValnoTecPanelSettings.Load();
            panel.ApplySettings(settings);
            panel.RestoreExpandedState(settings);
            // Reset both flags here so that registering again after a Shutdown does not start with
            // a stale restored or closing state.
            _visibilityRestored = false;
            _isClosing = false;

            application.RegisterDockablePane(
                new DockablePaneId(EnvironmentConfig.ValnoTecPanelDockPaneId),
                UiStrings.PaneValnoTecPanelTitle,
                new ValnoTecPanelProvider(panel));

            // Set only after RegisterDockablePane returns. If registration throws,
            // TrySetPaneVisibility reports the load failure instead of looking up a pane that was
            // never registered.
            _isRegistered = true;

            // Wire UIApplication capture and subscribe to the document, pane and login events.
            application.ViewActivated += OnViewActivated;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.DockableFrameVisibilityChanged += OnDockableFrameVisibilityChanged;
            application.ApplicationClosing += OnApplicationClosing;

            // The login service is resolved only after the pane exists. A login change can then
            // always find PanelInstance to hide or show.
            _loginService = ServiceProviderServiceExtensions.GetRequiredService<ILoginService>(Infrastructure.DependencyInjection.ServiceContainer.AuthenticationServiceProvider());
            _loginService.OnLoginChanged += OnLoginStateChanged;
        }

        /// <summary>
        /// Creates the five ExternalEvents backing the entity browser (view operations, entity
        /// edits, family type fetch, family type change, refresh) and hands them to its
        /// service. ExternalEvents are created once in register context and reused.
        /// </summary>
        private static void WireEntityInfo(ValnoTecPanel pane)
        {
            _viewOperationHandler = new ViewOperationHandler();
            _viewOperationEvent = ExternalEvent.Create(_viewOperationHandler);
            _entityEditHandler = new EntityEditHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = (resolution, sequence) => pane.EntityInfo.OnEntityEditConfirmed(resolution, sequence)
            };
            _entityEditEvent = ExternalEvent.Create(_entityEditHandler);
            _fetchFamilyTypesHandler = new FetchFamilyTypesHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = items => pane.EntityInfo.OnFamilyTypesFetched(items)
            };
            _fetchFamilyTypesEvent = ExternalEvent.Create(_fetchFamilyTypesHandler);
            _changeFamilyTypeHandler = new ChangeFamilyTypeHandler
            {
                UiDispatcher = pane.Dispatcher,
                OnCompleted = () => { /* Entity Info state is driven by selection, not from here. */ }
            };
            _changeFamilyTypeEvent = ExternalEvent.Create(_changeFamilyTypeHandler);
            _refreshHandler = new EntityInfoRefreshHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = resolution => PanelInstance?.ApplySelection(resolution)
            };
            _refreshEvent = ExternalEvent.Create(_refreshHandler);

            pane.EntityInfo.InitializeServices(new EntityInfoRevitService(
                _viewOperationHandler, _viewOperationEvent,
                _entityEditHandler, _entityEditEvent,
                _fetchFamilyTypesHandler, _fetchFamilyTypesEvent,
                _changeFamilyTypeHandler, _changeFamilyTypeEvent));
        }

        /// <summary>
        /// Creates the three ExternalEvents backing the outliner (fetch, selection sync, context
        /// menu) and hands them to its service.
        /// </summary>
        private static void WireOutliner(ValnoTecPanel pane)
        {
            _outlinerHandler = new OutlinerHandler
            {
                UiDispatcher = pane.Dispatcher,
                PopulateCallback = (items, isDocumentSwitch, selectedIds) =>
                {
                    pane.Outliner.OnOutlinerLoaded(items, isDocumentSwitch);
                    // The selected ids are copied into a HashSet before being passed to the
                    // outliner's selection sync.
                    pane.Outliner.SyncSelectionFromRevit(new System.Collections.Generic.HashSet<long>(selectedIds));
                },
                LoadFailedCallback = () => pane.Outliner.OnOutlinerLoadFailed()
            };
            _outlinerEvent = ExternalEvent.Create(_outlinerHandler);
            _outlinerSelectionHandler = new OutlinerSelectionHandler();
            _outlinerSelectionEvent = ExternalEvent.Create(_outlinerSelectionHandler);
            _outlinerContextMenuHandler = new OutlinerContextMenuHandler
            {
                UiDispatcher = pane.Dispatcher,
                PostOperationRefresh = () => pane.Dispatcher.BeginInvoke(new Action(() =>
                    pane.Outliner.RefreshCommand.Execute(null)))
            };
            _outlinerContextMenuEvent = ExternalEvent.Create(_outlinerContextMenuHandler);

            pane.Outliner.InitializeServices(new OutlinerRevitService(
                _outlinerHandler, _outlinerEvent,
                _outlinerSelectionHandler, _outlinerSelectionEvent,
                _outlinerContextMenuHandler, _outlinerContextMenuEvent));
        }

        /// <summary>
        /// Creates the eight ExternalEvents backing the materials section — all-materials
        /// fetch, per-material detail fetch, property edit, appearance edit, material manager
        /// launch, material mapping, keynote tag search and fill pattern list — and hands
        /// them to its service.
        /// </summary>
        private static void WireMaterials(ValnoTecPanel pane)
        {
            _allMaterialsHandler = new AllMaterialsHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = materials => pane.Materials.OnAllMaterialsLoaded(materials)
            };
            _allMaterialsEvent = ExternalEvent.Create(_allMaterialsHandler);

            _materialDetailHandler = new MaterialDetailHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = detail => pane.MaterialsSection.OnMaterialDetailLoaded(detail)
            };
            _materialDetailEvent = ExternalEvent.Create(_materialDetailHandler);

            _materialEditHandler = new MaterialEditHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = info => pane.Materials.OnMaterialEditConfirmed(info)
            };
            _materialEditEvent = ExternalEvent.Create(_materialEditHandler);

            _appearanceEditHandler = new AppearanceEditHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = (detail, sequence) => pane.Materials.Appearance.OnAppearanceEditConfirmed(detail, sequence)
            };
            _appearanceEditEvent = ExternalEvent.Create(_appearanceEditHandler);
            _openMaterialManagerHandler = new OpenMaterialManagerHandler();
            _openMaterialManagerEvent = ExternalEvent.Create(_openMaterialManagerHandler);
            _mapMaterialsHandler = new MapMaterialsHandler();
            _mapMaterialsEvent = ExternalEvent.Create(_mapMaterialsHandler);

            _keynoteEntriesHandler = new KeynoteEntriesHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = entries =>
                {
                    // This is read before the assignment below: the picker opens only on the first
                    // non-empty fill, not on later document switches.
                    var firstPopulate = pane.Materials.KeynoteEntries.Count == 0;
                    pane.Materials.KeynoteEntries = entries;

                    // If the picker was requested before any entries arrived, open it now.
                    if (firstPopulate && entries.Count > 0 && pane.Materials.IsKeynotePickerPending)
                    {
                        pane.Materials.IsKeynotePickerPending = false;
                        pane.MaterialsSection.ShowKeynotePicker();
                    }
                }
            };
            _keynoteEntriesEvent = ExternalEvent.Create(_keynoteEntriesHandler);

            _fillPatternPickerHandler = new FillPatternPickerHandler
            {
                UiDispatcher = pane.Dispatcher,
                Callback = patterns =>
                {
                    pane.Materials.AllFillPatterns = patterns;
                    // Each fetched list opens the pattern picker straight away, so this event is
                    // raised only when the picker is asked for.
                    pane.MaterialsSection.ShowPatternPicker();
                }
            };
            _fillPatternPickerEvent = ExternalEvent.Create(_fillPatternPickerHandler);

            var revitService = new MaterialsRevitService(
                _allMaterialsHandler, _allMaterialsEvent,
                _materialDetailHandler, _materialDetailEvent,
                _materialEditHandler, _materialEditEvent,
                _appearanceEditHandler, _appearanceEditEvent,
                _openMaterialManagerEvent, _mapMaterialsHandler, _mapMaterialsEvent,
                _keynoteEntriesEvent, _fillPatternPickerEvent);
            pane.Materials.InitializeServices(revitService);
            pane.Materials.Appearance.InitializeServices(revitService);
        }

        /// <summary>
        /// Follow a login change: hide the pane (closing any open popout) or show it again,
        /// as the visibility policy decides from the login state and the remembered open state.
        /// </summary>
        private static void OnLoginStateChanged(object sender, bool isLoggedIn)
        {
            // Settings are reloaded on every login change so the decision uses the stored open
            // state, not a copy cached at startup.
            switch (PanelVisibilityPolicy.ResolveLoginChange(isLoggedIn, ValnoTecPanelSettings.Load().PanelOpen))
            {
                case PanelLoginAction.Hide:
                    // The popout belongs to the panel's UI thread, so closing it is posted to the
                    // dispatcher, while the pane hide runs directly.
                    PanelInstance?.Dispatcher.BeginInvoke(new Action(() => PanelInstance?.CloseOpenPopout()));
                    TryHidePane();
                    break;
                case PanelLoginAction.Show:
                    TryShowPane();
                    break;
            }
        }

        /// <summary>
        /// Bring the pane to the remembered open state, provided the user is logged in.
        /// Called once on the first ViewActivated, when the Revit context is live.
        /// </summary>
        private static void RestorePanelVisibility()
        {
            if (PanelVisibilityPolicy.ShouldShowAtStartup(ValnoTecPanelSettings.Load().PanelOpen,
                _loginService?.IsLoggedIn ?? false))
            {
                TryShowPane();
            }
            else
            {
                TryHidePane();
            }

            // Set after the restore's own show or hide, so visibility changes raised before this
            // point are not taken as the user's choice.
            _visibilityRestored = true;
        }

        /// <summary>
        /// Persist the pane's open state when it is hidden or shown from the Revit side.
        /// Skips visibility changes the policy does not count as the user's decision, such as
        /// those before the first restore or while the application closes.
        /// </summary>
        private static void OnDockableFrameVisibilityChanged(object sender,
            DockableFrameVisibilityChangedEventArgs e)
        {
            if (e.PaneId.Guid != EnvironmentConfig.ValnoTecPanelDockPaneId)
            {
                return;
            }

            // Fall back to the captured UIApplication when the sender is not one.
            var application = sender as UIApplication;
            if (application == null)
            {
                lock (LockObj)
                {
                    application = _uiApplication;
                }
            }
            // Saving needs the first restore done, no quit in progress, a logged-in user and an
            // active document. Hides caused by logout, teardown or an empty session are not saved.
            if (!PanelVisibilityPolicy.ShouldSaveOpenState(_visibilityRestored, _isClosing,
                _loginService?.IsLoggedIn ?? false, application?.ActiveUIDocument != null))
            {
                return;
            }

            var settings = ValnoTecPanelSettings.Load();
            // Writing is skipped when the stored value already matches, so repeated show and hide
            // events do not rewrite the settings file.
            if (settings.PanelOpen == e.DockableFrameShown)
            {
                return;
            }

            settings.PanelOpen = e.DockableFrameShown;
            settings.Save();
        }

        /// <summary>
        /// Mark the quit in progress so the teardown hides that follow are not saved as the
        /// user's preference.
        /// </summary>
        private static void OnApplicationClosing(object sender, ApplicationClosingEventArgs e)
        {
            _isClosing = true;
        }

        /// <summary>
        /// Tear down everything RegisterPanel wired — event subscriptions and the
        /// ExternalEvents.
        /// </summary>
        public static void Shutdown(UIControlledApplication application)
        {
            // Each step isolated: one failed host call must not skip the teardown behind it.
            void Swallow(Action step, string what)
            {
                // A failing step is logged and teardown continues with the next subscription.
                try { step(); }
                catch (Exception ex) { Log.Error($"[ValnoTecPanel] {what}", ex); }
            }

            Swallow(() => application.ViewActivated -= OnViewActivated,
                "Unsubscribing ViewActivated");
            Swallow(() => application.ControlledApplication.DocumentChanged -= OnDocumentChanged,
                "Unsubscribing DocumentChanged");
            Swallow(() => application.ControlledApplication.DocumentOpened -= OnDocumentOpened,
                "Unsubscribing DocumentOpened");
            Swallow(() => application.DockableFrameVisibilityChanged -= OnDockableFrameVisibilityChanged,
                "Unsubscribing DockableFrameVisibilityChanged");
            Swallow(() => application.ApplicationClosing -= OnApplicationClosing,
                "Unsubscribing ApplicationClosing");
            if (_loginService != null)
            {
                Swallow(() => _loginService.OnLoginChanged -= OnLoginStateChanged,
                    "Unsubscribing OnLoginChanged");
                _loginService = null;
            }

            // Unsubscribe SelectionChanged while the live UIApplication handle is still
            // captured — _uiApplication is nulled just below.
            lock (LockObj)
            {
                // SelectionChanged is unsubscribed only if it was actually subscribed, and only
                // through the same UIApplication it was added to.
                if (_uiApplication != null && _selectionEventWired)
                {
                    Swallow(() => _uiApplication.SelectionChanged -= OnSelectionChanged,
                        "Unsubscribing SelectionChanged");
                }
                // Once this is null, TrySetPaneVisibility returns false without touching the pane.
                _uiApplication = null;
                _selectionEventWired = false;
            }

            PanelInstance?.CloseOpenPopout();

            // Clearing the pending flags means a later registration does not flush refreshes
            // queued for this session.
            _refreshTimer?.Stop();
            _refreshTimer = null;
            _entityInfoRefreshPending = false;
            _outlinerRefreshPending = false;
            _materialsRefreshPending = false;
            _keynoteEntriesPending = false;
            _lastActiveDocumentKey = null;
            _lastActiveViewId = 0;

            // Cleared before the ExternalEvents are disposed, so pane visibility calls made during
            // teardown are refused instead of reaching a half-disposed state.
            _isRegistered = false;
            DisposeSlot(ref _viewOperationEvent, ref _viewOperationHandler, nameof(_viewOperationEvent));
            DisposeSlot(ref _entityEditEvent, ref _entityEditHandler, nameof(_entityEditEvent));
            DisposeSlot(ref _fetchFamilyTypesEvent, ref _fetchFamilyTypesHandler, nameof(_fetchFamilyTypesEvent));
            DisposeSlot(ref _changeFamilyTypeEvent, ref _changeFamilyTypeHandler, nameof(_changeFamilyTypeEvent));
            DisposeSlot(ref _refreshEvent, ref _refreshHandler, nameof(_refreshEvent));
            DisposeSlot(ref _outlinerEvent, ref _outlinerHandler, nameof(_outlinerEvent));
            DisposeSlot(ref _outlinerSelectionEvent, ref _outlinerSelectionHandler, nameof(_outlinerSelectionEvent));
            DisposeSlot(ref _outlinerContextMenuEvent, ref _outlinerContextMenuHandler, nameof(_outlinerContextMenuEvent));
            DisposeSlot(ref _allMaterialsEvent, ref _allMaterialsHandler, nameof(_allMaterialsEvent));
            DisposeSlot(ref _materialDetailEvent, ref _materialDetailHandler, nameof(_materialDetailEvent));
            DisposeSlot(ref _materialEditEvent, ref _materialEditHandler, nameof(_materialEditEvent));
            DisposeSlot(ref _appearanceEditEvent, ref _appearanceEditHandler, nameof(_appearanceEditEvent));
            DisposeSlot(ref _openMaterialManagerEvent, ref _openMaterialManagerHandler, nameof(_openMaterialManagerEvent));
            DisposeSlot(ref _mapMaterialsEvent, ref _mapMaterialsHandler, nameof(_mapMaterialsEvent));
            DisposeSlot(ref _keynoteEntriesEvent, ref _keynoteEntriesHandler, nameof(_keynoteEntriesEvent));
            DisposeSlot(ref _fillPatternPickerEvent, ref _fillPatternPickerHandler, nameof(_fillPatternPickerEvent));

            // Cleared last: ScheduleRefresh and FlushPendingRefresh return early from now on, and
            // callbacks that use PanelInstance?. do nothing.
            PanelInstance = null;
        }

        /// <summary>
        /// Releases one ExternalEvent handler slot and clears both fields afterwards, so a
        /// later Shutdown cannot dispose the same ExternalEvent twice.
        /// </summary>
        private static void DisposeSlot<THandler>(ref ExternalEvent evt, ref THandler handler,
            string name) where THandler : class
        {
            SafeDispose(evt, name);
            // Both fields are nulled even when Dispose throws, so the failure is logged once and
            // the slot is never retried.
            evt = null;
            handler = null;
        }

        private static void SafeDispose(ExternalEvent evt, string name)
        {
            try
            {
                // A slot that is already null is skipped, so a second Shutdown only logs nothing
                // and returns.
                evt?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("[ValnoTecPanel] " + name + ".Dispose() failed", ex);
            }
        }

        private static void OnViewActivated(object sender,
            ViewActivatedEventArgs e)
        {
            // The one-shot wiring happens only when the sender is a UIApplication. If it is not,
            // the flag stays false and the next activation tries again.
            if (!_selectionEventWired)
            {
                // Capture UIApplication from the sender on the first view activation.
                if (sender is UIApplication uiApp)
                {
                    CaptureUIApplication(uiApp);

                    if (PanelInstance != null)
                    {
                        // The owner window handle is also set in CaptureUIApplication. This
                        // assignment repeats it for a panel that already exists at capture time.
                        PanelInstance.OwnerWindowHandle = uiApp.MainWindowHandle;
                    }

                    uiApp.SelectionChanged += OnSelectionChanged;
                    _selectionEventWired = true;

                    // Restoring here, not in RegisterPanel, means a live UIApplication is captured
                    // and GetDockablePane can be called.
                    RestorePanelVisibility();
                }
            }

            // Track document and view switches to queue the matching refreshes.
            try
            {
                var document = (sender as UIApplication)?.ActiveUIDocument?.Document;
                // Family documents and invalid documents leave the last recorded document and view
                // untouched, so returning from a family editor is compared against the project
                // seen before.
                if (document == null || !document.IsValidObject || document.IsFamilyDocument) return;

                // An unsaved document has an empty PathName, so its Title serves as the key. The
                // key is compared case-insensitively, so the same file path with different letter
                // case is not counted as a switch.
                var documentKey = string.IsNullOrEmpty(document.PathName) ? document.Title : document.PathName;
                var documentSwitched = !string.Equals(documentKey, _lastActiveDocumentKey,
                    StringComparison.OrdinalIgnoreCase);
                // A missing active view counts as id 0, the same value Shutdown resets to, so the
                // first real view after that is seen as a change.
                var viewId = e.CurrentActiveView?.Id.Value ?? 0L;
                var viewChanged = viewId != _lastActiveViewId;
                _lastActiveDocumentKey = documentKey;
                _lastActiveViewId = viewId;

                if (documentSwitched && _outlinerHandler != null)
                {
                    // The outliner handler is told about the switch before the refresh is raised,
                    // so its next load is delivered with isDocumentSwitch set.
                    _outlinerHandler.IsDocumentSwitch = true;
                }
                if (documentSwitched && _allMaterialsHandler != null)
                {
                    // -1 clears any material target that belonged to the previous document.
                    _allMaterialsHandler.TargetElementId = -1L;
                }
                if (documentSwitched && PanelInstance != null)
                {
                    // Fill patterns belong to the previous document; clear them so the picker
                    // fetches the new document's list when it is next opened.
                    if (PanelInstance.Dispatcher.CheckAccess())
                    {
                        PanelInstance.Materials.AllFillPatterns = Array.Empty<Materials.FillPatternModel>();
                    }
                    else
                    {
                        PanelInstance.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() => PanelInstance.Materials.AllFillPatterns = Array.Empty<Materials.FillPatternModel>()));
                    }
                }

                // Outliner refreshes on any switch; materials only on a document switch.
                if ((documentSwitched || viewChanged))
                {
                    ScheduleRefresh(entityInfo: true, outliner: true, materials: documentSwitched);
                }

                // Keynote entries are fetched again once per document switch.
                if (documentSwitched)
                {
                    // This flag is not part of ScheduleRefresh, but it is flushed on the same
                    // timer tick that the scheduled refresh arms.
                    _keynoteEntriesPending = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ValnoTecPanel] View-activated refresh skipped: {ex.Message}");
            }
        }

        private static void OnSelectionChanged(object sender, Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            // Resolve the selection synchronously, while the document the IDs belong to is
            // still the active one; only applying the result is deferred to the dispatcher.
            try
            {
                // A selection with no valid document is ignored, which leaves the panel showing
                // the last applied selection.
                var document = e.GetDocument();
                if (document == null || !document.IsValidObject)
                {
                    return;
                }

                var resolution = EntityInfo.Services.ElementInspector
                    .ResolveSelection(document, e.GetSelectedElements());

                // Only ApplySelection runs on the dispatcher. The resolution it receives was built
                // on this thread against the document of the event.
                PanelInstance?.Dispatcher.InvokeAsync(() =>
                {
                    try { PanelInstance?.ApplySelection(resolution); }
                    catch (Exception ex) { Log.Error("[ValnoTecPanel] ApplySelection failed", ex); }
                });
            }
            catch (Exception ex)
            {
                Log.Error("[ValnoTecPanel] SelectionChanged handling failed", ex);
            }
        }

        /// <summary>
        /// Revit fires DocumentChanged on every element add/delete/modify. Without this the
        /// panel sections stay frozen on the state captured at document activation.
        /// </summary>
        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var document = e.GetDocument();
                if (document == null || !document.IsValidObject || document.IsFamilyDocument)
                {
                    return;
                }

                // A change event that adds, deletes and modifies nothing schedules no refresh and
                // does not restart the debounce.
                var added = e.GetAddedElementIds().Count;
                var deleted = e.GetDeletedElementIds().Count;
                var modified = e.GetModifiedElementIds().Count;
                if (added == 0 && deleted == 0 && modified == 0)
                {
                    return;
                }

                // Every real edit flags all three sections. The debounce turns a burst of edits
                // into a single fetch of each.
                ScheduleRefresh(entityInfo: true, outliner: true, materials: true);
            }
            catch (Exception ex)
            {
                Log.Warning($"[ValnoTecPanel] Document-changed refresh skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops the process-wide appearance-library cache whenever a document is opened.
        /// </summary>
        private static void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try { MaterialExtractor.InvalidateAppearanceLibraryCache(); }
            catch (Exception ex) { Log.Error("[ValnoTecPanel] Invalidating the appearance library cache", ex); }
        }

        /// <summary>
        /// Debounced entry used by the document-scoped event hooks. Flags a subset of
        /// refreshes and (re)arms the debounce timer.
        /// </summary>
        private static void ScheduleRefresh(bool entityInfo, bool outliner, bool materials)
        {
            if (PanelInstance == null)
            {
                return;
            }

            // The timer is UI-thread only.
            if (!PanelInstance.Dispatcher.CheckAccess())
            {
                // DispatcherTimer and the pending flags are touched only on the UI thread. Calls
                // from other threads re-enter here through the dispatcher at Background priority
                // and return at once.
                PanelInstance.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => ScheduleRefresh(entityInfo, outliner, materials)));
                return;
            }

            // The deferral window starts only when nothing is pending yet. Later calls inside the
            // same burst keep the original start time, so the cap below is measured from the first
            // unflushed change.
            if (!AnyRefreshPending) _firstPendingUtc = DateTime.UtcNow;
            if (entityInfo) _entityInfoRefreshPending = true;
            if (outliner) _outlinerRefreshPending = true;
            if (materials) _materialsRefreshPending = true;

            if (_refreshTimer == null)
            {
                // Background priority lets the tick run after input and rendering work queued on
                // the dispatcher. The timer is created lazily, once per registration; Shutdown
                // nulls it.
                _refreshTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(RefreshDebounceMs)
                };
                _refreshTimer.Tick += (_, _) =>
                {
                    // Stop first so the tick is one-shot. FlushPendingRefresh restarts the timer
                    // itself if an entity-info refresh is still held back.
                    _refreshTimer.Stop();
                    FlushPendingRefresh();
                };
            }

            // Trailing edge with a ceiling: bursts coalesce into one fetch, while continuous
            // changes still flush once RefreshMaxDeferralMs has passed.
            if ((DateTime.UtcNow - _firstPendingUtc).TotalMilliseconds >= RefreshMaxDeferralMs && _refreshTimer.IsEnabled)
            {
                return; // Cap hit — let the already-armed tick flush.
            }

            // Stop then Start restarts the interval from now. That is the trailing edge: the flush
            // waits for 300 ms of quiet.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Raise queued refreshes whose target is on screen. Called on the debounce tick and
        /// again when the panel becomes visible.
        /// </summary>
        internal static void FlushPendingRefresh()
        {
            if (PanelInstance == null)
            {
                return;
            }

            // A pending user edit in the entity browser holds back its refresh, so a fetched
            // selection cannot overwrite unsaved input. The flag stays set so a later flush
            // retries it.
            if (_entityInfoRefreshPending && PanelInstance.IsVisible
                && !PanelInstance.HasPendingUserEdit && TryRaise(_refreshEvent))
            {
                _entityInfoRefreshPending = false;
            }

            // Outliner and materials refresh only while their section is on screen. Otherwise the
            // flag stays set until the panel becomes visible and triggers another flush.
            if (_outlinerRefreshPending && PanelInstance.IsOutlinerOnScreen() && TryRaise(_outlinerEvent))
            {
                _outlinerRefreshPending = false;
            }

            if (_materialsRefreshPending && PanelInstance.IsMaterialsOnScreen() && TryRaise(_allMaterialsEvent))
            {
                _materialsRefreshPending = false;
            }

            // Keynote entries have no visibility gate. They are fetched on the first flush after a
            // document switch, whether or not the materials section is shown.
            if (_keynoteEntriesPending && TryRaise(_keynoteEntriesEvent))
            {
                _keynoteEntriesPending = false;
            }

            // Nothing is left to deliver, so the timer is stopped and the next ScheduleRefresh
            // starts a new deferral window.
            if (!AnyRefreshPending)
            {
                _refreshTimer?.Stop();
                return;
            }

            // A pending user edit holds back the entity-info refresh; keep the timer running
            // so it is retried.
            if (_entityInfoRefreshPending && PanelInstance.IsVisible && PanelInstance.HasPendingUserEdit)
            {
                _refreshTimer?.Start();
            }
        }

        /// <summary>
        /// Raise an ExternalEvent, reporting whether the request was accepted or is pending. A
        /// null event reports false, so its dirty flag keeps riding for the next flush.
        /// </summary>
        private static bool TryRaise(ExternalEvent evt)
        {
            // A null event gives a null state, which matches neither case, so the call returns
            // false.
            var state = evt?.Raise();
            // Pending also counts as delivered: the request is already queued with Revit, so
            // raising again would add nothing. A flag is cleared only when this returns true.
            return state is ExternalEventRequest.Accepted or ExternalEventRequest.Pending;
        }

        private static bool AnyRefreshPending
            => _entityInfoRefreshPending || _outlinerRefreshPending || _materialsRefreshPending
               || _keynoteEntriesPending;

        /// <summary>
        /// Store the live UIApplication for later pane visibility changes and hand its main
        /// window handle to the panel.
        /// </summary>
        public static void CaptureUIApplication(UIApplication uiApplication)
        {
            lock (LockObj)
            {
                _uiApplication = uiApplication;
            }

            if (PanelInstance != null)
            {
                PanelInstance.OwnerWindowHandle = uiApplication.MainWindowHandle;
            }
        }

        /// <summary>
        /// Show the ValnoTec Panel pane. Returns true if the pane is now (or was already)
        /// shown, false on failure or if registration never happened. Idempotent.
        /// </summary>
        public static bool TryShowPane() => TrySetPaneVisibility(PaneVisibilityAction.Show);

        /// <summary>
        /// Hide the ValnoTec Panel pane. Returns true on success.
        /// </summary>
        public static bool TryHidePane() => TrySetPaneVisibility(PaneVisibilityAction.Hide);

        /// <summary>
        /// Toggle the ValnoTec Panel pane based on its current visibility.
        /// </summary>
        public static bool TryTogglePane() => TrySetPaneVisibility(PaneVisibilityAction.Toggle);

        /// <summary>
        /// Map a requested pane action (show / hide / toggle) onto the DockablePane
        /// APIs, looking the pane up through the captured UIApplication each time.
        /// </summary>
        private static bool TrySetPaneVisibility(PaneVisibilityAction action)
        {
            UIApplication ui;
            lock (LockObj)
            {
                ui = _uiApplication;
            }

            // Before the first ViewActivated there is no UIApplication. The request then returns
            // false quietly, with no dialog.
            if (ui == null)
            {
                return false;
            }

            if (!_isRegistered)
            {
                TaskDialog.Show(UiStrings.PaneValnoTecPanelTitle, UiStrings.PaneLoadFailed);
                return false;
            }

            try
            {
                var paneId = new DockablePaneId(EnvironmentConfig.ValnoTecPanelDockPaneId);
                // The pane is looked up on every call and not cached, because a DockablePane is
                // only reached through the live UIApplication.
                var pane = ui.GetDockablePane(paneId);
                switch (action)
                {
                    case PaneVisibilityAction.Show:   pane.Show(); break;
                    case PaneVisibilityAction.Hide:   pane.Hide(); break;
                    case PaneVisibilityAction.Toggle:
                        // Toggle reads the pane's current shown state, so it also follows the user
                        // closing the pane from the Revit side.
                        if (pane.IsShown()) pane.Hide(); else pane.Show();
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                // A host failure is shown to the user and reported as false. It is not rethrown.
                TaskDialog.Show(UiStrings.PaneValnoTecPanelTitle, UiStrings.CommonMessageWithDetails(UiStrings.PaneVisibilityUpdateFailed, ex.Message));
                return false;
            }
        }

        private enum PaneVisibilityAction { Show, Hide, Toggle }
    }
}
