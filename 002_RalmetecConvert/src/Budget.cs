namespace Ralmetec.Convert;

/// <summary>How many triangles a model may have.</summary>
public static class Budget
{
    public const long DefaultLimit = 5_000_000;

    [ThreadStatic] private static long limit;

    /// <summary>The limit of the conversion running on this thread, named in refusals; Converter.Run sets it.</summary>
    public static long Limit { get => limit > 0 ? limit : DefaultLimit; set => limit = value; }

    /// <summary>Adds two counts, stopping at the largest long instead of wrapping round.</summary>
    public static long Sum(long a, long b) => a > long.MaxValue - b ? long.MaxValue : a + b;

    /// <summary>
    /// The refusal for a model over the budget. <paramref name="atLeast"/> says the count stopped
    /// early, so the model has that many or more.
    /// </summary>
    public static Exception TooLarge(long triangles, bool atLeast) =>
        new ConvertFailure($"This model is too large to import: it has {(atLeast ? "at least " : "")}{triangles:N0} triangles, "
            + $"and the limit is {Limit:N0}. Reduce it and try again.");
}
