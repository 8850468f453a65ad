namespace Ralmetec.Convert;

/// <summary>The clean-drawing plan of a converted model (native.json); written in its own issue.</summary>
public static class Native
{
    public static NativePlan Analyze(string obj) => throw new NotImplementedException("the clean-drawing plan is not written yet");
}

public sealed class NativePlan
{
    public Dictionary<string, int> Kinds { get; set; } = [];
}
