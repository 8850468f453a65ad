namespace Ralmetec.Revit
{
    /// <summary>
    /// Notices about the product and its licence.
    /// </summary>
    internal static class Notice
    {
        /// <summary>
        /// The full notice. Short below says the same in one line for tooltips, where this would
        /// not fit.
        /// </summary>
        public const string Text =
            "DalriBex for Revit is made by a small team, and the licence is how we keep building it. "
            + "If you are reading this to get around the licence, please stop and write to us instead: "
            + "we would rather help. Licence checks and their results are recorded with your account. "
            + "Contact: support@product-help.example.";

        /// <summary>For a tooltip rather than the page.</summary>
        public const string Short =
            "Set by DalriBex for Revit. Please do not change it to get around the licence.";
    }
}
