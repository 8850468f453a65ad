using System.Buffers.Binary;

namespace Ralmetec.MaxReader;

/// <summary>
/// A node's material as the MTL needs it: a diffuse colour, an opacity and a diffuse bitmap.
/// Materials are made once per material chunk, so objects sharing one share its MTL entry.
/// </summary>
internal static class Materials
{
    private const ulong STANDARD = 0x0002, MULTI = 0x0200, BITMAP = 0x0240;

    /// <summary>The materials made so far, by the chunk they were made from.</summary>
    public static readonly Dictionary<Chunk, SceneMaterial> Produced = new(ReferenceEqualityComparer.Instance);

    public static void AdjustMaterial(SceneObject obj, Chunk? mat)
    {
        if (mat == null) return;
        if (MaxScene.GetGuid(mat) == MULTI)
        {
            ProduceSubMaterials(mat, 0);
            obj.Multi = MultiMaterial.Build(mat, Produced, OwnName(mat) ?? obj.Name, 0);
        }
        else obj.Slots.Add(Make(mat, obj.Name));
    }

    /// <summary>The name the material was given in 3ds Max, or null when it has none.</summary>
    public static string? OwnName(Chunk? chunk)
    {
        if (chunk == null) return null;
        foreach (var c in chunk.Children)
            if (c.IsContainer && c.GetFirst(0x4001) is { } name)
                return MaxScene.NameOf(name);
        return null;
    }

    // Every material under a Multi/Sub material, before MultiMaterial.Build looks them up.
    private static void ProduceSubMaterials(Chunk multi, int depth)
    {
        if (depth > 8) return;
        foreach (var r in References(multi))
        {
            if (r == null || MaxScene.GetSuperId(r) == 130) continue;
            if (MaxScene.GetGuid(r) == MULTI) ProduceSubMaterials(r, depth + 1);
            else Make(r, OwnName(multi) ?? "Material");
        }
    }

    private static SceneMaterial Make(Chunk mat, string fallbackName)
    {
        if (Produced.TryGetValue(mat, out var made)) return made;
        var m = new SceneMaterial { Name = OwnName(mat) ?? fallbackName };
        Produced[mat] = m;
        try
        {
            ulong uid = MaxScene.GetGuid(mat);
            var refs = References(mat);
            if (uid == STANDARD)
            {
                // The shader's parameters hold the colours (diffuse is parameter 1); the extended
                // parameters hold the opacity (parameter 1); the diffuse map is map slot 1, the
                // texmaps' reference 3.
                var shader = At(refs, 2);
                m.BaseColor = Color(Param(shader == null ? null : At(References(shader), 0), 1));
                if (Value(Param(At(refs, 4), 1)) is double opacity) { m.AlphaKnown = true; m.Alpha = Math.Clamp(opacity, 0, 1); }
                var maps = At(refs, 1);
                m.MapKd = BitmapName(maps == null ? null : At(References(maps), 3));
            }
            else if (uid == MaxScene.SHEL_MTL)
            {
                // A shell shows its original material, its first.
                var original = refs.FirstOrDefault(r => r != null && MaxScene.GetSuperId(r) != 130);
                if (original != null && MaxScene.GetGuid(original) != MULTI)
                {
                    var inner = Make(original, m.Name);
                    (m.BaseColor, m.AlphaKnown, m.Alpha, m.MapKd) = (inner.BaseColor, inner.AlphaKnown, inner.Alpha, inner.MapKd);
                }
            }
            else
            {
                // V-Ray, Arch & Design, Physical, Layer and the others: the first colour of their
                // first parameter block is the diffuse one, and their first bitmap the diffuse map.
                var block = refs.FirstOrDefault(r => r != null && MaxScene.GetSuperId(r) == 130);
                m.BaseColor = block?.Children.Where(IsParam).Select(Color).FirstOrDefault(c => c != null);
                m.MapKd = BitmapName(refs.FirstOrDefault(r => r != null && MaxScene.GetGuid(r) == BITMAP));
            }
        }
        catch (PyError e) { Log.Warn($"material {m.Name}: {e.Message}"); }
        return m;
    }

    /// <summary>A chunk's references by position, from either of the two forms it keeps them in.</summary>
    public static List<Chunk?> References(Chunk chunk)
    {
        if (chunk.GetFirst(0x2034) != null) return MaxScene.GetReferences(chunk);
        var refs = MaxScene.GetReference(chunk);
        long top = refs.Keys.Count > 0 ? refs.Keys.Max() : -1;
        var list = new List<Chunk?>();
        for (long k = 0; k <= top && k < 100000; k++) list.Add(refs.Get(k));
        return list;
    }

    private static Chunk? At(List<Chunk?> refs, int i) => i < refs.Count ? refs[i] : null;

    private static bool IsParam(Chunk c) => c.Type is 0x000E or 0x100E && c.Len >= 6;

    /// <summary>A ParamBlock2's parameter by its id, the data's first u16.</summary>
    private static Chunk? Param(Chunk? block, int id) =>
        block?.Children.FirstOrDefault(c => IsParam(c) && BinaryPrimitives.ReadUInt16LittleEndian(c.Own) == id);

    /// <summary>A colour parameter (type 2): three floats closing its data.</summary>
    private static double[]? Color(Chunk? param)
    {
        if (param == null || param.Len < 16 || BinaryPrimitives.ReadUInt16LittleEndian(param.Own[2..]) != 2) return null;
        var rgb = Py.Floats(Py.Bytes(param), param.Len - 12, 3);
        return rgb.All(double.IsFinite) ? rgb.Select(x => Math.Clamp(x, 0, 1)).ToArray() : null;
    }

    /// <summary>A float parameter: the float closing its data.</summary>
    private static double? Value(Chunk? param)
    {
        if (param == null || param.Len < 8) return null;
        double v = Py.Float(Py.Bytes(param), param.Len - 4);
        return double.IsFinite(v) ? v : null;
    }

    /// <summary>
    /// A Bitmap map's file name: its parameters (reference 1) name the file, or name the asset
    /// (a 16-byte id) whose path the metadata stream holds.
    /// </summary>
    private static string? BitmapName(Chunk? bitmap)
    {
        if (bitmap == null || MaxScene.GetGuid(bitmap) != BITMAP) return null;
        var block = At(References(bitmap), 1);
        if (block == null) return null;
        foreach (var c in Descendants(block))
        {
            if (c.Type == 0x1230 && MaxScene.NameOf(c) is { Length: > 0 } file) return Py.PathName(file);
            if (c.Type == 0x0002 && !c.IsContainer && c.Len == 16)
            {
                try { return Py.PathName(MaxScene.GetMetadata(BinaryPrimitives.ReadUInt32LittleEndian(c.Own))); }
                catch (PyError) { return null; }
            }
        }
        return null;
    }

    private static IEnumerable<Chunk> Descendants(Chunk chunk)
    {
        foreach (var c in chunk.Children)
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }
}
