using System;

namespace Ralmetec.Revit.Account
{
    /// A failure whose Code names what went wrong for code, and whose
    /// Message is the one sentence the screen may show: plain, present,
    /// and safe to put on screen as-is.
    public class AccountException : Exception
    {
        /// <summary>
        /// Code is for branching in code, and may be a service's own error type name; Message is
        /// what gets shown.
        /// </summary>
        public readonly string Code;

        public AccountException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
