using System;
using System.Windows;
using System.Windows.Interop;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// Opens the Info window: one at a time, parented to the Revit window, as a modal dialog;
/// a dialog that fails to open is reported to the user — an action with no visible result
/// would be ignored.
/// </summary>
internal static class InfoWindowLauncher
{
    /// <summary>
    /// Only one window is tracked; it is set just while the modal run lasts and cleared in finally.
    /// </summary>
    private static Window? s_open;

    public static bool IsOpen => s_open != null;

    /// <summary>
    /// Shows the window, parented to <paramref name="owner"/>; returns false when one is already
    /// open and was only brought forward.
    /// </summary>
    /// <remarks>
    /// <paramref name="show"/> is the seam the tests drive: the default shows the window modally,
    /// and a test supplies a function that returns immediately, exercising the single-instance
    /// gate and the release of it.
    /// </remarks>
    public static bool Show(Func<Window> create, IntPtr owner, Func<Window, bool?>? show = null)
    {
        ArgumentNullException.ThrowIfNull(create);

        // The check and the release must stay on this thread.
        var open = s_open;
        // A second request brings the existing window forward instead of stacking another dialog.
        if (open != null)
        {
            Activate(open);
            return false;
        }

        var window = create();
        // A zero handle means no owner, and the window opens without a parent.
        if (owner != IntPtr.Zero)
        {
            var helper = new WindowInteropHelper(window);
            helper.Owner = owner;
        }

        s_open = window;
        try
        {
            // The seam takes `bool?` because `ShowDialog` returns a nullable bool.
            (show ?? (w => w.ShowDialog()))(window);
        }
        catch
        {
            // A modal run that threw would otherwise leave the window on screen with nothing
            // to own it.
            CloseQuietly(window);
            // Rethrown after closing, so TryShow still sees and reports the original failure.
            throw;
        }
        finally
        {
            // Cleared on every exit, thrown or not, so a failed run never blocks the next open.
            s_open = null;
        }

        return true;
    }

    /// <summary>
    /// <see cref="Show"/>, reporting a failure to the user rather than throwing into the add-in.
    /// An action with no visible result would be ignored by the user.
    /// </summary>
    public static bool TryShow(
        Func<Window> create, IntPtr owner, Action<string> reportFailure, Func<Window, bool?>? show = null)
    {
        ArgumentNullException.ThrowIfNull(reportFailure);

        try
        {
            Show(create, owner, show);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("The Info window could not be opened", ex);
            try
            {
                // The message includes the temp path, where the logs that recorded the failure are
                // looked for.
                reportFailure(UiStrings.InfoOpenFailed(Utils.GetTempPath()));
            }
            catch (Exception reportEx)
            {
                // Reporting a failure to report a failure is the last resort left; the Log above
                // already recorded what failed.
                Log.Warning($"[INFO] The user could not be told that the Info window failed to open: {reportEx.Message}");
            }

            return false;
        }
    }

    private static void CloseQuietly(Window window)
    {
        try
        {
            window.Close();
        }
        catch (Exception closeEx)
        {
            // Already unwinding a shown-window failure; a second one must not mask the first.
            Log.Warning($"[INFO] The Info window could not be closed after an error: {closeEx.Message}");
        }
    }

    // Brings the open window back from minimised and to the front.
    private static void Activate(Window window)
    {
        try
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Activate();
        }
        catch (Exception ex)
        {
            Log.Warning($"[INFO] The open Info window could not be brought to the front: {ex.Message}");
        }
    }
}
