/*
 * Static coordinator between Revit's dockable pane and the ConnectPanel. Register adds the pane
 * provider and subscribes to three application events. The UIApplication captured on the first
 * view activation, or through CaptureUIApplication, is needed for every later show and hide, and
 * until it exists those calls return false. On that first activation the pane's open state is
 * restored from settings. Afterwards the user's visibility changes are written back, except while
 * the panel is popped out or Revit is closing. The panel's Detached event hides the pane, Returned
 * shows it again, and Shutdown reverses the subscriptions and closes any pop-out.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Configuration;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

/// <summary>
/// Framework-owned pane for current Trimble Connect valnotec UI.
/// </summary>
internal static class ConnectPanelController
{
    /// <summary>
    /// Read and written only under LockObj; null until the first view activation or an explicit
    /// capture.
    /// </summary>
    private static UIApplication? _uiApplication;
    /// <summary>
    /// Set by Register and cleared by Shutdown; TrySetPaneVisibility refuses to act while it is
    /// false.
    /// </summary>
    private static bool _isRegistered;
    /// <summary>
    /// Until the saved state has been applied, visibility events are not recorded, so earlier pane
    /// changes cannot overwrite the saved setting.
    /// </summary>
    private static bool _visibilityRestored;
    /// <summary>
    /// Set once the application begins closing, so visibility changes after that point do not
    /// overwrite the saved open state.
    /// </summary>
    private static bool _isClosing;

    internal static ConnectPanel? PanelInstance { get; private set; }

    internal static void AttachPanel(ConnectPanel panel)
    {
        PanelInstance = panel;
        lock (LockObj)
        {
            // If the application is already captured, the handle is copied now; otherwise
            // CaptureUIApplication copies it later, so both orders work.
            if (_uiApplication != null)
                panel.OwnerWindowHandle = _uiApplication.MainWindowHandle;
        }
        // Detaching hides the docked pane, since its content now lives in the pop-out; returning
        // shows the pane again.
        panel.Detached += OnPanelDetached;
        panel.Returned += OnPanelReturned;
    }

    private static void OnPanelDetached()
    {
        TrySetPaneVisibility(PaneVisibilityAction.Hide);
    }

    private static void OnPanelReturned()
    {
        TrySetPaneVisibility(PaneVisibilityAction.Show);
    }

    public static void Register(UIControlledApplication application)
    {
        var provider = new TrimbleConnectDockablePaneProvider();
        application.RegisterDockablePane(
            new DockablePaneId(EnvironmentConfig.TrimbleConnectDockPaneId),
            UiStrings.PaneValnoTecPanelTitle,
            provider);

        // The flags are reset so that registering again after Shutdown runs the restore step
        // again.
        _isRegistered = true;
        _visibilityRestored = false;
        _isClosing = false;
        application.ViewActivated += OnViewActivated;
        application.DockableFrameVisibilityChanged += OnDockableFrameVisibilityChanged;
        application.ApplicationClosing += OnApplicationClosing;
    }

    public static void Shutdown(UIControlledApplication application)
    {
        // Each unsubscribe has its own try block, so one failure does not stop the remaining ones.
        try
        {
            application.ViewActivated -= OnViewActivated;
        }
        catch (Exception ex)
        {
            Log.Error("[ConnectPanel] Unsubscribing ViewActivated", ex);
        }

        try
        {
            application.DockableFrameVisibilityChanged -= OnDockableFrameVisibilityChanged;
        }
        catch (Exception ex)
        {
            Log.Error("[ConnectPanel] Unsubscribing DockableFrameVisibilityChanged", ex);
        }

        try
        {
            application.ApplicationClosing -= OnApplicationClosing;
        }
        catch (Exception ex)
        {
            Log.Error("[ConnectPanel] Unsubscribing ApplicationClosing", ex);
        }

        if (PanelInstance != null)
        {
            // The handlers are removed before the pop-out is closed, so nothing raised while it
            // closes reaches the pane.
            PanelInstance.Detached -= OnPanelDetached;
            PanelInstance.Returned -= OnPanelReturned;
            PanelInstance.CloseOpenPopout();
        }
        PanelInstance = null;
        lock (LockObj)
        {
            _uiApplication = null;
        }
        _isRegistered = false;
    }

    public static void CaptureUIApplication(UIApplication uiApplication)
    {
        lock (LockObj)
        {
            _uiApplication = uiApplication;
        }

        // Keeps an already attached panel's owner handle in step with the newly captured
        // application.
        if (PanelInstance != null)
            PanelInstance.OwnerWindowHandle = uiApplication.MainWindowHandle;
    }

    public static bool TryTogglePane()
    {
        var panel = PanelInstance;
        // While the panel is popped out, the pane itself is hidden, so the command focuses the
        // pop-out and reports success instead of toggling.
        if (panel != null && panel.IsDetached)
        {
            panel.FocusDetachedWindow();
            return true;
        }

        // Only this user command passes reportFailure, so only it shows an error dialog.
        return TrySetPaneVisibility(PaneVisibilityAction.Toggle, reportFailure: true);
    }

    private static void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        // Acts only on the first activation whose sender is a UIApplication; later activations
        // return at once.
        if (_visibilityRestored || sender is not UIApplication uiApplication)
            return;

        CaptureUIApplication(uiApplication);
        RestorePaneVisibility();
    }

    private static void RestorePaneVisibility()
    {
        TrySetPaneVisibility(ValnoTecPanelSettings.Load().ConnectPanelOpen
            ? PaneVisibilityAction.Show
            : PaneVisibilityAction.Hide);
        // Set after the show or hide call, so the frame change that call causes is not written
        // back to settings.
        _visibilityRestored = true;
    }

    private static void OnDockableFrameVisibilityChanged(object? sender, DockableFrameVisibilityChangedEventArgs e)
    {
        // Ignores changes made before the restore step and changes made during shutdown.
        if (!_visibilityRestored || _isClosing)
            return;

        if (e.PaneId.Guid != EnvironmentConfig.TrimbleConnectDockPaneId)
            return;

        // Popping out hides the pane; without this check, that hide would be saved as the user
        // closing it.
        if (PanelInstance is { IsDetached: true })
            return;

        // Falls back to the captured application when the sender is not a UIApplication.
        var uiApplication = sender as UIApplication;
        if (uiApplication == null)
        {
            lock (LockObj)
            {
                uiApplication = _uiApplication;
            }
        }

        // With no active document, nothing is saved.
        if (uiApplication?.ActiveUIDocument == null)
            return;

        var settings = ValnoTecPanelSettings.Load();
        // Skips the write when the stored value already matches the frame's new state.
        if (settings.ConnectPanelOpen == e.DockableFrameShown)
            return;

        settings.ConnectPanelOpen = e.DockableFrameShown;
        settings.Save();
    }

    private static void OnApplicationClosing(object? sender, ApplicationClosingEventArgs e)
    {
        _isClosing = true;
    }

    private static bool TrySetPaneVisibility(PaneVisibilityAction action, bool reportFailure = false)
    {
        UIApplication? uiApplication;
        lock (LockObj)
        {
            uiApplication = _uiApplication;
        }

        // Before an application is captured this returns false silently, even when reportFailure
        // is set.
        if (uiApplication == null)
            return false;

        if (!_isRegistered)
        {
            if (reportFailure)
                TaskDialog.Show(UiStrings.ConnectHeader, UiStrings.CommandTrimbleConnectVisibilityFailed);
            return false;
        }

        try
        {
            var paneId = new DockablePaneId(EnvironmentConfig.TrimbleConnectDockPaneId);
            var pane = uiApplication.GetDockablePane(paneId);
            switch (action)
            {
                case PaneVisibilityAction.Show:
                    pane.Show();
                    break;

                case PaneVisibilityAction.Hide:
                    pane.Hide();
                    break;

                case PaneVisibilityAction.Toggle:
                    // Toggle reads the current state: a shown pane is hidden and a hidden pane is
                    // shown.
                    if (pane.IsShown())
                        pane.Hide();
                    else
                        pane.Show();
                    break;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Failures are always logged; a dialog with the exception message appears only when
            // reportFailure is set.
            Log.Error("[ConnectPanel] Updating the pane's visibility", ex);
            if (reportFailure)
            {
                TaskDialog.Show(
                    UiStrings.ConnectHeader,
                    UiStrings.CommonMessageWithDetails(UiStrings.CommandTrimbleConnectVisibilityFailed, ex.Message));
            }

            return false;
        }
    }

    /// <summary>
    /// Guards _uiApplication only; the boolean flags and PanelInstance are accessed outside it.
    /// </summary>
    private static readonly object LockObj = new();
    private enum PaneVisibilityAction
    {
        Show,
        Hide,
        Toggle,
    }
}
