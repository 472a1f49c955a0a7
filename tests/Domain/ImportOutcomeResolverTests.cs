/*
 * Checks how ImportOutcomeResolver.Resolve turns the run status, whether anything reached Revit,
 * the incomplete flag and any exception into an outcome and an error type. Cancellation wins over
 * an exception, and success carries no error type. An errored run is Failed when nothing reached
 * Revit or when an exception is given, and Partial only when objects arrived without one.
 */
using System;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Xunit;

namespace Brimeto.Tests.Domain
{
    public class ImportOutcomeResolverTests
    {
        [Fact]
        public void A_cancelled_run_is_cancelled_even_when_it_also_threw()
        {
            // Cancelled status together with an exception and runIncomplete true still yields
            // Cancelled with UserCancelled.
            var result = ImportOutcomeResolver.Resolve(Status.Cancelled, anyObjectInRevit: false, runIncomplete: true, new InvalidOperationException());

            Assert.Equal((ImportOutcome.Cancelled, ImportErrorType.UserCancelled), result);
        }

        [Fact]
        public void A_clean_run_succeeds_without_an_error_type()
        {
            var result = ImportOutcomeResolver.Resolve(Status.Succeeded, anyObjectInRevit: true, runIncomplete: false, null);

            Assert.Equal(ImportOutcome.Succeeded, result.Outcome);
            Assert.Null(result.ErrorType);
        }

        [Fact]
        public void A_run_with_errors_fails_when_nothing_reached_Revit_and_is_partial_otherwise()
        {
            Assert.Equal((ImportOutcome.Failed, ImportErrorType.Unknown),
                ImportOutcomeResolver.Resolve(Status.ErrorOccurred, anyObjectInRevit: false, runIncomplete: false, null));
            // Objects did reach Revit here, yet the TimeoutException makes the run Failed with
            // Timeout rather than Partial.
            Assert.Equal((ImportOutcome.Failed, ImportErrorType.Timeout),
                ImportOutcomeResolver.Resolve(Status.ErrorOccurred, anyObjectInRevit: true, runIncomplete: false, new TimeoutException()));
            Assert.Equal((ImportOutcome.Partial, ImportErrorType.PartialImport),
                ImportOutcomeResolver.Resolve(Status.ErrorOccurred, anyObjectInRevit: true, runIncomplete: false, null));
        }
    }
}
