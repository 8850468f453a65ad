/*
 * Runs the parts of the import that need neither WPF nor Revit's engine, each on files written
 * into a fresh folder under TestFolders.Home. The checks cover the converter executable through
 * ConverterRunner, archive unpacking through ModelSource, reuse of an earlier conversion, the
 * native.json plan, CleanLines' fitting of lines and arcs, and the private ModelName. Square is a
 * one-quad OBJ, 1000 units a side, painted Stone, and several tests use it as input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit.Tests;

/// <summary>The import's parts that run without WPF and Revit's engine.</summary>
[Collection("add-in folders")]
public class ImportTests : IDisposable
{
    /// <summary>
    /// The folder name is made unique with a GUID, and Dispose deletes it along with everything the
    /// test wrote.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(TestFolders.Home, "import-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The parent folders are created first, so a name may carry subfolders such as
    /// "chair/model.obj".
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    private const string Square = "mtllib square.mtl\nv 0 0 0\nv 1000 0 0\nv 1000 1000 0\nv 0 1000 0\nusemtl Stone\nf 1 2 3 4\n";

    /// <summary>
    /// The converter sits under ToolsDir in a Converter folder, with an .exe extension only on
    /// Windows.
    /// </summary>
    private static string Converter => Path.Combine(ModelImporter.ToolsDir, "Converter",
        "Ralmetec.Convert" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : ""));

    [Fact]
    public void TheConverterTurnsAModelIntoAConvertedModelOrRefusesItInItsOwnWords()
    {
        Write("square.mtl", "newmtl Stone\nKd 0.5 0.5 0.5\n");
        string work = Path.Combine(dir, "work");

        var model = ConverterRunner.Run(Converter, Write("square.obj", Square), work, null, "z", CancellationToken.None);

        Assert.Equal(Path.Combine(work, "model.obj"), model.Obj);
        // The quad comes back split into two triangles.
        Assert.True(model.UvFeet);
        Assert.Equal(2, model.Triangles);
        var layer = Assert.Single(model.Materials);
        Assert.Equal(("Stone", "Stone", 0.5f), (layer.Name, layer.ObjName, layer.Diffuse[0]));
        // The 1000-unit side comes out as 39.37 inches, which is 1000 mm read as 1 m.
        Assert.Equal(39.37, model.SizeInches[0], 2);
        // The converter also writes a plan beside the OBJ it produces.
        Assert.NotNull(NativePlan.Beside(model.Obj));

        var refused = Assert.Throws<ImportFailure>(() =>
            ConverterRunner.Run(Converter, Write("broken.obj", "not a model\u0000"), Path.Combine(dir, "work2"), dir, null, CancellationToken.None));
        Assert.StartsWith("This file could not be read as a 3D model", refused.Message);
    }

    [Fact]
    public void AZipIsUnpackedIntoTheCacheAndGivesItsModelsWithTheirFolder()
    {
        string zip = Path.Combine(dir, "chairs.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry("chair/chair.obj").Open())) w.Write(Square);
            using (var w = new StreamWriter(archive.CreateEntry("chair/maps/wood.png").Open())) w.Write("png");
            // An entry whose path climbs out with "../" must not be written outside the unpack
            // folder.
            using (var w = new StreamWriter(archive.CreateEntry("../escape.obj").Open())) w.Write(Square);
        }

        // Only chair.obj is found as a model; the escaping entry gives none.
        var found = Assert.Single(ModelSource.Open(zip, CancellationToken.None));

        Assert.StartsWith(CacheFolders.Unzipped, found.SearchRoot);
        Assert.Equal(Path.Combine(found.SearchRoot, "chair", "chair.obj"), found.File);
        Assert.True(File.Exists(Path.Combine(found.SearchRoot, "chair", "maps", "wood.png")));
        // A .unpacked marker file is written into the unpack folder.
        Assert.True(File.Exists(Path.Combine(found.SearchRoot, ".unpacked")));
        // The folder above the unpack folder gets no escape.obj either.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(found.SearchRoot), "escape.obj")));

        string empty = Path.Combine(dir, "notes.zip");
        using (var archive = ZipFile.Open(empty, ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry("readme.txt").Open())) w.Write("no model here");
        // An archive with no model in it gives an empty list rather than an error.
        Assert.Empty(ModelSource.Open(empty, CancellationToken.None));

        // A single model path that is not an archive comes back as it is, upper-case extension
        // included, even though no such file exists.
        Assert.Equal(new[] { Path.Combine(dir, "a.FBX") }, ModelSource.Open(Path.Combine(dir, "a.FBX"), CancellationToken.None).Select(f => f.File));
        Assert.True(ModelSource.HasModel("scene.7z"));
        Assert.False(ModelSource.HasModel("notes.txt"));
    }

    [Fact]
    public void AnEarlierConversionIsUsedAgainOnlyWhileItsObjIsThere()
    {
        // Makes a work folder in the cache for Chair.fbx; the report goes inside it.
        string work = CacheFolders.NewWork("Chair.fbx");
        string obj = Write("chair/model.obj", Square);
        string report = Path.Combine(work, "report.json");
        // The OBJ path is written through the JSON serializer so that its backslashes are escaped.
        File.WriteAllText(report, "{\"Input\":\"C:/models/Chair.fbx\",\"Obj\":" + System.Text.Json.JsonSerializer.Serialize(obj) + ",\"Materials\":[]}");

        Assert.Equal("C:/models/Chair.fbx", ConvertedModel.Cached(report).Input);
        // The same report text placed outside the work folder gives null.
        Assert.Null(ConvertedModel.Cached(Write("elsewhere/report.json", File.ReadAllText(report))));
        File.Delete(obj);
        // Once the OBJ is deleted, the report that did work before gives null.
        Assert.Null(ConvertedModel.Cached(report));
    }

    [Fact]
    public void ThePlanBesideTheObjIsReadUnderTheConvertersNames()
    {
        string obj = Write("m/model.obj", Square);
        // With no native.json beside the OBJ, there is no plan.
        Assert.Null(NativePlan.Beside(obj));
        Write("m/native.json", "{\"Min\":[0,0,0],\"Max\":[1,2,3],\"Kinds\":{\"prism\":1},"
            + "\"Masks\":{\"Z\":[{\"Curves\":[{\"Kind\":\"line\",\"Points\":[[0,0,0],[1,0,0]]}]}]},"
            + "\"Drawing\":{\"Z\":[[[0,0,0],[1,0,0],[1,2,0]]]},"
            + "\"Parts\":[{\"Layer\":\"Stone\",\"Kind\":\"prism\",\"Triangles\":12,\"Fit\":1,\"Note\":null,"
            + "\"Solids\":[{\"Direction\":[0,0,1],\"Depth\":3,\"Loops\":[{\"Curves\":[{\"Kind\":\"arc\",\"Points\":[[0,0,0],[1,1,0],[2,0,0]]}]}]}]}]}");

        var plan = NativePlan.Beside(obj);

        Assert.Equal(new[] { 1.0, 2, 3 }, plan.Max);
        Assert.Equal("line", plan.Masks["Z"][0].Curves[0].Kind);
        Assert.Equal(3, plan.Drawing["Z"][0].Length);
        var solid = Assert.Single(Assert.Single(plan.Parts).Solids);
        // Points[2][0] is the x of the arc's third point, 2.
        Assert.Equal((3.0, "arc", 2.0), (solid.Depth, solid.Loops[0].Curves[0].Kind, solid.Loops[0].Curves[0].Points[2][0]));
    }

    [Fact]
    public void CleanLinesMakesAStraightRunOneLineAndARunRoundACircleOneArc()
    {
        // The first four points lie within 0.0001 of y = 0 and are followed by a turn up to (3,
        // 2).
        var straight = new List<CleanLines.Point> { new(0, 0), new(1, 0), new(2, 0.0001), new(3, 0), new(3, 2) };
        // Nine points on a half circle of radius 2 about (5, 0), running from (7, 0) to (3, 0).
        var arc = Enumerable.Range(0, 9).Select(i => new CleanLines.Point(5 + 2 * Math.Cos(Math.PI * i / 8), 2 * Math.Sin(Math.PI * i / 8))).ToList();

        var strokes = CleanLines.Clean(new List<List<CleanLines.Point>> { straight, arc });

        // The near-straight run becomes one line from x 0 to 3, the turn becomes a second line
        // ending at (3, 2), and the half circle becomes one arc.
        Assert.Equal(3, strokes.Count);
        Assert.False(strokes[0].IsArc);
        Assert.Equal((0.0, 3.0), (strokes[0].A.X, strokes[0].B.X));
        Assert.Equal((3.0, 2.0), (strokes[1].B.X, strokes[1].B.Y));
        Assert.True(strokes[2].IsArc);
        Assert.Equal((7.0, 3.0), (Math.Round(strokes[2].A.X, 6), Math.Round(strokes[2].B.X, 6)));
        // The arc's middle point M lies 2 from the centre (5, 0).
        Assert.Equal(2.0, Math.Round(Math.Sqrt(Math.Pow(strokes[2].M.X - 5, 2) + Math.Pow(strokes[2].M.Y, 2)), 6));
    }

    /// <summary>
    /// ModelName is private and static, so it is called through reflection with a ConvertedModel
    /// whose materials carry the given layer names.
    /// </summary>
    private static string ModelName(string file, params string[] layers) =>
        (string)typeof(ModelImporter).GetMethod("ModelName", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { file, new ConvertedModel { Materials = layers.Select(l => new ConvertedLayer { Name = l }).ToList() } });

    [Fact]
    public void ModelsAreNamedAfterTheirFilesUnlessThoseSayNothing()
    {
        // Underscores become spaces and the "_fbx" at the end of the stem is dropped.
        Assert.Equal("Oak Chair", ModelName("/downloads/Oak_Chair_fbx.fbx"));
        // An id or a generic stem says nothing: the layers' shared start names the model...
        Assert.Equal("Oak", ModelName("/x/6f9a-11b2-88cd-0e1f.rpc_temp.obj", "Oak_Bark", "Oak_Leaves"));
        // ...or else the folder above the format folders, unless that is one of the user's own.
        Assert.Equal("Garden Bench", ModelName("/models/Garden_Bench/fbx/model.fbx", "Wood"));
        // With Downloads above the file and a single layer, the file's own stem "scene" is kept.
        Assert.Equal("scene", ModelName("/home/Downloads/scene.glb", "Wood"));
    }
}
