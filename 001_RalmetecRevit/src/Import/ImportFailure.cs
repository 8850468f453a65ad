using System;

namespace Ralmetec.Revit.Import
{
    /// <summary>An import that could not be done, with a message written for the user.</summary>
    internal sealed class ImportFailure : Exception
    {
        public ImportFailure(string message, Exception inner = null) : base(message, inner) { }

        /// <summary>What the user should read for the exception: an ImportFailure's own message,
        /// or another message written for users, else the fallback.</summary>
        public static string Say(Exception exception, string fallback) => exception switch
        {
            ImportFailure failure => failure.Message,
            Account.AccountException account => account.Message,
            // Busy.WaitOrKill says which tool took too long, and that it was stopped.
            TimeoutException timeout => timeout.Message,
            _ => fallback,
        };
    }
}
