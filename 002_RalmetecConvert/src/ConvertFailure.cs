namespace Ralmetec.Convert;

/// <summary>A refusal whose message is what the user reads.</summary>
public sealed class ConvertFailure(string message, Exception inner = null) : Exception(message, inner);
