using System.Text.Json;

namespace Ralmetec.Convert;

/// <summary>What the command line asks for.</summary>
public sealed class ConvertOptions
{
    public string Input { get; init; }
    public string OutputDir { get; init; }
    /// <summary>auto, mm, cm, m, in or ft.</summary>
    public string Unit { get; init; } = "auto";
    /// <summary>auto, y or z.</summary>
    public string Up { get; init; } = "auto";
    /// <summary>A further folder textures are looked for under.</summary>
    public string SearchRoot { get; init; }
    public long MaxTriangles { get; init; } = Budget.DefaultLimit;
}

/// <summary>report.json: what the conversion read, decided and wrote.</summary>
public sealed class ConvertReport
{
    public string Input { get; set; }
    public string Format { get; set; }
    public string Obj { get; set; }
    public List<string> Warnings { get; set; } = [];
    public Dictionary<string, string> Metadata { get; set; } = [];
    /// <summary>The model's size in its own units, before any change.</summary>
    public double[] RawSize { get; set; }
    public double[] SizeInches { get; set; }
    public string Axis { get; set; }
    public UnitDecision Units { get; set; }
    public List<MaterialReport> Materials { get; set; } = [];
    /// <summary>How many parts of each kind the clean-drawing plan found.</summary>
    public Dictionary<string, int> Native { get; set; }
    public double Seconds { get; set; }
    /// <summary>Whether the OBJ's UVs measure feet of surface.</summary>
    public bool UvFeet { get; set; }
    public long Triangles { get; set; }
    public long Vertices { get; set; }
}

/// <summary>One material of the model, as the OBJ names it.</summary>
public sealed class MaterialReport
{
    public string Name { get; set; }
    public string ObjName { get; set; }
    public float[] Diffuse { get; set; }
    public float Opacity { get; set; } = 1f;
    public float? Metallic { get; set; }
    public float? Roughness { get; set; }
    /// <summary>The texture's file name beside the OBJ.</summary>
    public string Texture { get; set; }
    public string TextureSource { get; set; }
    public string NormalMap { get; set; }
    public long Triangles { get; set; }
    /// <summary>Inches of surface one repeat of the texture covers.</summary>
    public double? RepeatInchesU { get; set; }
    public double? RepeatInchesV { get; set; }
    public double? UvSpread { get; set; }
}

/// <summary>Which unit the model was taken to be in, and why.</summary>
public sealed class UnitDecision
{
    public string Declared { get; set; }
    public string Chosen { get; set; }
    public double FeetPerUnit { get; set; }
    public double Confidence { get; set; }
    public string Reason { get; set; }
}

/// <summary>
/// How the reports are written. Property names stay as declared, since the add-in reads them by
/// those names.
/// </summary>
public static class ReportJson
{
    public static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    public static readonly JsonSerializerOptions Compact = new();
}
