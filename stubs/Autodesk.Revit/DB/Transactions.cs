// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// One transaction can be open on a document. Changes made while it is open are kept by Commit
    /// and undone by RollBack; disposing a started transaction rolls it back.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            this.document = document;
            this.name = name;
        }

        public TransactionStatus Start() => Start(name);

        public TransactionStatus Start(string transactionName)
        {
            if (status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(transactionName))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction needs a name to start.");
            if (document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            name = transactionName;
            document.OpenTransaction = this;
            return status = TransactionStatus.Started;
        }

        /// <summary>Stand-in: what loading a family runs under (the host loads in a transaction of its own).</summary>
        internal static Transaction Loading { get; } = new Transaction(null, "Load Family");

        private FailureHandlingOptions failureHandlingOptions = new FailureHandlingOptions();

        public FailureHandlingOptions GetFailureHandlingOptions() => failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureHandlingOptions = options;

        /// <summary>
        /// Shows the failures posted in the transaction (none are posted here) to the preprocessor;
        /// a preprocessor that asks for a roll back gets one.
        /// </summary>
        public TransactionStatus Commit()
        {
            EnsureStarted();
            if (document.OpenSubTransactions > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction is still open.");
            var accessor = new FailuresAccessor(document, new List<FailureMessageAccessor>(), failureHandlingOptions);
            if (failureHandlingOptions.Preprocessor?.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
            {
                RollBack();
                return status;
            }
            document.ClearJournal();
            return End(TransactionStatus.Committed);
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            document.UndoTo(0);
            document.OpenSubTransactions = 0;
            return End(TransactionStatus.RolledBack);
        }

        public TransactionStatus GetStatus() => status;

        public bool HasStarted() => status != TransactionStatus.Uninitialized;

        public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
                RollBack();
        }

        private void EnsureStarted()
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        }

        private TransactionStatus End(TransactionStatus endStatus)
        {
            document.OpenTransaction = null;
            return status = endStatus;
        }
    }

    /// <summary>A part of the open transaction that can be rolled back on its own.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        public SubTransaction(Document document) { this.document = document; }

        public TransactionStatus Start()
        {
            if (document.OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            mark = document.JournalMark;
            document.OpenSubTransactions++;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            document.UndoTo(mark);
            return End(TransactionStatus.RolledBack);
        }

        public TransactionStatus GetStatus() => status;

        public void Dispose()
        {
            if (status == TransactionStatus.Started && document.OpenTransaction != null)
                RollBack();
        }

        private void EnsureStarted()
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
        }

        private TransactionStatus End(TransactionStatus endStatus)
        {
            EnsureStarted();
            document.OpenSubTransactions--;
            return status = endStatus;
        }
    }

    /// <summary>Groups transactions: Assimilate keeps what they did, RollBack undoes them all.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private readonly List<Action> undo = new();

        /// <summary>
        /// The name is ignored here; Revit keeps it as the group's name.
        /// </summary>
        public TransactionGroup(Document document, string name)
        {
            this.document = document;
        }

        /// <summary>
        /// Starting a group that has already started is not refused here, unlike Revit, which
        /// throws.
        /// </summary>
        public TransactionStatus Start()
        {
            if (document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A group cannot start inside a transaction.");
            document.OpenGroups.Add(undo);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus GetStatus() => status;

        /// <summary>
        /// In Revit, Assimilate merges the group's transactions into one undo step, while Commit
        /// keeps them as separate steps. This stub does the same for both, because it keeps no undo
        /// history.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed, rollBack: false);

        public TransactionStatus Commit() => End(TransactionStatus.Committed, rollBack: false);

        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack, rollBack: true);

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
                RollBack();
        }

        private TransactionStatus End(TransactionStatus endStatus, bool rollBack)
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            if (document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction of the group is still open.");
            document.OpenGroups.Remove(undo);
            if (rollBack)
                for (int i = undo.Count - 1; i >= 0; i--)
                    undo[i]();
            else if (document.OpenGroups.Count > 0)
                document.OpenGroups[^1].AddRange(undo);
            return status = endStatus;
        }
    }

    /// <summary>An edit of a sketch: transactions inside it are kept by Commit and undone by Cancel.</summary>
    public class SketchEditScope : IDisposable
    {
        private readonly TransactionGroup group;

        public SketchEditScope(Document document, string transactionName) { group = new TransactionGroup(document, transactionName); }

        public bool IsActive => group.GetStatus() == TransactionStatus.Started;

        /// <summary>
        /// The sketch id is ignored here, so no sketch is put into edit mode as Revit does; the
        /// scope is only a transaction group.
        /// </summary>
        public void Start(ElementId sketchId) => group.Start();

        /// <summary>
        /// The failures preprocessor is ignored here, unlike Revit, which runs it on the failures
        /// of the sketch edit.
        /// </summary>
        public void Commit(IFailuresPreprocessor failuresPreprocessor) => group.Assimilate();

        public void Cancel() => group.RollBack();

        public void Dispose() => group.Dispose();
    }
}
