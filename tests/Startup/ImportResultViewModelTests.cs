/*
 * Builds import reports with ImportResultReport.Build and wraps each in an ImportResultViewModel
 * to check what the window binds to after a success and after a failure. The report's title,
 * message, affected objects, selectable count, log path and kind flow into the view model's text,
 * object list and labels. RecordingShell takes the place of the shell so that OpenLogCommand's
 * effect can be checked as a list of paths. SelectCommand's result is seen through the
 * CloseRequested event, which hands over the user's choice.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.ImportResult;

namespace Brimeto.Tests.Startup
{
    /// <summary>
    /// The import result window's view model over the reports the importer builds: what the window
    /// says and offers after a success and after a failure (the window itself needs WPF).
    /// </summary>
    public class ImportResultViewModelTests
    {
        /// <summary>
        /// Keeps every path passed to RevealFile, in call order, so a test can assert which file
        /// the log command asked to show.
        /// </summary>
        private sealed class RecordingShell : IImportResultShell
        {
            public List<string> Revealed { get; } = new();

            public void RevealFile(string path) => Revealed.Add(path);
        }

        [Fact]
        public void SuccessShowsTheCompletedMessageAndOffersNoSelection()
        {
            // The null notice adds nothing: the assertion below expects only the success text and
            // the low-memory notice, joined by one blank line (two newlines).
            string message = ImportResultMessages.WithNotices(UiStrings.ImportSucceeded("house.trb", "3 s"), null, UiStrings.LowMemoryNotice);
            // An empty affected list and a selectable count of 0 are why HasObjects and
            // HasSelectable are both false.
            var report = ImportResultReport.Build(UiStrings.ImportCompletedTitle, message, Array.Empty<AffectedObject>(), 0, "/tmp/import.log", ImportResultKind.Success);
            var shell = new RecordingShell();

            var viewModel = new ImportResultViewModel(report, shell);

            Assert.Equal(UiStrings.ImportCompletedTitle, viewModel.Title);
            Assert.Equal(ImportResultKind.Success, viewModel.Kind);
            Assert.Equal(UiStrings.ImportSucceeded("house.trb", "3 s") + Environment.NewLine + Environment.NewLine + UiStrings.LowMemoryNotice, viewModel.Message);
            Assert.False(viewModel.HasObjects);
            Assert.False(viewModel.HasSelectable);
            // The command takes no parameter; one Execute reveals the report's log path exactly
            // once.
            viewModel.OpenLogCommand.Execute(null);
            Assert.Equal(new[] { "/tmp/import.log" }, shell.Revealed);
        }

        [Fact]
        public void FailureNamesTheObjectsNotBuiltAndOffersToSelectThem()
        {
            var failed = new[] { "Wall A", "Roof" };
            // FailureReason gets all failed names plus the subset lacking a category, and the
            // assertions below show that each name lands under only one reason: "Roof" appears
            // only under the category reason.
            string message = UiStrings.ImportFailed("house.trb", ImportResultMessages.FailureReason(failed, new[] { "Roof" }), "3 s");
            // The second object has no name and is Missing, and ObjectNames shows it as "#8", its
            // number after a '#'.
            var affected = new[]
            {
                new AffectedObject(7, "Wall A", Missing: false, new long[] { 701 }),
                new AffectedObject(8, null, Missing: true, Array.Empty<long>()),
            };
            // A selectable count of 1 feeds SelectLabel, and a null log path leaves OpenLogCommand
            // unable to execute.
            var report = ImportResultReport.Build(UiStrings.ImportFailedTitle, message, affected, 1, null, ImportResultKind.Error);
            ImportResultChoice? choice = null;

            var viewModel = new ImportResultViewModel(report, new RecordingShell());
            // The choice is only reported through this event, so the handler must be attached
            // before SelectCommand runs.
            viewModel.CloseRequested += c => choice = c;

            Assert.Equal(ImportResultKind.Error, viewModel.Kind);
            // Each object is named under its own reason: the one without a category only there.
            Assert.Contains(UiStrings.ReasonObjectsNotBuilt("'Wall A'"), viewModel.Message);
            Assert.Contains(UiStrings.ReasonCategoryNotAssigned("'Roof'"), viewModel.Message);
            Assert.DoesNotContain(UiStrings.ReasonObjectsNotBuilt("'Wall A', 'Roof'"), viewModel.Message);
            Assert.Equal(new[] { "Wall A", "#8" }, viewModel.ObjectNames);
            Assert.Equal(UiStrings.ImportResultObjectsHeader(2), viewModel.ObjectsHeader);
            Assert.Equal(UiStrings.ImportResultSelectInRevit(1), viewModel.SelectLabel);
            Assert.False(viewModel.OpenLogCommand.CanExecute(null));
            viewModel.SelectCommand.Execute(null);
            Assert.Equal(ImportResultChoice.SelectInRevit, choice);
        }
    }
}
