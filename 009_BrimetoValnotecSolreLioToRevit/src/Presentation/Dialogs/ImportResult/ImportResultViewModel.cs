using System.Diagnostics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.ImportResult;

/// <summary>
/// The shell-facing view model for the import result pop-up: exposes the report as display
/// properties (kind, title, message, the object list, the selectable count) and the three
/// buttons; nothing here knows XAML.
/// </summary>
internal sealed class ImportResultViewModel : ViewModelBase
{
    private readonly ImportResultReport _report;

    /// <summary>Creates the view model over a report; only <see cref="ImportResultReport.LogFilePath"/> is handed to the shell seam.</summary>
    /// <param name="report">The report to present.</param>
    /// <param name="shell">Where the Open log button's file reveal goes.</param>
    public ImportResultViewModel(ImportResultReport report, IImportResultShell shell)
    {
        _report = report ?? throw new System.ArgumentNullException(nameof(report));
        System.ArgumentNullException.ThrowIfNull(shell);
        // The path is read from the report when the button is pressed; the can-execute check keeps
        // it from being blank there.
        OpenLogCommand = new RelayCommand(_ => shell.RevealFile(_report.LogFilePath), _ => HasLogFile);
        // The view model never closes anything itself; it only reports the choice and the dialog
        // acts on it.
        SelectCommand = new RelayCommand(_ => CloseRequested?.Invoke(ImportResultChoice.SelectInRevit));
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(ImportResultChoice.Close));
    }

    /// <summary>Raised when a button is pressed; the dialog shell records the choice and closes itself.</summary>
    public event System.Action<ImportResultChoice>? CloseRequested;

    /// <summary>The dialog heading.</summary>
    public string Title => _report.Title;

    /// <summary>Success, error or warning, for the coloured panel.</summary>
    public ImportResultKind Kind => _report.Kind;

    /// <summary>The message body.</summary>
    public string Message => _report.Message;

    /// <summary>The imported object names, as Revit reported them.</summary>
    public System.Collections.Generic.IReadOnlyList<string> ObjectNames => _report.ObjectNames;

    /// <summary>True when there are object names to list.</summary>
    public bool HasObjects => _report.ObjectNames.Count > 0;

    /// <summary>Heading above the object list, with the count.</summary>
    public string ObjectsHeader => UiStrings.ImportResultObjectsHeader(_report.ObjectNames.Count);

    /// <summary>True when there is at least one object Revit can select.</summary>
    public bool HasSelectable => _report.SelectableObjectCount > 0;

    /// <summary>The Select in Revit button caption with the selectable count.</summary>
    public string SelectLabel => UiStrings.ImportResultSelectInRevit(_report.SelectableObjectCount);

    /// <summary>True when there is a log file to show.</summary>
    public bool HasLogFile => !string.IsNullOrWhiteSpace(_report.LogFilePath);

    /// <summary>Reveals the log file (or its folder) in the shell; disabled without a log path.</summary>
    public RelayCommand OpenLogCommand { get; }

    /// <summary>Closes with the Select in Revit choice.</summary>
    public RelayCommand SelectCommand { get; }

    /// <summary>Closes with no action.</summary>
    public RelayCommand CloseCommand { get; }
}

/// <summary>The real shell actions: Windows Explorer.</summary>
internal sealed class ImportResultShell : IImportResultShell
{
    /// <summary>
    /// Injected so tests can record the start info without launching Explorer.
    /// </summary>
    private readonly System.Action<ProcessStartInfo> _start;

    /// <summary>Creates the shell over <see cref="Process.Start(ProcessStartInfo)"/>.</summary>
    public ImportResultShell()
        : this(info =>
        {
            using Process? process = Process.Start(info);
        })
    {
    }

    /// <summary>Test seam: the start-a-process action.</summary>
    /// <param name="start">The action that launches the process.</param>
    internal ImportResultShell(System.Action<ProcessStartInfo> start) => _start = start;

    /// <summary>
    /// Reveals the file with Explorer's /select switch, so the user lands in the log folder;
    /// falls back to the folder when the file is missing.
    /// </summary>
    /// <param name="path">Absolute path of the log file.</param>
    public void RevealFile(string path)
    {
        try
        {
            string startFile;
            string arguments;
            if (System.IO.File.Exists(path))
            {
                // The full path to explorer.exe is built from the Windows folder, because with
                // UseShellExecute false the name alone would depend on the search path.
                startFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe");
                // The path is quoted so spaces in it survive the command line.
                arguments = "/select,\"" + path + "\"";
            }
            else
            {
                string? directory = System.IO.Path.GetDirectoryName(path);
                // An empty directory, for example from a bare file name, or a missing folder only
                // gets a warning; no Explorer window opens.
                if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory))
                {
                    Domain.Log.Warning($"[RESULT] The log file and its folder do not exist: {path}");
                    return;
                }

                startFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe");
                arguments = "\"" + directory + "\"";
            }

            _start(new ProcessStartInfo { FileName = startFile, Arguments = arguments, UseShellExecute = false });
        }
        catch (System.Exception error)
        {
            // Showing the log is a courtesy; the dialog stays usable either way.
            Domain.Log.Warning($"[RESULT] Could not show the log file {path}: {error.Message}");
        }
    }
}
