using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions
{
    /// <summary>
    /// Implementation of ITransaction for Revit API using Autodesk.Revit.DB.Transaction
    /// </summary>
    public class RevitTransaction : ITransaction
    {
        private readonly string _name;
        private readonly Autodesk.Revit.DB.Transaction _transaction;
        private readonly RevitDialogSuppressionHandler _dialogSuppressionHandler;

        /// <summary>
        /// Creates a new RevitTransaction instance
        /// </summary>
        /// <param name="name">The name of the transaction</param>
        /// <param name="familyDocument">The Revit family document</param>
        /// <param name="uiApplication">The Revit UI application instance</param>
        /// <param name="customHandler">Optional custom failure handler. If null, uses RevitWarningSuppressionHandler by default.</param>
        public RevitTransaction(string name, IFamilyDocument familyDocument,
            UIApplication uiApplication, Autodesk.Revit.DB.IFailuresPreprocessor? customHandler = null)
        {
            _name = name;
            var revitFamilyDocument = DomainToRevitMapper.AsRevitDocument(familyDocument);
            var revitDocument = revitFamilyDocument.Document;
            var failureHandler = customHandler ?? new RevitWarningSuppressionHandler();
            // The failure handler is fixed when the transaction is built; the dialog handler is
            // only attached when Start is called.
            _transaction = RevitTransactionHelper.CreateSuppressedTransaction(revitDocument, name, failureHandler);
            _dialogSuppressionHandler = new RevitDialogSuppressionHandler(uiApplication);
        }

        /// <summary>
        /// Starts the transaction
        /// </summary>
        public void Start()
        {
            // Dialog suppression is turned on before the transaction starts, so prompts raised
            // while it is open are already answered.
            _dialogSuppressionHandler.EnableSuppression();
            _transaction.Start();
        }

        /// <summary>
        /// Commits the transaction
        /// </summary>
        public void Commit()
        {
            // Only the Error status throws; any other status that is not Committed, such as
            // RolledBack, is only logged, and the caller goes on.
            var status = _transaction.Commit();
            if (status != Autodesk.Revit.DB.TransactionStatus.Committed)
            {
                Log.Error($"Transaction '{_name}' completed with status: {status}");
                if (status == Autodesk.Revit.DB.TransactionStatus.Error)
                {
                    throw new InvalidOperationException($"Transaction '{_name}' failed with errors");
                }
            }
        }

        /// <summary>
        /// Rolls back the transaction
        /// </summary>
        public void Rollback()
        {
            // Rolling back an unstarted or finished transaction would throw, so the started state
            // is checked first.
            if (_transaction.HasStarted())
            {
                _transaction.RollBack();
            }
        }

        /// <summary>
        /// Disposes the transaction
        /// </summary>
        public void Dispose()
        {
            // The transaction is disposed before suppression is turned off, so prompts raised
            // while it is disposed are still answered.
            _transaction.Dispose();
            _dialogSuppressionHandler.DisableSuppression();
        }
    }
}
