using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

/// <summary>
/// Opens the import settings dialog for the active project; the dialog needs a document, so the
/// command fails without one.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ImportSettingsCommand : IExternalCommand
{
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        if (uiDoc is null)
        {
            TaskDialog.Show(UiStrings.CommandImportSettingsTitle, UiStrings.CommandOpenProjectForSettings);
            return Result.Failed;
        }

        // Reported before the dialog is shown, so the event counts every opening, including ones
        // the user cancels.
        TryReportSettingsOpened();

        var dialog = new ImportSettingsDialog(uiDoc.Document);

        // Keep the dialog on top of the Revit window with owner (not parent) so taskbar activation does not cover Revit.
        var owner = commandData.Application.MainWindowHandle;
        // A zero handle means Revit exposed no main window; the dialog then opens unowned rather
        // than failing.
        if (owner != nint.Zero)
        {
            new System.Windows.Interop.WindowInteropHelper(dialog).Owner = owner;
        }

        // Modal; the dialog's own result is ignored and the command always succeeds once it has
        // been shown.
        dialog.ShowDialog();

        return Result.Succeeded;
    }

    /// <summary>Records the settings opening for analytics on a best-effort basis; never interrupts the command.</summary>
    private static void TryReportSettingsOpened()
    {
        try
        {
            ServiceContainer.AuthenticationServiceProvider()
                .GetService<IAnalyticsService>()?.TrackSettingsOpened();
        }
        catch (System.Exception)
        {
            // Analytics is advisory — a logging failure must not block the dialog.
        }
    }
}
