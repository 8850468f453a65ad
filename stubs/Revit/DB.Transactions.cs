// Stands in for Revit's API (Autodesk.Revit.DB transactions and failures): a transaction marks its
// document modifiable between Start and Commit; nothing is undone on roll back.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Start puts a transaction in its document's open slot, remembering the one it displaced, and
    /// Commit or RollBack puts that one back, so Document.IsModifiable holds only in between. This
    /// lets transactions nest here, whereas Revit refuses to start a second transaction on a
    /// document that already has one open.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private Transaction outer;
        private FailureHandlingOptions options = new FailureHandlingOptions();

        public Transaction(Document document, string name = "")
        {
            this.document = document;
            Name = name;
        }

        public string Name { get; set; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has started already.");
            outer = document.open;
            document.open = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not started.");
            End();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not started.");
            End();
            return status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (document.open == this) document.open = outer;
        }

        public TransactionStatus GetStatus() => status;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions value) => options = value;

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name = "") => Name = name;
        public string Name { get; set; }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Assimilate() => TransactionStatus.Committed;
        public void Dispose() { }
    }

    public class FailureHandlingOptions
    {
        private IFailuresPreprocessor preprocessor;
        /// <summary>
        /// The preprocessor is only stored here, and Commit never calls it, whereas Revit runs it
        /// on the failures raised as a transaction ends.
        /// </summary>
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor value) { preprocessor = value; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor accessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => messages;
        public void DeleteWarning(FailureMessageAccessor message) => messages.Remove(message);
        public void ResolveFailure(FailureMessageAccessor message) => messages.Remove(message);
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity severity;
        public string Text { get; }
        public FailureSeverity GetSeverity() => severity;
        public bool HasResolutions() => severity == FailureSeverity.Error;
        public string GetDescriptionText() => Text;
    }
}
