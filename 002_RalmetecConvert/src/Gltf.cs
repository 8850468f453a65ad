using System.Buffers.Binary;
using System.Text.Json;

namespace Ralmetec.Convert;

/// <summary>
/// The triangle budget of a glTF, read from its JSON before Assimp loads it: Assimp places every
/// copy of a mesh in memory, so a small file that places one mesh many times is refused first.
/// </summary>
public static class Gltf
{
    public static void Check(string input, long maxTriangles)
    {
        string ext = Path.GetExtension(input).ToLowerInvariant();
        if (ext is not (".gltf" or ".glb")) return;

        JsonDocument doc;
        try { doc = JsonDocument.Parse(ext == ".glb" ? GlbJson(File.ReadAllBytes(input)) : File.ReadAllBytes(input)); }
        // A file that is not valid glTF is left for Assimp to refuse in its own words.
        catch (Exception e) when (e is JsonException or IOException or ArgumentException) { return; }

        using (doc)
        {
            long total = Count(doc.RootElement);
            if (total > maxTriangles) throw Budget.TooLarge(total, false);
        }
    }

    // A .glb is a 12-byte header then chunks of (length, type, data); the first chunk is the JSON.
    private static ReadOnlyMemory<byte> GlbJson(byte[] glb)
    {
        if (glb.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(16)) != 0x4E4F534A)
            throw new ArgumentException("not a glb");
        int length = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(12)), (uint)(glb.Length - 20));
        return glb.AsMemory(20, length);
    }

    // Triangles per mesh, times the nodes of the shown scene that place each mesh.
    private static long Count(JsonElement root)
    {
        var meshes = new List<long>();
        var accessors = Array(root, "accessors");
        foreach (var mesh in Array(root, "meshes"))
        {
            long triangles = 0;
            foreach (var primitive in Array(mesh, "primitives"))
            {
                int mode = Int(primitive, "mode") ?? 4;
                int? index = Int(primitive, "indices")
                    ?? (primitive.TryGetProperty("attributes", out var attributes) ? Int(attributes, "POSITION") : null);
                long count = index is int i && i >= 0 && i < accessors.Count ? Int(accessors[i], "count") ?? 0 : 0;
                triangles = Budget.Sum(triangles, mode switch { 4 => count / 3, 5 or 6 => Math.Max(0, count - 2), _ => 0 });
            }
            meshes.Add(triangles);
        }

        var nodes = Array(root, "nodes");
        var scenes = Array(root, "scenes");
        int shown = Int(root, "scene") ?? 0;
        // Without scenes, every node that no other node holds is a root.
        IEnumerable<int> roots = shown >= 0 && shown < scenes.Count
            ? Array(scenes[shown], "nodes").Select(n => Int(n) ?? -1)
            : Enumerable.Range(0, nodes.Count).Except(nodes.SelectMany(n => Array(n, "children")).Select(c => Int(c) ?? -1));

        long total = 0;
        var stack = new Stack<(int Node, int Depth)>(roots.Select(r => (r, 0)));
        while (stack.Count > 0)
        {
            var (at, depth) = stack.Pop();
            // A node deeper than the file has nodes is inside a cycle, which places nothing more.
            if (at < 0 || at >= nodes.Count || depth > nodes.Count) continue;
            if (Int(nodes[at], "mesh") is int m && m >= 0 && m < meshes.Count) total = Budget.Sum(total, meshes[m]);
            foreach (var child in Array(nodes[at], "children")) stack.Push((Int(child) ?? -1, depth + 1));
        }
        return total;
    }

    private static List<JsonElement> Array(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? [.. a.EnumerateArray()] : [];

    private static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? Int(v) : null;

    private static int? Int(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int i) ? i : null;
}
