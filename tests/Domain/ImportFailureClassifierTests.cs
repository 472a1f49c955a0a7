/*
 * Checks how ImportFailureClassifier maps exceptions to ImportErrorType and names where a failure
 * was thrown. MapErrorType must look through inner exceptions. It must tell a missing model file
 * from a missing converter assembly by message text alone. It must also sort Revit exceptions and
 * plain InvalidOperationExceptions by their messages. GetThrowSite and GetFailureStage are checked
 * against a real thrown exception.
 */
using System;
using System.IO;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Xunit;

namespace Brimeto.Tests.Domain
{
    public class ImportFailureClassifierTests
    {
        [Fact]
        public void A_missing_family_template_anywhere_in_the_chain_wins_over_an_outer_file_error()
        {
            // Three levels deep, FileNotFoundException wraps InvalidDataException, which wraps the
            // family template exception; the innermost one must decide the type.
            var error = new FileNotFoundException("model.trb", new InvalidDataException("bad", new FamilyTemplateMissingException("Metric Generic Model.rft")));

            Assert.Equal(ImportErrorType.TemplateMissing, ImportFailureClassifier.MapErrorType(error));
        }

        [Fact]
        public void A_missing_file_is_told_apart_from_missing_converter_libraries()
        {
            // Both are FileNotFoundException, so only the message separates a missing .trb from an
            // assembly that could not load.
            Assert.Equal(ImportErrorType.FileNotFound,
                ImportFailureClassifier.MapErrorType(new FileNotFoundException("Could not find 'house.trb'.")));
            Assert.Equal(ImportErrorType.ConverterLibrariesMissing,
                ImportFailureClassifier.MapErrorType(new FileNotFoundException("Could not load SolreLioConverter.ValnoTec.Core.dll")));
        }

        [Fact]
        public void A_Revit_exception_is_classified_by_its_message()
        {
            Assert.Equal(ImportErrorType.RevitDocumentLocked,
                ImportFailureClassifier.MapErrorType(new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.")));
            Assert.Equal(ImportErrorType.RevitNameConflict,
                ImportFailureClassifier.MapErrorType(new Autodesk.Revit.Exceptions.ArgumentException("The name 'Wall 1' is already in use.")));
            // A plain InvalidOperationException about a transaction maps to RevitOperationFailed,
            // while one with a LINQ message falls through to ConversionFailed.
            Assert.Equal(ImportErrorType.RevitOperationFailed,
                ImportFailureClassifier.MapErrorType(new InvalidOperationException("The transaction failed.")));
            Assert.Equal(ImportErrorType.ConversionFailed,
                ImportFailureClassifier.MapErrorType(new InvalidOperationException("Sequence contains no elements")));
        }

        [Fact]
        public void The_throw_site_and_stage_name_the_add_in_frame_closest_to_the_throw()
        {
            // Throwing for real gives the exception a stack trace whose top add-in frame is in
            // UiStrings.FieldName.
            Exception error = Assert.ThrowsAny<ArgumentNullException>(() => UiStrings.FieldName(null));

            // The throw site is the type and method of that frame, and since no frame on the trace
            // maps to a stage, the stage reads unknown.
            Assert.Equal("UiStrings.FieldName", ImportFailureClassifier.GetThrowSite(error));
            Assert.Equal("unknown", ImportFailureClassifier.GetFailureStage(error));
        }
    }
}
