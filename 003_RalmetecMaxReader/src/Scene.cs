namespace Ralmetec.MaxReader;

/// <summary>
/// A polygon mesh: face f's corners are <c>Corners[FaceStart[f]..FaceStart[f + 1]]</c>, indices
/// into <c>Positions</c> (x, y, z per point); with UVs, <c>CornerUv</c> gives each corner's index
/// into <c>Uv</c> (u, v per entry); <c>FaceMat</c> is each face's material id.
/// </summary>
internal sealed class MeshData
{
    public float[] Positions = [];
    public int[] FaceStart = [0];
    public int[] Corners = [];
    public float[]? Uv;
    public int[]? CornerUv;
    public int[]? FaceMat;

    public int FaceCount => FaceStart.Length - 1;

    /// <summary>How many triangles the faces make.</summary>
    public long Triangles
    {
        get
        {
            long n = 0;
            for (int f = 0; f < FaceCount; f++) n += Math.Max(0, FaceStart[f + 1] - FaceStart[f] - 2);
            return n;
        }
    }
}

/// <summary>A scene object: a mesh, or an empty that only places its children.</summary>
internal sealed class SceneObject
{
    public string Name = "";
    public MeshData? Mesh;
    /// <summary>The object's offset from its node, applied to its points before the node's matrix.</summary>
    public Mat4? Pivot;
    public MultiMaterial? Multi;
    public readonly List<SceneMaterial> Slots = [];
    /// <summary>How an empty is drawn (CUBE, PLAIN_AXES); null for a mesh.</summary>
    public string? EmptyDisplay;
    /// <summary>The node's matrix, relative to its parent.</summary>
    public Mat4 World = Mat4.Identity();
    public SceneObject? Parent;
}

internal sealed class SceneMaterial
{
    public string Name = "";
    /// <summary>Diffuse red, green and blue, 0 to 1; null leaves the neutral grey.</summary>
    public double[]? BaseColor;
    public bool AlphaKnown;
    public double Alpha = 1;
    /// <summary>The diffuse bitmap's file name.</summary>
    public string? MapKd;
}

/// <summary>The objects made from one scene, named uniquely as the importer names them.</summary>
internal static class ImportedScene
{
    public static readonly List<SceneObject> Objects = [];
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, SceneMaterial> Neutral = new(StringComparer.Ordinal);

    public static void Clear()
    {
        Objects.Clear();
        Names.Clear();
        Neutral.Clear();
    }

    public static SceneObject Add(string name, MeshData? mesh)
    {
        var obj = new SceneObject { Mesh = mesh, Name = Unique(name) };
        Objects.Add(obj);
        return obj;
    }

    public static void Rename(SceneObject obj, string name)
    {
        if (name == obj.Name) return;
        Names.Remove(obj.Name);
        obj.Name = Unique(name);
    }

    /// <summary>A name taken already gets the next free ".001" style suffix.</summary>
    private static string Unique(string name)
    {
        name ??= "";
        string candidate = name;
        for (int n = 1; !Names.Add(candidate); n++) candidate = $"{name}.{n:000}";
        return candidate;
    }

    public static void SetWorld(SceneObject obj, Mat4 matrix) => obj.World = matrix;

    /// <summary>The object's matrix in the world: its parents' matrices, then its own.</summary>
    public static Mat4 Evaluated(SceneObject obj)
    {
        Mat4 world = obj.World;
        var seen = new HashSet<SceneObject>(ReferenceEqualityComparer.Instance) { obj };
        for (SceneObject? p = obj.Parent; p != null && seen.Add(p); p = p.Parent) world = p.World * world;
        return world;
    }

    /// <summary>A grey material, one per name, for faces whose material is missing.</summary>
    public static SceneMaterial NeutralMaterial(string name)
    {
        if (!Neutral.TryGetValue(name, out var material))
            Neutral[name] = material = new SceneMaterial { Name = name, BaseColor = [0.8, 0.8, 0.8] };
        return material;
    }
}
