using System;

namespace Ralmetec.Revit.Account
{
    /// What the sign in service hands back: a person, and the means to
    /// keep being that person for as long as Expires says.
    internal sealed class Tokens
    {
        /// <summary>
        /// Id and Access are always set by Cognito's readers, which reject an empty value; Refresh
        /// is nullable only by type.
        /// </summary>
        public string Id;
        public string Access;
        public string? Refresh;
        public DateTime Expires;
    }
}
