using System.Globalization;
using System.Numerics;
using System.Text;

namespace Ralmetec.Convert;

/// <summary>
/// Writes the intermediate OBJ + MTL a source reader hands to Assimp. Each texture is copied next
/// to the OBJ, since a reader may delete the folder it found the texture in when it is disposed.
/// </summary>
public sealed class ObjSink : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly string dir;
    private readonly long maxTriangles;
    private readonly StreamWriter obj, mtl;
    private readonly List<string> names = [];
    private readonly HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
    // OBJ indices are 1-based and count across the whole file.
    private int pBase = 1, tBase = 1, nBase = 1;

    public ObjSink(string dir, long maxTriangles)
    {
        this.dir = dir;
        this.maxTriangles = maxTriangles;
        Directory.CreateDirectory(dir);
        ObjPath = Path.Combine(dir, "model.obj");
        obj = new StreamWriter(ObjPath, false, new UTF8Encoding(false)) { NewLine = "\n" };
        mtl = new StreamWriter(Path.Combine(dir, "model.mtl"), false, new UTF8Encoding(false)) { NewLine = "\n" };
        obj.WriteLine("mtllib model.mtl");
    }

    public string ObjPath { get; }

    public long Triangles { get; private set; }

    /// <summary>Letters, digits, - . _ ; everything else becomes "_", so the name is one word and a usable file name.</summary>
    public static string Clean(string name)
    {
        var sb = new StringBuilder();
        foreach (char c in name.Trim())
            sb.Append(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        return sb.Length == 0 ? "_" : sb.ToString();
    }

    /// <summary>Adds an MTL block and returns its slot. A texture that exists is copied beside the OBJ; a missing one keeps its path.</summary>
    public int Material(string name, Vector3 color, double opacity, string? texture)
    {
        mtl.WriteLine("newmtl " + name);
        mtl.WriteLine(string.Format(Inv, "Kd {0:0.####} {1:0.####} {2:0.####}", color.X, color.Y, color.Z));
        mtl.WriteLine(string.Format(Inv, "d {0:0.####}", opacity));
        if (texture is not null)
            mtl.WriteLine("map_Kd " + (File.Exists(texture) ? Copy(texture) : texture));
        mtl.WriteLine();
        names.Add(name);
        return names.Count - 1;
    }

    private string Copy(string texture)
    {
        string name = Converter.UniqueFile(dir, Path.GetFileName(texture), files);
        files.Add(name);
        File.Copy(texture, Path.Combine(dir, name), true);
        return name;
    }

    /// <summary>One object's triangles: three corners each, indexing points and, when given, uvs and normals.</summary>
    public void Mesh(int material, List<Vector3> points, List<Vector2>? uvs, List<Vector3>? normals, List<int> corners)
    {
        Triangles = Budget.Sum(Triangles, corners.Count / 3);
        if (Triangles > maxTriangles) throw Budget.TooLarge(Triangles, true);

        foreach (var p in points)
            obj.WriteLine(string.Format(Inv, "v {0:0.######} {1:0.######} {2:0.######}", p.X, p.Y, p.Z));
        if (uvs is not null)
            foreach (var t in uvs) obj.WriteLine(string.Format(Inv, "vt {0:0.#######} {1:0.#######}", t.X, t.Y));
        if (normals is not null)
            foreach (var n in normals) obj.WriteLine(string.Format(Inv, "vn {0:0.####} {1:0.####} {2:0.####}", n.X, n.Y, n.Z));

        obj.WriteLine("usemtl " + names[material]);
        for (int i = 0; i + 2 < corners.Count; i += 3)
        {
            obj.Write('f');
            for (int k = 0; k < 3; k++)
            {
                int c = corners[i + k];
                obj.Write(' '); obj.Write(pBase + c);
                if (uvs is not null || normals is not null) obj.Write('/');
                if (uvs is not null) obj.Write(tBase + c);
                if (normals is not null) { obj.Write('/'); obj.Write(nBase + c); }
            }
            obj.WriteLine();
        }
        pBase += points.Count;
        if (uvs is not null) tBase += uvs.Count;
        if (normals is not null) nBase += normals.Count;
    }

    public void Dispose()
    {
        obj.Dispose();
        mtl.Dispose();
    }
}
