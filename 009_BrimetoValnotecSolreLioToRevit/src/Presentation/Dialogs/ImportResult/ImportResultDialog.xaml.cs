using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.ImportResult;

/// <summary>
/// The import result pop-up. Rendered by WPF, owned by the Revit window, themed like its
/// siblings, with a system icon that matches the kind of result.
/// </summary>
internal partial class ImportResultDialog : Window
{
    /// <summary>Creates the dialog over a prepared view model and gives it the native icon of the result.</summary>
    /// <param name="viewModel">What the options command built.</param>
    public ImportResultDialog(ImportResultViewModel viewModel)
    {
        // The culture is applied before InitializeComponent so bindings parse and format with it
        // from the first render; the theme needs the built tree, so it follows.
        Presentation.Localization.WpfCulture.Apply(this);
        InitializeComponent();
        Presentation.Theme.WpfTheme.Apply(this);
        DataContext = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
        // The subscription lives as long as the view model; each dialog gets a fresh view model
        // from Show, so nothing outlives the window.
        viewModel.CloseRequested += OnCloseRequested;

        // The picture in the panel reflects the outcome: information, error or warning.
        TrySetIcon(viewModel.Kind);
    }

    /// <summary>The choice the user made.</summary>
    public ImportResultChoice Choice { get; private set; }

    /// <summary>
    /// Shows the dialog modally, owned by Revit's main window, and returns the user's choice.
    /// </summary>
    /// <param name="report">The report to present.</param>
    /// <param name="revitWindowHandle">Revit's main window handle; zero to leave the owner unset.</param>
    /// <param name="shell">Optional shell; defaults to <see cref="ImportResultShell"/>.</param>
    public static ImportResultChoice Show(ImportResultReport report, nint revitWindowHandle, IImportResultShell? shell = null)
    {
        var dialog = new ImportResultDialog(new ImportResultViewModel(report, shell ?? new ImportResultShell()));
        // Zero leaves the owner unset, so the dialog still shows but is not tied to the Revit
        // window.
        if (revitWindowHandle != System.IntPtr.Zero)
        {
            new WindowInteropHelper(dialog).Owner = revitWindowHandle;
        }

        dialog.ShowDialog();
        // A close by the title bar never raises CloseRequested, so Choice keeps its default value
        // in that case.
        return dialog.Choice;
    }

    private void OnCloseRequested(ImportResultChoice choice)
    {
        Choice = choice;
        Close();
    }

    /// <summary>
    /// Shows the stock information, error or warning icon for the result; a missing icon
    /// only loses the picture, the dialog still works.
    /// </summary>
    private void TrySetIcon(ImportResultKind kind)
    {
        try
        {
            Icon icon = kind switch
            {
                ImportResultKind.Success => SystemIcons.Information,
                ImportResultKind.Error => SystemIcons.Error,
                _ => SystemIcons.Warning,
            };
            // The bitmap takes its size from the icon itself, since Int32Rect.Empty and the empty
            // size options leave it uncropped and unscaled.
            BitmapSource bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // A frozen bitmap can no longer be changed and can be shared across threads.
            bitmap.Freeze();
            ResultIcon.Source = bitmap;
        }
        catch (System.Exception)
        {
            // The icon is cosmetic; any failure here leaves the window without one.
        }
    }
}
