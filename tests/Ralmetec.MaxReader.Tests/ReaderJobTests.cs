/*
 * Builds small scenes with the MaxFile helpers, saves each into a temporary folder and runs
 * Program.Main on it with scene.obj beside it as the output path. The tests check the exit code,
 * the JSON summary printed to standard output, the error text and the written OBJ and MTL files.
 * Standard, EditableMesh and Multi return the number that max.Add gives back, so later blocks can
 * point at them through Refs or Keyed, and ReaderRuleTests reuses them too. The console collection
 * runs these tests one after another with the other class that redirects Console.
 */
using static Ralmetec.MaxReader.Tests.MaxFile;

namespace Ralmetec.MaxReader.Tests;

/// <summary>One test per job of the reader, run through its command line on scenes the tests write.</summary>
[Collection("console")]
public class ReaderJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it with everything written into it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("maxreader-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Obj => Path.Combine(dir, "scene.obj");

    /// <summary>
    /// Main runs with Console.Out and Console.Error swapped for string writers, and the finally
    /// block puts the real writers back even when Main throws, so later tests still print normally.
    /// Only the standard output is trimmed.
    /// </summary>
    internal (int Code, string Out, string Error) Run(string input)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (wasOut, wasError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try { return (Program.Main([input, Obj]), output.ToString().Trim(), error.ToString()); }
        finally { Console.SetOut(wasOut); Console.SetError(wasError); }
    }

    /// <summary>
    /// Keeps the OBJ lines that begin with the prefix, in file order; it throws if Main wrote no
    /// OBJ.
    /// </summary>
    private string[] Lines(string prefix) => [.. File.ReadLines(Obj).Where(l => l.StartsWith(prefix))];

    /// <summary>A standard material with a diffuse colour, an opacity and, when given, a bitmap.</summary>
    internal static int Standard(MaxFile max, string name, double[] rgb, double opacity, string bitmap = null)
    {
        // Each call to Block adds a separate block with the same two ids, so even the empty
        // Block() below is its own entry.
        int Block(params byte[][] p) => max.Add(0x82, 0x82, p);
        int shader = max.Add(0x38, 0x10B0, Refs(Block(Param(1, 2, F32(rgb)))));
        int extended = Block(Param(1, 6, F32(opacity)));
        // The bitmap chain is built from the inside out: the path text sits in a data chunk inside
        // a block, that block is referenced by a map entry, and the entry is keyed under 3 in the
        // map list. Without a bitmap the slot is -1.
        int maps = bitmap == null ? -1
            : max.Add(0x1200, 0x1080, Keyed((3, max.Add(0x240, 0xC10, Refs(-1, Block(Box(0x3, Data(0x1230, Text(bitmap)))))))));
        // The reference list holds -1 first, then the maps or -1, the shader, an empty block and
        // the opacity block, in that order; the name goes in a nested data chunk.
        return max.Add(0x2, 0xC00, Refs(-1, maps, shader, Block(), extended), Box(0x4000, Data(0x4001, Text(name))));
    }

    /// <summary>A quad of two triangles with material ids 5 and 7 and UVs on map channel 1.</summary>
    internal static int EditableMesh(MaxFile max) => max.Add(0xE44F10B3, 0x10, Box(0x08FE,
        Data(0x0914, [.. U32(4), .. F32(0, 0, 0, 10, 0, 0, 10, 20, 0, 0, 20, 0)]),
        Data(0x0912, [.. U32(2), .. U32(0, 1, 2, 1), .. U16(0, 5), .. U32(0, 2, 3, 1), .. U16(0, 7)]),
        Data(0x0959, U32(0)), Data(0x2394, [.. U32(1), .. F32(1, 1, 1)]), Data(0x2396, [.. U32(2), .. U32(0, 0, 0, 0, 0, 0)]),
        Data(0x0959, U32(1)), Data(0x2394, [.. U32(4), .. F32(0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0)]),
        Data(0x2396, [.. U32(2), .. U32(0, 1, 2, 0, 2, 3)])));

    /// <summary>A Multi/Sub material whose id list is [5, 7].</summary>
    internal static int Multi(MaxFile max, string name, params int[] subs)
    {
        // The id list is a header, 11 zero bytes, the count, then a 0x40 byte and the id 5 + 2i
        // for each sub, so two subs give [5, 7] and three would give [5, 7, 9].
        byte[] ids = [.. U16(3, 0x0801), .. new byte[11], .. U32(subs.Length), .. subs.SelectMany((_, i) => (byte[])[0x40, .. BitConverter.GetBytes(5 + 2 * i)])];
        int block = max.Add(0x82, 0x82, Data(0x000E, ids));
        // The id block comes first, so sub material i is reference i + 1.
        return max.Add(0x200, 0xC00, Refs([block, .. subs]), Box(0x4000, Data(0x4001, Text(name))));
    }

    [Fact]
    public void AnEditableMeshKeepsItsUvChannelAndMaterialIds()
    {
        var max = new MaxFile();
        int mesh = EditableMesh(max);
        // The mesh's ids 5 and 7 pick the first and second entries of the list, Brick and Glass.
        int mat = Multi(max, "Walls", Standard(max, "Brick", [0.5, 0.25, 0], 1, @"D:\maps\brick wall.png"), Standard(max, "Glass", [0, 0, 1], 0.25));
        max.Node("Wall", mesh, mat: mat);

        var (code, output, _) = Run(max.Save(dir, padding: 5000));

        Assert.Equal(0, code);
        // The materials are listed in slot order after the counts.
        Assert.StartsWith("{\"objects\":1,\"meshes\":1,\"triangles\":2,\"materials\":[\"Brick\",\"Glass\"]", output);
        // The four UVs of map channel 1 come out as two numbers each, with the third coordinate
        // left off.
        Assert.Equal(["vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1"], Lines("vt "));
        string obj = File.ReadAllText(Obj);
        // Each corner uses the same index for its position, texture and normal, and a usemtl line
        // comes before each face because the two faces have different ids.
        Assert.Contains("usemtl Brick\nf 1/1/1 2/2/2 3/3/3\nusemtl Glass\nf 1/1/1 3/3/3 4/4/4\n", obj);
        string mtl = File.ReadAllText(Path.ChangeExtension(Obj, ".mtl"));
        // Only the file name is kept from the bitmap path, space included; Kd comes from the rgb
        // array and d from the opacity.
        Assert.Contains("newmtl Brick\nKd 0.5 0.25 0\nd 1\nmap_Kd brick wall.png\n", mtl);
        Assert.Contains("newmtl Glass\nKd 0 0 1\nd 0.25\n", mtl);
    }

    [Fact]
    public void AnEditablePolyKeepsItsPolygonsAndDropsBrokenOnes()
    {
        var max = new MaxFile();
        // Three polygon records: a quad over points 0 to 3, a triangle that uses point 9 of only
        // five, and a triangle over points 1, 4 and 2.
        byte[] polygons = [.. U32(3),
            .. U32(4, 0, 1, 2, 3), .. U16(0x08), .. U16(2),            // a quad, material id 2
            .. U32(3, 0, 1, 9), .. U16(0x01), .. U16(0, 0),            // a triangle past the points: dropped
            .. U32(3, 1, 4, 2), .. U16(0x21)];                         // smoothing, no triangulation for n = 3
        polygons = [.. polygons, .. U16(0, 0)];
        // Five points, each written as a U32 0 and then x, y and z = 1; (6, 2) is point 4, which
        // appears as 5 in the OBJ.
        byte[] points = [.. U32(5), .. new[] { (0, 0), (4, 0), (4, 4), (0, 4), (6, 2) }.SelectMany(p => (byte[])[.. U32(0), .. F32(p.Item1, p.Item2, 1)])];
        max.Node("Slab", max.Add(1814775381274145677, 0x10, Box(0x08FE, Data(0x0100, points), Data(0x011A, polygons))));

        var (code, output, _) = Run(max.Save(dir));

        Assert.Equal(0, code);
        // The quad counts as two triangles and the kept triangle as one, so the total is 3 even
        // though the OBJ keeps the quad as a single face.
        Assert.Contains("\"triangles\":3", output);
        // The broken polygon leaves no face line at all. Indices start at 1 and there are no UVs,
        // so the texture slot between the slashes is empty.
        Assert.Equal(["f 1//1 2//2 3//3 4//4", "f 2//2 5//5 3//3"], Lines("f "));
    }

    [Fact]
    public void PrimitivesArePlacedByTheirNodeTransformsAndParents()
    {
        var max = new MaxFile();
        int box = max.Primitive(0x10, 2, 4, 6);                       // length (y) 2, width (x) 4, height 6
        int parent = max.Node("Base", box, prs: max.Prs([10, 0, 0], [0, 0, Math.PI / 2], [2, 1, 1]));
        max.Node("Top", max.Primitive(0x11, 1), prs: max.Prs([0, 5, 0], [0, 0, 0], [1, 1, 1]), parent: parent);
        max.Node("Ring", max.Primitive(0x20, 3, 1));
        max.Node("Pipe", max.Primitive(0x12, 1, 2));
        max.Node("Spike", max.Primitive(0xA86C23DD, 1, 0, 2));
        max.Node("Sheet", max.Primitive(8599183018229177852, 2, 3));

        var (code, output, _) = Run(max.Save(dir));

        Assert.Equal(0, code);
        // Each of the six primitives gives one mesh. Pipe and Spike are only counted here; their
        // bounds are not checked.
        Assert.Contains("\"meshes\":6", output);
        // Splitting on "\no " makes each piece start with an object's name, which runs up to the
        // first newline; the text before the first object is skipped.
        var objects = File.ReadAllText(Obj).Split("\no ").Skip(1).ToDictionary(o => o[..o.IndexOf('\n')], Bounds);
        // Scaled by 2 along its x, turned 90 degrees about z, moved 10 along x: 4 x 8 x 6 about (10, 0, 0).
        Assert.Equal([9.0, -4, -3, 11, 4, 3], objects["Base"]);
        // The child's 5 along y goes through its parent's matrix to (5, 0, 0), its radius 1 stretched to 2 along y.
        Assert.Equal([4.0, -2, -1, 6, 2, 1], objects["Top"]);
        // Ring is built from 3 and 1: it reaches 3 + 1 = 4 in x and y and 1 each way in z.
        Assert.Equal([-4.0, -4, -1, 4, 4, 1], objects["Ring"]);
        // Sheet is built from 2 and 3 and stays flat: 3 across x, 2 along y.
        Assert.Equal([-1.5, -1, 0, 1.5, 1, 0], objects["Sheet"]);
    }

    /// <summary>
    /// Returns the smallest x, y and z, then the largest, over the object's v lines. Values are
    /// parsed in the invariant culture and rounded to 3 places so that float noise compares equal,
    /// and it throws if an object has no vertices.
    /// </summary>
    private static double[] Bounds(string o)
    {
        var v = o.Split('\n').Where(l => l.StartsWith("v ")).Select(l => l.Split(' ').Skip(1).Select(x => Math.Round(double.Parse(x, System.Globalization.CultureInfo.InvariantCulture), 3)).ToArray()).ToList();
        return [.. Enumerable.Range(0, 3).Select(i => v.Min(p => p[i])), .. Enumerable.Range(0, 3).Select(i => v.Max(p => p[i]))];
    }

    [Fact]
    public void AScenesWithOnlyCamerasHasNoMeshAndListsWhatItSkipped()
    {
        var max = new MaxFile();
        max.Node("Camera001", max.Add(0x1002, 0x20));

        var (code, output, _) = Run(max.Save(dir));

        // A scene with no mesh gives exit code 3, and the summary still names the class it
        // skipped.
        Assert.Equal(3, code);
        Assert.Contains("\"meshes\":0", output);
        Assert.Contains("\"skipped\":[\"Camera\"]", output);
        Assert.False(File.Exists(Obj));
    }

    [Fact]
    public void AFileThatIsNoMaxSceneFailsWithAMessage()
    {
        string text = Path.Combine(dir, "notes.max");
        File.WriteAllText(text, "not a scene");
        var (code, output, error) = Run(text);
        Assert.Equal(1, code);
        // The message names the input file, and the summary still carries an error field.
        Assert.Contains("notes.max is not a 3ds Max scene: it is not an OLE2 compound file.", error);
        Assert.Contains("\"error\":", output);

        // The first 700 bytes of an empty scene make a cut-off file, which must also give exit
        // code 1.
        byte[] damaged = new MaxFile().Bytes()[..700];
        File.WriteAllBytes(text, damaged);
        Assert.Equal(1, Run(text).Code);
    }
}
