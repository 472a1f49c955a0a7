using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using UiTheme = Brimeto.Valnotec.SolreLioToRevit.Domain.Theme.UiTheme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

/// <summary>
/// Dresses a standalone window's title bar to match the theme through the DWM
/// immersive dark mode attribute.
/// </summary>
internal static class TitleBarTheme
{
    /// <summary>
    /// DWM attribute id; the value written is 1 for Dark and 0 for Light.
    /// </summary>
    private const int UseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Apply(Window window, UiTheme theme)
    {
        var handle = new WindowInteropHelper(window).Handle;

        // The handle exists only after the window's source is initialized; before Show it is zero.
        if (handle != IntPtr.Zero)
        {
            Set(handle, theme);
            return;
        }

        // No window handle yet: dress the title bar once there is one, with the
        // theme the window carries then.
        window.SourceInitialized -= OnSourceInitialized;
        window.SourceInitialized += OnSourceInitialized;
    }

    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.SourceInitialized -= OnSourceInitialized;
        // Reads the theme at that moment, so a change made before the handle appears is the one
        // that gets applied.
        Set(new WindowInteropHelper(window).Handle, ThemeProperties.GetTheme(window));
    }

    private static void Set(nint handle, UiTheme theme)
    {
        try
        {
            var value = theme == UiTheme.Dark ? 1 : 0;
            // The HRESULT is ignored; a failing call leaves the default title bar.
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref value, sizeof(int));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without the DWM call the title bar keeps its default look.
        }
    }
}
