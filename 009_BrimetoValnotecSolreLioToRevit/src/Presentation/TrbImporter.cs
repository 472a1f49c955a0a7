/*
 * Runs one import of a TRB model, or of an SKP file converted to a temporary TRB, into the active
 * Revit document. Import hashes the project id, shows the preview dialog through TryPreview, whose
 * resolver from BuildTrbResolver does any conversion, then loads and resolves the document's
 * import settings and hands off to ExecuteImport. ExecuteImport logs, asks for a placement point
 * when WarehousePlacement says to, builds a per-import service provider and runs parsing and
 * element processing inside the progress dialog. It then turns the final status and the
 * ImportDiagnostics counts into an outcome, log lines, analytics events and a result window.
 * Analytics calls are wrapped so their failures never end an import, and temporary files go
 * through TryDeleteTempFile on the cancel, abandon and completion paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Data.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Data.Connect;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.ImportResult;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.RevitApi;
using Utils = Brimeto.Valnotec.SolreLioToRevit.Domain.Utils;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation;

public static class TrbImporter
{
    /// <summary>
    /// <paramref name="tcProjectId"/> is the raw Trimble Connect project id, hashed before it
    /// leaves this method — the raw id never reaches analytics.
    /// </summary>
    public static void Import(UIApplication application, string sourcePath, bool deleteSourceFile, bool isSkp = false, ImportSource source = ImportSource.Local, string? tcProjectId = null)
    {
        // Hashing happens first, so every later call, including the abandon reports, only ever
        // sees the hashed value; an empty or null id gives null.
        HashedProjectId? hashedProjectId = AnonymizeProjectId(tcProjectId);

        UIDocument? uiDocument = application.ActiveUIDocument;
        // With no open document nothing can be imported: the downloaded source is removed if asked
        // and the method returns before any preview or analytics event.
        if (uiDocument is null)
        {
            MessageBox.Show(UiStrings.ImportNoActiveDocument, UiStrings.ImportDialogTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            TryDeleteTempFile(sourcePath, deleteSourceFile);
            return;
        }

        // The preview runs before the settings are loaded, so a conversion from SKP happens while
        // the dialog is open and the user can still cancel it.
        bool previewed = TryPreview(application, sourcePath, isSkp, deleteSourceFile, source,
            out string trbPath, out bool deleteTrb, out ImportSelectionResult? selection, out SkpConversionResult? conversion);

        try
        {
            if (previewed)
            {
                // Settings are read from the active document, so each project can carry its own
                // import settings.
                RevitImportSettings importSettings = RevitImportSettings.Load(uiDocument.Document);

                // The texture store is sized from the cache limit setting before anything resolves a texture.
                TextureStore.Default.MaxBytes = TextureStore.GigabytesToBytes(importSettings.TextureCacheLimitGb);

                // A resolution problem is shown to the user; when TryResolve gives no text, a
                // generic message takes its place.
                if (!importSettings.TryResolve(out string? problem))
                {
                    MessageBox.Show(problem ?? UiStrings.ImportSettingsResolutionFailed, UiStrings.ImportDialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    // This path is reported as abandoned with its own stage name and then falls
                    // through to the temporary-file deletion below the if.
                    TryReportAbandoned(source, "settings_unresolved");
                }
                else
                {
                    // ExecuteImport deletes the TRB itself on every path it takes, which is why
                    // the return skips the deletion further down.
                    ExecuteImport(application, trbPath, deleteTrb, importSettings, source, hashedProjectId, selection);
                    return;
                }
            }
            else
            {
                // An import abandoned in the preview is reported with the stage the preview stopped at.
                TryReportAbandoned(source, ImportAbandonStage.FromPreview(conversion));
            }

            // Reached only when the import never ran: the preview was cancelled or the settings
            // did not resolve.
            TryDeleteTempFile(trbPath, deleteTrb);
        }
        finally
        {
            // For an SKP import the original file is separate from the converted TRB, so it is
            // deleted here whatever happened above; for other imports the source is the TRB and
            // was handled through deleteTrb.
            if (isSkp)
            {
                TryDeleteTempFile(sourcePath, deleteSourceFile);
            }
        }
    }

    /// <summary>
    /// Shows the preview dialog, which resolves the model to import — converting an SKP file
    /// while it is open — and reports what the user chose.
    /// </summary>
    ///
    /// <remarks>
    /// A conversion cancelled from the dialog is not reported as a conversion failure.
    /// </remarks>
    private static bool TryPreview(UIApplication application, string sourcePath, bool isSkp, bool deleteSourceFile, ImportSource source,
        out string trbPath, out bool deleteTrb, out ImportSelectionResult? selection, out SkpConversionResult? conversion)
    {
        // The dialog calls the resolver itself, so the result is captured here through the closure
        // to learn later how far the conversion got.
        SkpConversionResult? observedConversion = null;
        System.Func<System.Threading.CancellationToken, SkpConversionResult> resolver = BuildTrbResolver(sourcePath, isSkp, source);

        var dialog = new SelectObjectsToImportDialog(
            Path.GetFileName(sourcePath),
            cancellationToken =>
            {
                SkpConversionResult result = resolver(cancellationToken);
                observedConversion = result;
                return result;
            },
            ifcClassName => RevitUtils.FindBuiltinCategory(ifcClassName) ?? BuiltInCategory.OST_GenericModel);

        nint hwnd = application.MainWindowHandle;
        // A zero handle means Revit gave no main window; the dialog is then shown without an
        // owner.
        if (hwnd != 0)
        {
            new System.Windows.Interop.WindowInteropHelper(dialog).Owner = hwnd;
        }

        bool confirmed = dialog.ShowDialog() == true;

        // ResolvedTrbPath can still be null or empty when the dialog closed before resolving,
        // which the return value below checks.
        trbPath = dialog.ResolvedTrbPath!;
        selection = dialog.SelectionResult;
        // ObservedConversion combines the captured result with whether the dialog was closed
        // mid-resolution, giving what ImportAbandonStage.FromPreview reads.
        conversion = ImportAbandonStage.ObservedConversion(observedConversion, dialog.ClosedWhileResolving);
        // For SKP the TRB is a converted temporary file, deleted whenever a path was produced;
        // otherwise the TRB is the source, deleted only when the caller asked for it.
        deleteTrb = isSkp ? trbPath != null : deleteSourceFile;

        // The preview counts as done only when the user confirmed and a TRB path exists; either
        // missing means the import is abandoned.
        return confirmed && !string.IsNullOrEmpty(trbPath);
    }

    private static System.Func<System.Threading.CancellationToken, SkpConversionResult> BuildTrbResolver(string sourcePath, bool isSkp, ImportSource source)
    {
        // A non-SKP source is already a TRB, so the resolver just returns its path, marked not
        // temporary, with no timing or analytics.
        if (!isSkp)
        {
            return _ => SkpConversionResult.Ok(sourcePath, isTemporary: false);
        }

        // The converter is resolved once, when the resolver is built, and shared by each call the
        // dialog makes.
        IValnoTecToSolreLioConverter converter = ServiceContainer.ConvertorServiceProvider().GetRequiredService<IValnoTecToSolreLioConverter>();
        return cancellationToken =>
        {
            // Only the conversion itself is timed; the duration goes into the completion event in
            // milliseconds.
            var conversionTimer = Stopwatch.StartNew();
            SkpConversionResult result = converter.ConvertToTempSolreLio(sourcePath, cancellationToken);
            conversionTimer.Stop();

            // A cancelled conversion reports nothing: it is neither a completion nor a failure.
            if (result.Success)
            {
                ReportConversionCompleted(source, conversionTimer.ElapsedMilliseconds, sourcePath, result.TrbPath);
            }
            else if (!result.Cancelled)
            {
                ReportConversionFailure(source, result);
            }

            return result;
        };
    }

    private static void ReportConversionCompleted(ImportSource source, long durationMs, string skpPath, string? trbPath)
    {
        try
        {
            IAnalyticsService? analytics = ResolveAnalytics();
            // Sizes are sent in whole kilobytes by integer division, for example 5,000,000 bytes
            // gives 4882; a missing file, or a null TRB path turned into an empty string, counts
            // as 0.
            analytics?.TrackConversionCompleted(source, durationMs, TryGetFileSize(skpPath) / 1024, TryGetFileSize(trbPath ?? string.Empty) / 1024);
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    private static void ReportConversionFailure(ImportSource source, SkpConversionResult result)
    {
        try
        {
            IAnalyticsService? analytics = ResolveAnalytics();
            // A failed result with no error type is reported under the fixed name
            // converter_failed.
            analytics?.TrackConversionFailed(source, result.ErrorType ?? "converter_failed");
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    public static void TryDeleteTempFile(string path, bool shouldDelete)
    {
        // Callers pass whether the file is theirs to delete, so a user's own file is left in place
        // when the flag is false.
        if (!shouldDelete)
        {
            return;
        }

        // Deletion is delegated to TrimbleConnectService.DeleteDownload for every kind of source,
        // local ones included.
        TrimbleConnectService.DeleteDownload(path);
    }

    /// <remarks>
    /// <paramref name="tcProjectId"/> arrives already hashed — the raw id is hashed at the entry
    /// point and never passed down.
    /// </remarks>
    private static void ExecuteImport(UIApplication application, string localTrbPath, bool deleteSourceFile, IImportSettings importUserSettings,
        ImportSource source, HashedProjectId? tcProjectId, ImportSelectionResult? importSelection)
    {
        string fileName = Path.GetFileName(localTrbPath);
        // The size is taken now, before the TRB is deleted in the finally below; it feeds the
        // started event.
        long fileSizeBytes = TryGetFileSize(localTrbPath);

        // The rolling log file is set up before anything else is written, so the header and
        // settings lines land in it.
        Log.InitRollingFile();
        PrintLogHeaderFooter(localTrbPath);
        LogImportSettings(importUserSettings);

        // The insertion point the user chooses for a 3D Warehouse model is the offset the whole
        // model is moved to when its elements are added. An import that did not come from the
        // Warehouse keeps the offset the model's own coordinates give it.
        double warehouseOffsetX = 0;
        double warehouseOffsetY = 0;
        // The point is picked before the progress dialog and before the started event, so
        // cancelling here reports an abandoned import, not a failed one.
        if (WarehousePlacement.ShouldPrompt(source) && !TryPickWarehouseInsertionPoint(application, out warehouseOffsetX, out warehouseOffsetY))
        {
            Log.Info("3D Warehouse import cancelled at the placement pick.");
            TryReportAbandoned(source, "placement_cancelled");
            TryDeleteTempFile(localTrbPath, deleteSourceFile);
            return;
        }

        // Sent only once placement is settled, so each started event belongs to a run that will
        // reach the outcome report below.
        TryReportStarted(source, fileSizeBytes, tcProjectId, importSelection, importUserSettings);
        var stopwatch = Stopwatch.StartNew();

        // Starts as Succeeded and is only ever moved to Cancelled or ErrorOccurred by the
        // operation or the catch.
        Status status = Status.Succeeded;
        int elementCount = 0;
        bool runIncomplete = false;
        int objectTotal = 0;
        Exception? topException = null;

        // A fresh id per run in N format (32 hex digits, no hyphens) links the error reports to
        // the finished event, where it is sent as ImportId.
        string runId = Guid.NewGuid().ToString("N");
        // The error reporter gets the file name both with and without its extension, along with
        // the source, project hash and run id.
        var errorReporter = new ImportErrorReporter(
            ResolveAnalytics(),
            source,
            tcProjectId,
            runId,
            new[] { fileName, Path.GetFileNameWithoutExtension(fileName) });

        var diagnostics = new ImportDiagnostics();
        // Published on a static so code inside the run can add counts without having it passed in;
        // the finally below sets it back to null.
        ImportDiagnostics.Current = diagnostics;

        // The repeated-warning limit begun here is ended in the finally, whichever way the run ends.
        ImportHealth? health = null;
        int repeatedWarningsSuppressed = 0;
        // Held outside the try so the catch can close a dialog that an exception left open.
        IProgressReporter? progressDialog = null;
        Log.BeginRepeatedWarningLimit();
        try
        {
            // The provider is built per import from the TRB path, the application and the
            // settings; the extra registration makes the progress dialog the IProgressReporter.
            ServiceProvider serviceProvider = ServiceContainer.BuildServiceProvider(
                localTrbPath,
                application,
                importUserSettings,
                services => services.AddSingleton<IProgressReporter, ProgressDialog>(),
                cancellationToken: null,
                importSelection: importSelection);

            try
            {
                var dialog = serviceProvider.GetRequiredService<IProgressReporter>();
                progressDialog = dialog;
                dialog.SetTitleText(fileName);

                // ShowWithOperation runs the delegate with the dialog as reporter and hands back
                // its status, which replaces the value the closure also wrote.
                status = dialog.ShowWithOperation(progressReporter =>
                {
                try
                {
                    Log.Info($"PROGRESS: Initializing import process for '{fileName}'...");
                    progressReporter.SetProgressMessage(UiStrings.ImportInitializing, forceUpdate: false);

                    ISourceRepository sourceParser = serviceProvider.GetRequiredService<ISourceRepository>();
                    // Init parses the TRB and fills Elements; cancellation is checked only after
                    // it returns.
                    sourceParser.Init(progressReporter);

                    if (!progressReporter.IsCancelled)
                    {
                        if (WarehousePlacement.ShouldPrompt(source))
                        {
                            // The list from Elements is cleared and refilled, not replaced, so the
                            // moved elements go into that same list object that the later steps
                            // read.
                            List<IElement> shifted = sourceParser.Elements;
                            List<IElement> movedModel = WarehousePlacement.ShiftXY(shifted, warehouseOffsetX, warehouseOffsetY);
                            shifted.Clear();
                            shifted.AddRange(movedModel);
                        }

                        // Storey levels are adjusted after the placement shift and only when the
                        // run was not cancelled during parsing.
                        StoreyLevelAdjuster.Apply(application.ActiveUIDocument.Document, importUserSettings, sourceParser.Elements);
                    }

                    progressReporter.SetTotal(sourceParser.GetTotalProgressCount());

                    // objectCount is kept in objectTotal for the objects line of the result
                    // message; both totals also set the progress display.
                    var (objectCount, solidsTotal) = sourceParser.GetImportStatistics();
                    progressReporter.SetImportTotals(objectCount, solidsTotal);

                    objectTotal = objectCount;

                    var processAnlEntities = serviceProvider.GetRequiredService<IProcessAllEntitiesUseCase>();

                    // A cancel during parsing becomes Cancelled before Run is called, and Run
                    // receives status by ref so it can see that and change it.
                    if (progressReporter.IsCancelled)
                    {
                        status = Status.Cancelled;
                    }

                    processAnlEntities.Run(errorReporter, ref status);
                    // Both values are read from the use case after Run; an exception before this
                    // point leaves them at 0 and false.
                    elementCount = processAnlEntities.ProcessedElementCount;
                    runIncomplete = processAnlEntities.RunIncomplete;
                }
                catch (Exception innerEx)
                {
                    // An exception inside the operation is handled here and not by the outer
                    // catch, so the progress dialog shows the failure text instead of a separate
                    // message box.
                    topException = innerEx;
                    Log.Error("Import failed: ", innerEx);
                    progressReporter.SetProgressMessage(UiStrings.CommonMessageWithDetails(UiStrings.ProgressImportFailed, innerEx.Message), forceUpdate: false);
                    status = Status.ErrorOccurred;
                }

                return status;
                });
                dialog.Close();
                // Cleared once closed, so the outer catch does not try to close the same dialog a
                // second time.
                progressDialog = null;

                stopwatch.Stop();
                // The health snapshot needs the registries from the provider, so it is taken here
                // before the provider is disposed.
                health = BuildHealth(serviceProvider, diagnostics);
            }
            finally
            {
                // Closes the DI scope — on the throw path too — so the stores created
                // specifically for this import release their memory here.
                serviceProvider?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Reached for failures outside the operation, such as building the provider or showing
            // the dialog; the user gets a message box here in addition to the result handling
            // below.
            topException = ex;
            Log.Error("Error during import: ", ex);
            TryCloseProgressDialog(progressDialog);
            MessageBox.Show(UiStrings.CommonMessageWithDetails(UiStrings.ImportErrorDuringImport, ex.Message), UiStrings.ImportErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            status = Status.ErrorOccurred;
            stopwatch.Stop();
        }
        finally
        {
            ImportDiagnostics.Current = null;
            // Ending the limit returns how many repeated warnings were held back, which goes into
            // the summary log line.
            repeatedWarningsSuppressed = Log.EndRepeatedWarningLimit();

            // The TRB is deleted before the reports and the result window, on the success, failure
            // and throw paths alike.
            TryDeleteTempFile(localTrbPath, deleteSourceFile);
        }

        // A run that failed before the snapshot was taken reports only what the diagnostics counted.
        health ??= BuildHealth(null, diagnostics);

        // Whether any object reached Revit, complete or incomplete, is what lets the resolver tell
        // a partial import apart from a failed one.
        bool anyObjectInRevit = ImportOutcomeResolver.AnyObjectInRevit(diagnostics.CleanObjectsInRevit, diagnostics.IncompleteObjectCount);
        var (outcome, errorType) = ImportOutcomeResolver.Resolve(status, anyObjectInRevit, runIncomplete, topException);

        // Analytics is sent before any notice or result window, so a user who leaves the window
        // open does not delay or lose the event.
        ReportImportOutcome(source, outcome, errorType, stopwatch.ElapsedMilliseconds, elementCount, tcProjectId, runId, errorReporter, topException, health);

        // The process memory is logged once the run is over; leaving the block releases the
        // process handle, including when a notice dialog throws.
        using (var memory = Process.GetCurrentProcess())
        {
            // Shifting by 20 bits turns bytes into whole megabytes, for example 3,221,225,472 >>
            // 20 gives 3072.
            Log.Info($"Import memory: peak working set {memory.PeakWorkingSet64 >> 20} MB (process lifetime), private bytes {memory.PrivateMemorySize64 >> 20} MB " +
                     $"[{Utils.FormatTime(stopwatch)}]");

        // Each notice below is null when it has nothing to say, so WithNotices can leave it out of
        // the message.
        string? settingsNotice = RevitImportSettings.CorrectionNotice(importUserSettings.Corrections);
        string? lowMemoryNotice = ImportResultMessages.LowMemoryNotice(diagnostics.LowMemoryReached);
        string? geometryNotice = ImportResultMessages.GeometrySimplifiedNotice(diagnostics.RemovedFaces, diagnostics.FilledOpenings, diagnostics.CurvedWallFallbacks);
        if (ImportResultMessages.GeometryLeftOut(diagnostics.RemovedFaces, diagnostics.FilledOpenings))
        {
            Log.Info($"Geometry left out: {diagnostics.RemovedFaces} face(s) removed, {diagnostics.FilledOpenings} opening(s) filled in.");
        }

        string? categoryNotice = ImportResultMessages.CategoryFallbackNotice(diagnostics.CategoryFallbacks, diagnostics.FallbackCategories);
        if (categoryNotice != null)
        {
            Log.Info($"Category fallback: {diagnostics.CategoryFallbacks} family(ies) imported in Generic Models instead of {string.Join(", ", diagnostics.FallbackCategories)}.");
        }

        // Native and fallback roofs together decide whether the roof summary is logged; a model
        // with no roofs writes no line.
        if (diagnostics.NativeRoofObjects + diagnostics.RoofFallbacks > 0)
        {
            Log.Info($"[ROOF] summary: {diagnostics.NativeRoofObjects + diagnostics.RoofFallbacks} roof object(s): {diagnostics.NativeRoofObjects} native as {diagnostics.NativeRoofElements} Revit roof(s), " +
                     $"{diagnostics.RoofGroups} of them in groups; {diagnostics.RoofFallbacks} imported as meshes");
        }

        string? roofNotice = ImportResultMessages.RoofFallbackNotice(diagnostics.RoofFallbacks);
        if (roofNotice != null)
        {
            Log.Info($"Roof fallback: {diagnostics.RoofFallbacks} roof object(s) imported as meshes in Roofs instead of editable roofs.");
        }

        string? curtainWallNotice = ImportResultMessages.CurtainWallFallbackNotice(diagnostics.CurtainWallFallbacks);
        if (curtainWallNotice != null)
        {
            Log.Info($"Curtain wall fallback: {diagnostics.CurtainWallFallbacks} curtain wall(s) imported as generic objects instead of native curtain walls.");
        }

        string? curtainWallDepthNotice = ImportResultMessages.CurtainWallDepthNotice(diagnostics.CurtainWallsWithoutDepth);
        if (curtainWallDepthNotice != null)
        {
            Log.Info($"Curtain wall depth: {diagnostics.CurtainWallsWithoutDepth} curtain wall(s) imported without the depth of their source, which a curtain wall cannot have.");
        }

        // A run that imported nothing has not "left children out" — it brought nothing in — so the
        // wording covers that instead of saying geometry was simplified or stayed behind.
        bool importFailed = outcome == ImportOutcome.Failed;

        string? geometryDiscardNotice = ImportResultMessages.GeometryDiscardNotice(diagnostics.GeometryDiscards, importFailed);

        // Unlike the other summaries this line is always logged, zero included.
        Log.Info($"[GEOMETRY-DISCARD] summary: {diagnostics.GeometryDiscards} element(s) could not be imported as native elements because of their geometry.");

        if (diagnostics.SkippedInstances > 0)
        {
            Log.Info($"Geometry left out: {diagnostics.SkippedInstances} non-solid instance(s) skipped (loose edges, arcs or swept disks).");
        }

        string? curvedWallSummary = diagnostics.CurvedWallSummary;
        if (curvedWallSummary != null)
        {
            Log.Info(curvedWallSummary);
        }

        string? shortWallSegmentSummary = diagnostics.ShortWallSegmentSummary;
        if (shortWallSegmentSummary != null)
        {
            Log.Info(shortWallSegmentSummary);
        }

        string? floorMinimumThicknessSummary = diagnostics.FloorMinimumThicknessSummary;
        if (floorMinimumThicknessSummary != null)
        {
            Log.Info(floorMinimumThicknessSummary);
        }

        string? wallProfileNotice = ImportResultMessages.WallProfileSimplifiedNotice(diagnostics.WallProfilesSimplified, importFailed);
        // The wall-profile notice is built above regardless; only the log line depends on a
        // non-zero count.
        if (diagnostics.WallProfilesSimplified > 0)
        {
            Log.Info($"[WALL] summary: {diagnostics.WallProfilesSimplified} wall(s) keep a simpler shape than the profile of their source; the [WALL] lines above give each one and the reason.");
        }

        string? slantedWallNotice = ImportResultMessages.SlantedWallFallbackNotice(diagnostics.SlantedWallFallbacks, importFailed);

        string? slantedWallSummary = diagnostics.SlantedWallSummary;
        if (slantedWallSummary != null)
        {
            Log.Info(slantedWallSummary);
        }

        string? repeatedWarningsNotice = diagnostics.DescribeSuppressedWarnings(5);
        if (repeatedWarningsNotice != null)
        {
            Log.Info("[REVIT-WARNINGS] " + repeatedWarningsNotice);
        }

        string? collinearGapsLeftOpenLine = diagnostics.CollinearGapsLeftOpenLine;
        if (collinearGapsLeftOpenLine != null)
        {
            Log.Info(collinearGapsLeftOpenLine);
        }

        string? collinearGapsFilledLine = diagnostics.CollinearGapsFilledLine;
        if (collinearGapsFilledLine != null)
        {
            Log.Info(collinearGapsFilledLine);
        }

        // The one line that says how the run ended and what it produced, written before the
        // result is shown.
        Log.Info(ImportLogSummary.Format(outcome, elementCount, errorReporter.FailedCount, stopwatch.ElapsedMilliseconds, health, repeatedWarningsSuppressed, diagnostics.IncompleteObjectCount, diagnostics.MissingObjectCount));

        // A run that did not complete, or that threw, has no object count to report.
        string? objectCounts = !runIncomplete && topException == null
            ? ImportResultMessages.ObjectCounts(objectTotal, diagnostics.IncompleteObjectCount, diagnostics.MissingObjectCount)
            : null;
        // Bundles every notice computed above around a message, with an optional paragraph about
        // objects, so each result branch builds its text the same way.
        string WithNotices(string message, string? objectsParagraph = null) =>
            ImportResultMessages.WithNotices(message, objectsParagraph, settingsNotice, lowMemoryNotice, roofNotice, curtainWallNotice, curtainWallDepthNotice, geometryDiscardNotice, categoryNotice, geometryNotice, wallProfileNotice, slantedWallNotice);

        // True when the diagnostics collected affected objects, which lets the message refer to a
        // list in the window.
        bool objectsListed = diagnostics.AffectedObjects.Count > 0;
        IReadOnlyList<string> failedObjects = diagnostics.FailedObjects;
        IReadOnlyList<string> categoryFailedObjects = diagnostics.CategoryFailedObjects;

        switch (status)
        {
            // On success the window and its fallback message get the same text, since there are no
            // affected objects to list.
            case Status.Succeeded:
                Log.Info($"'{fileName}' file imported successfully! [{Utils.FormatTime(stopwatch)}]");
                string imported = UiStrings.ImportSucceeded(fileName, UiFormat.Elapsed(stopwatch.Elapsed));
                ShowResult(application, diagnostics, WithNotices(imported), WithNotices(imported), UiStrings.ImportCompletedTitle, ImportResultKind.Success);
                break;

            case Status.ErrorOccurred:
                // A run the outcome resolver rates as a partial success is reported with
                // warnings; anything else is reported as a failed import.
                if (outcome == ImportOutcome.Partial)
                {
                    Log.Warning($"'{fileName}' file imported with warnings [{Utils.FormatTime(stopwatch)}]");
                    LogFailedObjects(failedObjects, categoryFailedObjects, asError: false);

                    string completedWithWarnings = UiStrings.ImportCompletedWithWarnings(fileName, UiFormat.Elapsed(stopwatch.Elapsed));
                    string? objectsNotice = ImportResultMessages.IncompleteObjectsNotice(failedObjects, categoryFailedObjects);
                    ShowResult(
                        application,
                        diagnostics,
                        WithNotices(completedWithWarnings, ImportResultMessages.ObjectsParagraph(objectCounts, objectsNotice, UiStrings.IncompleteObjectsGenericNotice, objectsListed)),
                        fallbackMessage: WithNotices(completedWithWarnings, ImportResultMessages.WithCounts(objectCounts, objectsNotice)),
                        UiStrings.ImportCompletedWithWarningsTitle,
                        ImportResultKind.Warning);
                }
                else
                {
                    Log.Error($"Import failed: '{fileName}', error type: {errorType ?? "Unknown"} [{Utils.FormatTime(stopwatch)}]");
                    LogFailedObjects(failedObjects, categoryFailedObjects, asError: true);

                    ShowResult(
                        application,
                        diagnostics,
                        WithNotices(BuildFailureMessage(fileName, errorType, stopwatch, failedObjects, categoryFailedObjects, objectCounts, objectsListed)),
                        fallbackMessage: WithNotices(BuildFailureMessage(fileName, errorType, stopwatch, failedObjects, categoryFailedObjects, objectCounts, objectsListed: false)),
                        UiStrings.ImportFailedTitle,
                        ImportResultKind.Error);
                }

                break;

            // A cancelled run shows a plain message box, not the result window; no other status
            // value has a branch.
            case Status.Cancelled:
                Log.Info("Import was cancelled by user. [" + Utils.FormatTime(stopwatch) + "]");
                MessageBox.Show(UiStrings.ImportCancelledMessage(UiFormat.Elapsed(stopwatch.Elapsed)), UiStrings.ImportCancelledTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
        }

        // The footer repeats the path with the elapsed time and closes the run's block in the log.
        PrintLogHeaderFooter(localTrbPath, Utils.FormatTime(stopwatch), isHeader: false);
        }
    }

    private static bool TryPickWarehouseInsertionPoint(UIApplication application, out double offsetX, out double offsetY)
    {
        // Both offsets are zero on every false return, matching an import that is not moved.
        offsetX = 0;
        offsetY = 0;

        UIDocument? uiDocument = application.ActiveUIDocument;
        if (uiDocument is null)
        {
            return false;
        }

        try
        {
            // Only X and Y of the picked point become offsets; the picked Z is not used.
            XYZ point = uiDocument.Selection.PickPoint(UiStrings.WarehousePlacePrompt);

            offsetX = point.X;
            offsetY = point.Y;
            return true;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Escape during the pick counts as a cancel, which the caller reports as
            // placement_cancelled.
            return false;
        }
        // PickPoint raises this when the active view has no work plane to pick on.
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            MessageBox.Show(UiStrings.WarehousePlaceNoWorkPlane, UiStrings.ImportDialogTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        catch (Exception)
        {
            // Any other failure also returns false, so the import is abandoned as if the pick were
            // cancelled.
            return false;
        }
    }

    /// <summary>
    /// Closes the progress dialog if one is still open, ignoring a dialog that is already gone.
    /// </summary>
    private static void TryCloseProgressDialog(IProgressReporter? dialog)
    {
        if (dialog is null)
        {
            return;
        }

        try
        {
            dialog.Close();
        }
        catch (Exception)
        {
            // The dialog may already be gone; nothing to close.
        }
    }

    private static long TryGetFileSize(string path)
    {
        try
        {
            // A missing file, or one that cannot be read, gives 0 so size reporting never throws.
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch (Exception)
        {
            return 0L;
        }
    }

    private static HashedProjectId? AnonymizeProjectId(string? rawProjectId)
    {
        if (string.IsNullOrEmpty(rawProjectId))
        {
            return null;
        }

        try
        {
            // A hash is produced only when the authentication container provides an Anonymizer; if
            // it cannot, or throws, the project id is left out as null.
            return ServiceContainer.AuthenticationServiceProvider().GetService<Anonymizer>()?.HashProjectId(rawProjectId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Null when the container cannot provide it — analytics never stops an import.
    private static IAnalyticsService? ResolveAnalytics()
    {
        try
        {
            // Resolved anew on every call, so each report uses whatever the container gives at
            // that moment.
            return ServiceContainer.AuthenticationServiceProvider().GetService<IAnalyticsService>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void TryReportStarted(ImportSource source, long fileSizeBytes, HashedProjectId? tcProjectId, ImportSelectionResult? importSelection, IImportSettings importSettings)
    {
        try
        {
            // The selection and the settings the import will run with.
            ResolveAnalytics()?.TrackImportStarted(
                source,
                fileSizeBytes,
                tcProjectId,
                ImportSelectionSummary.From(importSelection),
                settings: ImportSettingsSnapshot.From(importSettings));
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Reports an import that ended before it started, with the stage it stopped at.
    /// </summary>
    private static void TryReportAbandoned(ImportSource source, string stage)
    {
        try
        {
            // The stage is a short name such as settings_unresolved or placement_cancelled, or one
            // derived from the preview.
            ResolveAnalytics()?.TrackImportAbandoned(source, stage);
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    private static void ReportImportOutcome(
        ImportSource source,
        ImportOutcome outcome,
        string? errorType,
        long durationMs,
        int elementCount,
        HashedProjectId? tcProjectId,
        string importId,
        ImportErrorReporter errorReporter,
        Exception? topException,
        ImportHealth? health)
    {
        IAnalyticsService? analytics = ResolveAnalytics();
        // Without analytics there is nothing to build, so the classifier calls below are skipped
        // too.
        if (analytics is null)
        {
            return;
        }

        try
        {
            // Failures counted by the error reporter are subtracted from the processed total: 120
            // elements with 7 failures send 113 succeeded and 7 failed.
            int remainingErrors = errorReporter.FailedCount;

            // The failure stage is only reported for an import that failed in whole or in part.
            bool failed = outcome == ImportOutcome.Failed || outcome == ImportOutcome.Partial;
            string? failureStage = failed ? ImportFailureClassifier.GetFailureStage(topException) : null;
            // Exception type and throw site are sent whenever there was a top-level exception,
            // whatever the outcome.
            string? exceptionType = topException is not null ? ImportFailureClassifier.GetExceptionType(topException) : null;
            string? throwSite = topException is not null ? ImportFailureClassifier.GetThrowSite(topException) : null;

            analytics.TrackImportFinished(new ImportFinished(
                ImportId: importId,
                Source: source,
                TcProjectId: tcProjectId,
                Outcome: outcome,
                DurationMs: durationMs,
                ElementsTotal: elementCount,
                ElementsSucceeded: elementCount - remainingErrors,
                ElementsFailed: remainingErrors,
                ErrorType: errorType,
                FailureStage: failureStage,
                ExceptionType: exceptionType,
                ThrowSite: throwSite,
                Health: health,
                FailedByKind: errorReporter.FailedByKind,
                SucceededByKind: errorReporter.SucceededByKind,
                TopFingerprints: errorReporter.TopFingerprints()));
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Warnings suppressed and recoverable errors handled during the run, together with the holes
    /// the registries created and left unconsumed. A null <paramref name="serviceProvider"/> reports
    /// only what the diagnostics counted.
    /// </summary>
    private static ImportHealth BuildHealth(IServiceProvider? serviceProvider, ImportDiagnostics diagnostics)
    {
        // Hole counts stay 0 when there is no provider or a registry is not registered, so a
        // failed run still yields a full health record.
        int holesCreated = 0;
        int holesUnconsumed = 0;
        try
        {
            // Wall and door holes are added together, so the health reports one created total and
            // one unconsumed total.
            if (serviceProvider?.GetService<WallHoleRegistry>() is { } wallHoleRegistry)
            {
                holesCreated += wallHoleRegistry.HoleCount;
                holesUnconsumed += wallHoleRegistry.UnconsumedHoleCount;
            }

            if (serviceProvider?.GetService<DoorHoleRegistry>() is { } doorHoleRegistry)
            {
                holesCreated += doorHoleRegistry.HoleCount;
                holesUnconsumed += doorHoleRegistry.UnconsumedHoleCount;
            }
        }
        catch (Exception)
        {
            // Best effort.
        }

        // Apart from the two hole totals, every field comes straight from the counts the
        // diagnostics gathered during the run.
        return new ImportHealth(
            diagnostics.SuppressedWarnings,
            diagnostics.UnhandledWarnings,
            diagnostics.AutoResolvedErrors,
            diagnostics.CriticalErrors,
            diagnostics.GeometryFallbacks,
            diagnostics.GeometryErrors,
            holesCreated,
            holesUnconsumed);
    }

    private static string BuildFailureMessage(string fileName, string? errorType, Stopwatch stopwatch, IReadOnlyList<string> failedObjects, IReadOnlyList<string> categoryFailedObjects, string? objectCounts, bool objectsListed)
    {
        // Known error types map to fixed reasons; a null or unknown type falls back to the
        // paragraph about objects, or to the generic reason when that has nothing to say.
        string reason = errorType switch
        {
            "revit_document_locked" => UiStrings.ReasonRevitDocumentLocked,
            "revit_name_conflict" => UiStrings.ReasonRevitNameConflict,
            "revit_operation_failed" => UiStrings.ReasonRevitOperationFailed,
            "trb_parse_failed" => UiStrings.ReasonTrbParseFailed,
            "template_missing" => UiStrings.ReasonTemplateMissing,
            "timeout" => UiStrings.ReasonTimeout,
            "file_not_found" => UiStrings.ReasonFileNotFound,
            "converter_libraries_missing" => UiStrings.ConverterLibrariesMissing,
            "converter_plugins_missing" => UiStrings.ConverterPluginsMissing,
            _ => ImportResultMessages.ObjectsParagraph(
                objectCounts,
                ImportResultMessages.FailureReason(failedObjects, categoryFailedObjects),
                UiStrings.ReasonGeneric,
                objectsListed),
        };

        return UiStrings.ImportFailed(fileName, reason, UiFormat.Elapsed(stopwatch.Elapsed));
    }

    private static void LogFailedObjects(IReadOnlyList<string> failedObjects, IReadOnlyList<string> categoryFailedObjects, bool asError)
    {
        // Picks the log level once for both lines, error for a failed import and warning for a
        // partial one.
        void Write(string line)
        {
            if (asError)
            {
                Log.Error(line);
            }
            else
            {
                Log.Warning(line);
            }
        }

        // Category failures are logged on their own and excluded here, so an element that
        // failed on almost every handler is reported once rather than twice.
        List<string> geometryFailures = failedObjects.Except(categoryFailedObjects).ToList();

        if (geometryFailures.Count > 0)
        {
            Write("Objects whose geometry could not be built: " + string.Join(", ", geometryFailures.Select(name => $"'{name}'")));
        }

        if (categoryFailedObjects.Count > 0)
        {
            Write("Objects whose category could not be assigned: " + string.Join(", ", categoryFailedObjects.Select(name => $"'{name}'")));
        }
    }

    /// <summary>
    /// Shows the import result window. When the user chooses to select the affected objects,
    /// the selection is applied in Revit after the window closes.
    ///
    /// A window that cannot be shown does not take the result of the import with it: the same
    /// information goes out as one message, and the failure is logged so the missing window is
    /// not silent.
    /// </summary>
    private static void ShowResult(UIApplication application, ImportDiagnostics diagnostics, string message, string fallbackMessage, string title, ImportResultKind kind)
    {
        // The window is only useful when there is something in it.
        IReadOnlyList<AffectedObject> affected = kind == ImportResultKind.Success
            ? Array.Empty<AffectedObject>()
            : diagnostics.AffectedObjects;

        UIDocument? uiDocument = application.ActiveUIDocument;
        ImportResultReport report;
        ImportResultChoice choice;
        try
        {
            // How many of the listed objects have an element in the project — the count the window
            // offers for selection.
            int selectable = uiDocument?.Document is { } document
                ? AffectedObjectSelection.CountSelectableObjects(document, affected)
                : 0;

            // The report carries the log file path so the window can point the user to the full
            // log.
            report = ImportResultReport.Build(title, message, affected, selectable, Log.FilePath, kind);

            choice = ImportResultDialog.Show(report, application.MainWindowHandle);
        }
        catch (Exception ex)
        {
            Log.Warning("[RESULT] The result window could not be shown: " + ex.Message);

            // The fallback box keeps the severity of the result through its icon.
            MessageBoxImage image = kind switch
            {
                ImportResultKind.Success => MessageBoxImage.Information,
                ImportResultKind.Error => MessageBoxImage.Error,
                _ => MessageBoxImage.Warning,
            };
            MessageBox.Show(fallbackMessage, title, MessageBoxButton.OK, image);
            return;
        }

        // Selection happens only after the window has closed and only when the user asked for it
        // and a document is still open.
        if (choice == ImportResultChoice.SelectInRevit && uiDocument is not null)
        {
            // Elements are selected by the ids the diagnostics kept; skipped, when not null, says
            // what was left out and is added to the log line.
            int selected = AffectedObjectSelection.Select(uiDocument, diagnostics.SelectableElementIds, out string? skipped);
            Log.Info($"[SELECT] {selected} element(s) of {report.SelectableObjectCount} affected object(s) selected in Revit" +
                     (skipped is null ? string.Empty : " (" + skipped + ")"));
        }
    }

    private static void LogImportSettings(IImportSettings settings)
    {
        // Invariant culture with four decimals keeps the value the same in every log, for example
        // 0.0328 whatever the locale.
        string tempThickness = settings.DefaultSeparateLayerThickness.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        Log.Info(
            $"[SETTINGS] separateLayers={settings.seperateLayer}, defaultSeparateLayerThicknessFt={tempThickness}, " +
            $"maxFacesForFloorProcessing={settings.MaxFacesForFloorProcessing}, maxShapesPerFamily={settings.MaxShapesPerFamily}, " +
            $"importLevel='{settings.ImportLevelName ?? "(default)"}' (id {settings.ImportLevelElementId}), " +
            $"curtainWallType='{settings.CurtainWallTypeName ?? "(default)"}' (id {settings.CurtainWallTypeElementId})");

        // Each correction made while loading the settings is logged as a warning, naming the key,
        // the rule and the value actually used.
        foreach (SettingCorrection correction in settings.Corrections)
        {
            string line = correction.Kind switch
            {
                SettingCorrectionKind.UnknownValue =>
                    $"[SETTINGS] corrected {correction.Key}: the file value is not {correction.Rule}, using {correction.AppliedValue} " +
                    $"(file '{RevitImportSettings.SettingsPath}')",

                SettingCorrectionKind.FileUnreadable =>
                    $"[SETTINGS] the settings file '{RevitImportSettings.SettingsPath}' could not be read; every setting uses its default",

                _ =>
                    $"[SETTINGS] corrected {correction.Key}: file value {correction.FileValue}, allowed {correction.Rule}, using {correction.AppliedValue} " +
                    $"(file '{RevitImportSettings.SettingsPath}')",
            };

            Log.Warning(line);
        }
    }

    private static void PrintLogHeaderFooter(string filePath, string? timestamp = null, bool isHeader = true)
    {
        // The header starts a run's block with the START banner before the path line; the footer
        // writes the END banner after it.
        if (isHeader)
        {
            Log.Info("--------------------------------------------- Import START ---------------------------------------------");
        }

        // An empty or null timestamp, as in the header, leaves the took suffix off the path line.
        var duration = string.IsNullOrEmpty(timestamp) ? "" : $" took {timestamp}";
        Log.Info($"Import \"{filePath}\" file{duration}.");
        Log.Info($"Log Directory = {Utils.GetTempPath()}");

        if (!isHeader)
        {
            Log.Info("--------------------------------------------- Import END   ---------------------------------------------");
        }
    }
}
