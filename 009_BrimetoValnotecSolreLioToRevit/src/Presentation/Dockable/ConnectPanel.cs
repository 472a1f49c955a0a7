/*
 * Wraps a body element in one expandable section, saves its collapsed state in the panel settings,
 * and can move the section's content into a separate pop-out window and back. Popping out takes
 * the content out of the expander and hands it to a pop-out window along with ReturnSection as the
 * callback, then raises Detached. ReturnSection puts returned content back into the expander and
 * raises Returned. The _popout field is the shared state: IsDetached is true exactly while it is
 * non-null. Dialogs and pop-outs are parented to the enclosing WPF window, or, when there is none,
 * to the native handle in OwnerWindowHandle.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// Current connect content hosted in the Revit overlay.
/// </summary>
public sealed class ConnectPanel : UserControl, IValnoTecPanelSectionHost
{
    /// <summary>
    /// Native window handle used as owner only when no WPF window encloses the panel; while it is
    /// zero, such windows are shown without an owner.
    /// </summary>
    internal IntPtr OwnerWindowHandle { get; set; }

    internal bool IsDetached => _popout != null;

    internal event Action? Detached;

    internal event Action? Returned;

    public ConnectPanel(UIElement body)
    {
        WpfCulture.Apply(this);
        WpfTheme.Apply(this);
        MinWidth = 220;
        UseLayoutRounding = true;
        FontFamily = new FontFamily("Open Sans, Segoe UI");
        SetResourceReference(BackgroundProperty, "Theme.Surface");
        SetResourceReference(ForegroundProperty, "Theme.TextPrimary.000000");

        _tray.HostPanel = this;
        _tray.SetBody(body);
        Content = _tray;
        // The saved state is applied before the handlers are attached, so restoring it here does
        // not trigger a save.
        _tray.Expander.IsExpanded = !ValnoTecPanelSettings.Load().IsCollapsed("TrimbleConnect");
        _tray.Expander.Expanded += OnExpansionChanged;
        _tray.Expander.Collapsed += OnExpansionChanged;
    }

    private void OnExpansionChanged(object sender, RoutedEventArgs e)
    {
        // Settings are reloaded on each toggle, so only the collapsed flag for this section's tag
        // is changed before saving.
        var settings = ValnoTecPanelSettings.Load();
        settings.SetCollapsed("TrimbleConnect", !_tray.Expander.IsExpanded);
        settings.Save();
    }

    internal void CloseOpenPopout()
    {
        try
        {
            // Any failure while closing is logged and swallowed, and _popout is cleared either
            // way, so IsDetached reports false afterwards.
            _popout?.Close();
        }
        catch (Exception ex)
        {
            Log.Error("[ConnectPanel] Closing the detached window", ex);
        }

        _popout = null;
    }

    private readonly ConnectSectionView _tray = new();
    private DockerPopoutWindow? _popout;

    public void PopoutSection(string? sectionTag)
    {
        // Only the one section tag this panel hosts is handled; any other tag, including null, is
        // ignored.
        if (sectionTag != "TrimbleConnect")
            return;

        // A second pop-out request while detached brings the existing window forward instead of
        // creating another one.
        if (_popout != null)
        {
            FocusDetachedWindow();
            return;
        }

        if (_tray.Expander.Content is not FrameworkElement content)
            return;

        // The content is removed from the expander first, because a WPF element can have only one
        // logical parent and the pop-out must host it.
        _tray.Expander.Content = null;
        var popout = new DockerPopoutWindow("TrimbleConnect", content, ReturnSection);
        SetOwner(popout);
        // The field is set before Detached is raised, so handlers already see IsDetached as true.
        _popout = popout;
        popout.Show();
        Detached?.Invoke();
    }

    internal void FocusDetachedWindow()
    {
        if (_popout == null)
            return;

        // A minimized window is restored first so that activating it actually puts it on screen.
        if (_popout.WindowState == WindowState.Minimized)
            _popout.WindowState = WindowState.Normal;

        _popout.Activate();
    }

    private void ReturnSection(string sectionTag, FrameworkElement? content)
    {
        // _popout is cleared before Returned fires, so listeners see IsDetached as false; null
        // content leaves the expander empty.
        _popout = null;
        if (content != null)
            _tray.Expander.Content = content;

        Returned?.Invoke();
    }

    public void SetAllSectionsExpanded(bool expanded)
    {
        _tray.Expander.IsExpanded = expanded;
    }

    // The connect panel always shows all its sections; there is nothing to
    // manage, so the manage-trays entry is a no-op.
    public void ShowManageTrays()
    {
    }

    public bool ShowDialogWithOwner(Window dialog)
    {
        SetOwner(dialog);
        // ShowDialog returns a nullable bool, and only an explicit true counts as accepted.
        return dialog.ShowDialog() == true;
    }

    public bool ShowFileDialogWithOwner(CommonDialog dialog)
    {
        var owner = Window.GetWindow(this);
        // File dialogs use only the WPF window as owner; without one they open unowned, and the
        // native handle is not used.
        return owner == null ? dialog.ShowDialog() == true : dialog.ShowDialog(owner) == true;
    }

    /// <summary>
    /// Parents one of our dialogs to the right window.
    ///
    /// When the panel lives inside Revit's dockable frame there is no WPF window
    /// above us, so the Revit main window is used instead.
    /// </summary>
    /// <param name="window">The window to show.</param>
    private void SetOwner(Window window)
    {
        var owner = Window.GetWindow(this);
        if (owner != null)
        {
            window.Owner = owner;
            return;
        }

        try
        {
            // With no handle captured yet, the window stays unowned; any interop failure is logged
            // rather than thrown.
            if (OwnerWindowHandle != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = OwnerWindowHandle;
            }
        }
        catch (Exception ex)
        {
            Log.Error("[ConnectPanel] Parenting a window to Revit's main window", ex);
        }
    }
}
