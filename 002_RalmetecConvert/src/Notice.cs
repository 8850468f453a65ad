/*
 * Holds one fixed piece of text about supporting the tool and its licence, exposed as a
 * compile-time constant.
 */
namespace Ralmetec.Convert;

/// <summary>
/// The support notice text.
/// </summary>
internal static class Notice
{
    /// <summary>
    /// The literals are joined at compile time into a single constant string.
    /// </summary>
    public const string Text =
        "DalriBex for Revit is made by a small team, and the licence is how we keep " +
        "building it. If you are reading this to get around the licence, please stop " +
        "and write to us instead: we would rather help. Licence checks and their " +
        "results are recorded with your account. Contact: support@vendor.example.";
}
