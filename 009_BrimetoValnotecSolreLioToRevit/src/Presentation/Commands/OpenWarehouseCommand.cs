using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Warehouse;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Commands;

/// <summary>
/// Opens the 3D Warehouse window over the Revit window, or brings the open one to the front.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class OpenWarehouseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The window follows the sign-in itself: it closes on sign-out and queues no import without it.
        WarehouseWindow.ShowSingleton(commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }
}
