using System.Windows;
using System.Windows.Controls;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Modal progress dialog for a single Trimble Connect file download: status text, a progress bar
/// (indeterminate until the size is known), percentage, and a Cancel button. The download runs on
/// the caller's task; this window only displays progress and signals cancellation. Closes itself
/// when the download settles, so the caller can write a result message afterwards.
/// </summary>
public partial class ConnectDownloadDialog : Window
{
    private readonly CancellationTokenSource _cts = new();
    private bool _closed;

    /// <summary>Signalled by Cancel (and by closing the window with the X button).</summary>
    public CancellationToken CancellationToken => _cts.Token;

    /// <summary>
    /// A null title keeps the XAML title.
    /// </summary>
    public ConnectDownloadDialog(string fileName) : this(UiStrings.ConnectDownloadingFile(fileName), null)
    {
    }

    private ConnectDownloadDialog(string statusText, string? title)
    {
        // Culture is applied before InitializeComponent so the loaded XAML picks it up; the theme
        // needs the built controls, so it comes after.
        WpfCulture.Apply(this);
        InitializeComponent();
        WpfTheme.Apply(this);
        StatusText.Text = statusText;
        if (title != null)
            Title = title;
        // Sets _closed so later CloseSafe calls skip Close on a window that is already closed.
        Closed += (_, _) =>
        {
            // Closing the window is reached only once the download settled (CloseSafe), so this
            // cancel is a no-op then; on a user-initiated close (the X button) it stops the download.
            _closed = true;
            _cts.Cancel();
        };
    }

    /// <summary>For a 3D Warehouse download: the window header reads "3D Warehouse".</summary>
    public static ConnectDownloadDialog ForWarehouse(string fileName) =>
        new(UiStrings.WarehouseDownloadingFile(fileName), "3D Warehouse");

    /// <summary>Updates the bar and percentage. A non-positive total keeps the indeterminate bar.</summary>
    public void ReportProgress(long bytesReceived, long totalBytes)
    {
        // A zero or negative total means the size is unknown, so the bar stays indeterminate and
        // no percentage is shown.
        if (totalBytes <= 0)
            return;

        Progress.IsIndeterminate = false;
        Progress.Maximum = totalBytes;
        // Clamped so an overshooting count never shows over 100%; e.g. 1,500 of 1,000 bytes shows
        // 100%.
        Progress.Value = Math.Min(bytesReceived, totalBytes);
        // Truncates toward zero: 999 of 1,000 bytes shows 99%, not 100%.
        PercentText.Text = $"{(int)(Progress.Value * 100 / totalBytes)}%";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = UiStrings.ConnectCancelling;
        // Disabled so repeated clicks cannot cancel twice; the window stays open until the caller
        // closes it.
        CancelButton.IsEnabled = false;
        _cts.Cancel();
    }

    /// <summary>
    /// Closes the dialog so the caller can report the result. Safe from the UI thread or a
    /// background one (the download may settle on either); a second call is ignored.
    /// </summary>
    public void CloseSafe()
    {
        if (Dispatcher.CheckAccess())
            CloseOnce();
        else
            Dispatcher.Invoke(CloseOnce);
    }

    private void CloseOnce()
    {
        if (_closed)
            return;
        Close();
    }
}
