using System.Text;
using OpenMcdf;

namespace Ralmetec.MaxReader.Tests;

/// <summary>Writes small 3ds Max scenes: a class directory and a Scene stream of chunks, in an OLE2 file.</summary>
internal sealed class MaxFile
{
    private readonly List<(ulong Id, ulong Super, string Name)> classes = [];
    private readonly List<byte[]> nodes = [];

    public MaxFile() => Add(2, 1);   // the root node, index 0

    // ---- chunks ----

    public static byte[] Data(int type, byte[] data) => [.. BitConverter.GetBytes((ushort)type), .. BitConverter.GetBytes(data.Length + 6), .. data];

    public static byte[] Box(int type, params byte[][] children)
    {
        byte[] body = [.. children.SelectMany(c => c)];
        return [.. BitConverter.GetBytes((ushort)type), .. BitConverter.GetBytes((body.Length + 6) | int.MinValue), .. body];
    }

    public static byte[] U32(params long[] v) => [.. v.SelectMany(x => BitConverter.GetBytes((uint)x))];
    public static byte[] U16(params int[] v) => [.. v.SelectMany(x => BitConverter.GetBytes((ushort)x))];
    public static byte[] F32(params double[] v) => [.. v.SelectMany(x => BitConverter.GetBytes((float)x))];
    public static byte[] Text(string s) => Encoding.Unicode.GetBytes(s);

    /// <summary>References in list form: node indices by position (-1 for none).</summary>
    public static byte[] Refs(params int[] nodes) => Data(0x2034, U32([.. nodes.Select(n => (long)n)]));

    /// <summary>References in keyed form: a leading u32, then (key, node) pairs.</summary>
    public static byte[] Keyed(params (int Key, int Node)[] pairs) => Data(0x2035, U32([0, .. pairs.SelectMany(p => new long[] { p.Key, p.Node })]));

    /// <summary>A ParamBlock2 parameter: its id, its type, then the value's bytes at the end.</summary>
    public static byte[] Param(int id, int type, byte[] value) => Data(0x100E, [.. U16(id, type), .. new byte[11], .. value]);

    // ---- the node table ----

    /// <summary>Adds an object of a class; gives its index in the node table.</summary>
    public int Add(ulong id, ulong super, params byte[][] children)
    {
        int type = classes.FindIndex(c => c.Id == id && c.Super == super);
        if (type < 0) { classes.Add((id, super, $"class {id:X}")); type = classes.Count - 1; }
        nodes.Add(Box(type, children));
        return nodes.Count - 1;
    }

    public int Node(string name, int obj, int prs = -1, int mat = -1, int parent = 0)
    {
        var refs = new List<(int, int)>();
        if (prs >= 0) refs.Add((0, prs));
        refs.Add((1, obj));
        if (mat >= 0) refs.Add((3, mat));
        return Add(1, 1, Keyed([.. refs]), Data(0x0960, U32(parent, 0)), Data(0x0962, Text(name)));
    }

    /// <summary>A Position/Rotation/Scale controller: position and Euler angles (radians) as float
    /// controllers, scale as a Bezier scale.</summary>
    public int Prs(double[] position, double[] angles, double[] scale)
    {
        int Float(double v) => Add(0x2007, 0x9003, Box(0x7127, Data(0x2501, F32(v))));
        int pos = Add(0xFFEE238A118F7E02, 0x900B, Refs([.. position.Select(Float)]));
        int rot = Add(0x2012, 0x900C, Refs([.. angles.Select(Float)]));
        int scl = Add(0x2010, 0x900D, Data(0x2505, F32([.. scale, 0, 0, 0, 1])));
        return Add(0x2005, 0x9008, Refs(pos, rot, scl));
    }

    /// <summary>A parametric primitive's ParamBlock: the values, one per 0x2 container.</summary>
    public int Primitive(ulong id, params double[] values) =>
        Add(id, 0x10, Refs(Add(0x8, 0x8, [Data(0x1, U32(values.Length)), Data(0x5, U16(1)),
            .. values.Select((v, i) => Box(0x2, Data(0x3, U32(i)), Data(0x4, []), Data(0x100, F32(v))))])));

    // ---- the file ----

    /// <summary>The asset metadata stream's bytes, written as the file's last stream.</summary>
    public byte[] Metadata;

    public byte[] Bytes(int padding = 0)
    {
        byte[] directory = [.. classes.SelectMany(c => Box(0x2040,
            Data(0x2060, [.. U32(0xFFFFFFFF), .. BitConverter.GetBytes(c.Id), .. U32((long)c.Super)]),
            Data(0x2042, Text(c.Name))))];
        byte[] scene = Box(0x2022, [.. nodes, .. padding > 0 ? new[] { Data(0x0900, new byte[padding]) } : []]);
        var memory = new MemoryStream();
        using (var root = RootStorage.Create(memory, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
        {
            using (var s = root.CreateStream("ClassDirectory3")) s.Write(directory);
            using (var s = root.CreateStream("Scene")) s.Write(scene);
            if (Metadata != null)
            {
                // The reader takes the stream with the highest id, 10 or 11, as the metadata.
                for (int i = 0; i < 8; i++) root.CreateStream($"Filler{i}").Dispose();
                using var m = root.CreateStream("FileAssetMetaData3");
                m.Write(Metadata);
            }
        }
        return memory.ToArray();
    }

    public string Save(string dir, int padding = 0)
    {
        string path = Path.Combine(dir, "scene.max");
        File.WriteAllBytes(path, Bytes(padding));
        return path;
    }
}
