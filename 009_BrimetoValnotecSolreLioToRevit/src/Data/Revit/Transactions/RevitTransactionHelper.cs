using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions
{
    /// <summary>
    /// Helper class for creating and managing Revit transactions with warning suppression
    /// </summary>
    internal static class RevitTransactionHelper
    {
        /// <summary>
        /// One shared handler, which deletes every warning and logs it, is used by every
        /// transaction that is given no handler of its own.
        /// </summary>
        private static readonly RevitWarningSuppressionHandler
            DefaultWarningHandler = new(logSuppressedWarnings: true, suppressAllWarnings: true);

        /// <summary>
        /// Creates a new transaction with failure preprocessor to handle warnings
        /// </summary>
        /// <param name="document">The Revit document</param>
        /// <param name="name">Transaction name</param>
        /// <param name="customHandler">Optional custom failure preprocessor</param>
        /// <returns>Configured transaction</returns>
        public static Transaction CreateSuppressedTransaction(
            Document document,
            string name,
            IFailuresPreprocessor? customHandler = null)
        {
            // The name is sanitized because Revit shows it in the undo list.
            var transaction = new Transaction(document, Domain.Utils.SanitizeName(name));

            var handler = customHandler ?? DefaultWarningHandler;
            var failureOptions = transaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(handler);
            // Failures are cleared after a rollback, so they are not shown to the user again.
            failureOptions.SetClearAfterRollback(true);
            // Delayed mini warnings hold back the small warning balloons until the end of the
            // outer operation.
            failureOptions.SetDelayedMiniWarnings(true);
            transaction.SetFailureHandlingOptions(failureOptions);
            return transaction;
        }

        /// <summary>
        /// Executes a transaction with specified body and warning suppression
        /// </summary>
        /// <param name="uiApplication">The Revit UI application instance</param>
        /// <param name="document">The Revit document</param>
        /// <param name="undoName">Transaction name shown in the undo list</param>
        /// <param name="logName">Transaction name used in the log</param>
        /// <param name="transactionBody">The transaction body to execute</param>
        /// <param name="customHandler">Optional custom failure preprocessor</param>
        /// <returns>The result of the transaction body</returns>
        public static T ExecuteSuppressedTransaction<T>(
            UIApplication uiApplication,
            Document document,
            string undoName,
            string logName,
            Func<T> transactionBody,
            IFailuresPreprocessor? customHandler = null)
        {
            using var transaction = CreateSuppressedTransaction(document, undoName, customHandler);
            var dialogSuppression = new RevitDialogSuppressionHandler(uiApplication);

            try
            {
                dialogSuppression.EnableSuppression();
                // Suppression is turned on before Start so that dialogs raised from the start of
                // the transaction onward are answered; the finally block turns it off again
                // whether the body succeeds or fails.
                transaction.Start();

                var result = transactionBody();

                var status = transaction.Commit();
                if (status != TransactionStatus.Committed)
                {
                    if (status == TransactionStatus.Error)
                    {
                        // This throw lands in the catch below, which logs it once more and then
                        // rethrows.
                        throw new InvalidOperationException($"Transaction '{logName}' failed with errors");
                    }

                    Log.Error($"Transaction '{logName}' completed with status: {status}");
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"Error in transaction '{logName}'", ex);

                // After a failed Commit the transaction may no longer be started, so rollback is
                // attempted only while it is still open.
                if (transaction.HasStarted())
                {
                    transaction.RollBack();
                }

                throw;
            }
            finally
            {
                dialogSuppression.DisableSuppression();
            }
        }
    }
}
