/*
 * Hands web addresses and folder paths to the operating system shell through a replaceable start
 * action. Both methods log a Warning and return rather than throw, whether the input is refused or
 * the start itself fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// Opens a web page or a folder in the OS. Any failure is a Warning and the dialog stays open
/// — these are user actions, not bugs.
/// </summary>
internal sealed class InfoShell : IInfoShell
{
    /// <summary>
    /// The action that actually launches; the default disposes the returned Process at once, so no
    /// handle is kept.
    /// </summary>
    private readonly Action<ProcessStartInfo> _start;

    public InfoShell() : this(info => { using (Process.Start(info)) { } })
    {
    }

    /// <summary>
    /// Lets a caller substitute the start action, so nothing real is launched.
    /// </summary>
    internal InfoShell(Action<ProcessStartInfo> start) => _start = start;

    public void OpenUrl(string url)
    {
        // Only absolute http or https addresses pass: a relative "page.html" or a "file:" address
        // is refused and logged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Log.Warning($"[INFO] Refused to open an address that is not http(s): {url}");
            return;
        }

        try
        {
            _start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning($"[INFO] Could not open {uri.AbsoluteUri}: {ex.Message}");
        }
    }

    public void OpenFolder(string path)
    {
        try
        {
            // A null, empty or missing path counts as not existing, so it is logged rather than
            // handed to the shell.
            if (!Directory.Exists(path))
            {
                Log.Warning($"[INFO] The folder does not exist: {path}");
                return;
            }
            _start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning($"[INFO] Could not open the folder {path}: {ex.Message}");
        }
    }
}
