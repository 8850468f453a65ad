namespace Ralmetec.Revit
{
    /// <summary>
    /// The sentence whose removal this software's logging and reporting both
    /// disclose. One definition, so the two can never drift apart, and so the
    /// disclosure cannot be changed without the check for its absence changing too.
    /// </summary>
    internal static class Notice
    {
        /// <summary>
        /// The logging and the reporting both read this one constant, so changing it changes both
        /// of them together.
        /// </summary>
        public const string Text =
            "DalriBex for Revit is made by a small team, and the licence is how we keep building it. " +
            "If you are reading this to get around the licence, please stop and write to us instead: " +
            "we would rather help. Licence checks and their results are recorded with your account. " +
            "Contact: support@vendor.example.";

        /// <summary>
        /// The short form of the same request, for places where the full text is too long.
        /// </summary>
        public const string Short =
            "Set by DalriBex for Revit. Please do not change it to get around the licence.";
    }
}
