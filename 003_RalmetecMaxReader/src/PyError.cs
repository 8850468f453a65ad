using System;

namespace Ralmetec.MaxReader;

/// <summary>An error reported with a Python-style message.</summary>
internal sealed class PyError : Exception
{
    /// <summary>
    /// Carries the message text as given, such as "TypeError: not a str", so callers can match on
    /// the Python-style prefix.
    /// </summary>
    public PyError(string message) : base(message) { }
}
