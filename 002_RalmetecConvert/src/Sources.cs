namespace Ralmetec.Convert;

/// <summary>A model turned into an OBJ before Assimp reads it.</summary>
public sealed class SourceModel
{
    public string Obj { get; set; }
    /// <summary>The up axis the source format uses: y or z.</summary>
    public string Up { get; set; }
    /// <summary>The unit the OBJ's numbers are in, or null when the source named none.</summary>
    public string? Unit { get; set; }
    /// <summary>What read the source, for the report's metadata.</summary>
    public string Reader { get; set; }
    public List<string> Warnings { get; } = [];
}

/// <summary>The formats Assimp cannot import itself.</summary>
public static class Sources
{
    /// <summary>The intermediate OBJ for a format Assimp does not read, else null.</summary>
    public static SourceModel Read(string input, string dir, long maxTriangles) =>
        Path.GetExtension(input).ToLowerInvariant() switch
        {
            ".3dm" => Rhino.ToObj(input, dir, maxTriangles),
            _ => null,
        };
}
