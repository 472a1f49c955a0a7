/*
 * Carries one material import from any thread onto Revit's API context through an ExternalEvent.
 * TryQueueImport stores a single pending file path and download name under a lock and raises the
 * event. Revit later calls Execute, which reads that pair and imports the material into the active
 * document in a transaction. It then shows the result in a message box, deletes the file and
 * clears the slot. Only one request can be pending at a time, and Register must run before
 * anything can be queued.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler;

using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

/// <summary>
/// Marshals 3D Warehouse material application onto Revit's API thread.
/// </summary>
public sealed class WarehouseMaterialImportExternalRequest : IExternalEventHandler
{
    /// <summary>
    /// One shared handler and event; TryQueueImport reaches the pending slot through this instance.
    /// </summary>
    private static WarehouseMaterialImportExternalRequest? _instance;
    private static ExternalEvent? _externalEvent;
    private readonly object _gate = new();
    /// <summary>
    /// Doubles as the busy flag: non-null means a request is queued or running.
    /// </summary>
    private string? _pendingPath;
    private string? _pendingDownloadName;

    public static void Register()
    {
        // Each ??= assignment makes repeated Register calls reuse the existing handler and event.
        _instance ??= new WarehouseMaterialImportExternalRequest();
        _externalEvent ??= ExternalEvent.Create(_instance);
    }

    public static void Shutdown()
    {
        _externalEvent?.Dispose();
        _externalEvent = null;
        _instance = null;
    }

    /// <summary>Queues one backend-selected material for Revit to apply.</summary>
    public static bool TryQueueImport(string skmPath, string? downloadName = null)
    {
        if (_externalEvent == null || _instance == null)
        {
            Log.Error("3D Warehouse material ExternalEvent was not registered.");
            return false;
        }

        lock (_instance._gate)
        {
            // A second request while one is pending is refused with false and does not overwrite
            // the queued path.
            if (_instance._pendingPath != null)
                return false;

            _instance._pendingPath = skmPath;
            _instance._pendingDownloadName = downloadName;
        }

        var request = _externalEvent.Raise();
        // Only Pending or Accepted means Execute will run; any other result frees the slot again
        // so later requests can queue.
        if (request is not (ExternalEventRequest.Pending or ExternalEventRequest.Accepted))
        {
            lock (_instance._gate)
            {
                _instance._pendingPath = null;
                _instance._pendingDownloadName = null;
            }

            Log.Warning($"Revit did not accept the 3D Warehouse material request ({request}).");
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public void Execute(UIApplication application)
    {
        string? path;
        string? downloadName;
        lock (_gate)
        {
            // Both values are copied under the lock, and the import itself runs outside it.
            path = _pendingPath;
            downloadName = _pendingDownloadName;
        }

        // If the event fires with nothing queued, there is nothing to do.
        if (path is null)
            return;

        try
        {
            ImportMaterial(application, path, downloadName);
        }
        catch (Exception ex)
        {
            Log.Error("3D Warehouse material import failed.", ex);
            ShowMessage(UiStrings.WarehouseMaterialImportFailed, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs even when the import fails. The temporary file is deleted before the slot is
            // cleared, so no new request is accepted until it is gone.
            TrbImporter.TryDeleteTempFile(path, true);
            lock (_gate)
            {
                _pendingPath = null;
                _pendingDownloadName = null;
            }
        }
    }

    public string GetName() => "3D Warehouse material import";

    private static void ImportMaterial(UIApplication application, string skmPath, string? downloadName)
    {
        var document = application.ActiveUIDocument?.Document;
        // A missing or invalid active document ends the import with an informational message, and
        // the finally block still deletes the file.
        if (document is null || !document.IsValidObject)
        {
            ShowMessage(UiStrings.WarehouseMaterialNeedsDocument, MessageBoxImage.Information);
            return;
        }

        var (material, failure) = SkmMaterialReader.Read(skmPath, TextureStore.Default, downloadName);
        if (material is null)
        {
            Log.Warning($"3D Warehouse material could not be read: {failure}");
            ShowMessage(UiStrings.WarehouseMaterialImportFailed, MessageBoxImage.Warning);
            return;
        }

        // The name is made unique before the transaction, on a copy of the record made with a
        // `with` expression.
        material = material with { Name = UniqueMaterialName(document, material.Name) };

        RevitTransactionHelper.ExecuteSuppressedTransaction(application, document,
            UiStrings.TransactionImportWarehouseMaterial, "3D Warehouse material import", () =>
                new MaterialRepository(application.Application).GetOrCreateMaterial(
                    document, "3D Warehouse", material));

        // Success is judged by finding the material under its final name after the transaction.
        if (FindMaterial(document, material.Name) is null)
        {
            ShowMessage(UiStrings.WarehouseMaterialImportFailed, MessageBoxImage.Warning);
            return;
        }

        ShowMessage(UiStrings.WarehouseMaterialImported(material.Name), MessageBoxImage.Information);
    }

    private static string UniqueMaterialName(Document document, string name)
    {
        if (FindMaterial(document, name) is null)
            return name;

        // For example, if "Brick" and "Brick (SKP 1)" both exist, the loop returns "Brick (SKP
        // 2)".
        for (var i = 1; ; i++)
        {
            var candidate = $"{name} (SKP {i})";
            if (FindMaterial(document, candidate) is null)
                return candidate;
        }
    }

    /// <summary>
    /// The comparison ignores case, so "brick" counts as taken when "Brick" exists; each call scans
    /// all materials in the document.
    /// </summary>
    private static Material? FindMaterial(Document document, string name) =>
        document.Query(fec => fec.OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(material => material.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));

    private static void ShowMessage(string text, MessageBoxImage icon) =>
        MessageBox.Show(text, UiStrings.ConnectImportTitle, MessageBoxButton.OK, icon);
}
