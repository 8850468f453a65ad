namespace Ralmetec.Convert.Tests;

/// <summary>The rules the conversion jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void UnitsComeFromTheFileWhenPlausibleElseFromTheSize()
    {
        var fbx = new Dictionary<string, string> { ["UnitScaleFactor"] = "1" };
        Assert.Equal("cm", Units.Decide("fbx", fbx, "auto", 300).Chosen);

        // 10,000 cm is 328 ft: the declared unit is dropped and the size decides.
        var implausible = Units.Decide("fbx", fbx, "auto", 10000);
        Assert.Equal("cm", implausible.Declared);
        Assert.Equal("mm", implausible.Chosen);
        Assert.StartsWith("declared cm gives an implausible size; inferred from size", implausible.Reason);

        Assert.Equal("m", Units.Decide("obj", [], "auto", 2).Chosen);
        Assert.Equal("in", Units.Decide("obj", new() { ["Source.Unit"] = "in" }, "auto", 40).Chosen);
        Assert.Equal("ft", Units.Decide("glb", [], "FT", 2).Chosen);
    }

    [Fact]
    public void TheBudgetCountsEveryPlacementOfAGltfMeshBeforeAssimpReadsIt()
    {
        using var f = new Files();
        string glb = f.Write("many.glb", ConvertJobTests.Glb(placements: 3));

        Gltf.Check(glb, 3);
        var refused = Assert.Throws<ConvertFailure>(() => f.Run(glb, max: 2));
        Assert.Contains("it has 3 triangles, and the limit is 2", refused.Message);
        Assert.False(File.Exists(Path.Combine(f.Out, "model.obj")));
    }

    [Fact]
    public void TexturePathsFromOtherMachinesComeDownToTheirFileName()
    {
        Assert.Equal("wood.png", TexturePaths.FileName(@"D:\jobs\maps\wood.png"));
        Assert.Equal("wood.png", TexturePaths.FileName("maps/wood.png/"));
        Assert.Null(TexturePaths.FileName("   "));
        Assert.Null(TexturePaths.Inside(@"\\server\share\wood.png", "/tmp", ["/tmp"]));
        Assert.Null(TexturePaths.Inside("USD.dll:2023 wood.png", "/tmp", ["/tmp"]));
    }

    [Fact]
    public void TextureSearchesTakeTheNearestFileAndTheRightRole()
    {
        using var f = new Files();
        string near = f.Write("a/wood.png", Files.Png);
        f.Write("a/b/c/wood.png", Files.Png);
        Assert.Equal(near, TexturePaths.Find(f.Dir, "WOOD.png", 8));
        Assert.Null(TexturePaths.Find(f.Dir, "wood.txt", 8));

        f.Write("set/oak_preview_color.png", Files.Png);
        string color = f.Write("set/oak_color.png", Files.Png);
        string normal = f.Write("set/oak_nrm.png", Files.Png);
        string dir = Path.Combine(f.Dir, "set");
        Assert.Equal(color, TexturePaths.TextureSet(dir, false, ["Oak"]));
        Assert.Equal(normal, TexturePaths.TextureSet(dir, true, ["Oak"]));
        Assert.Null(TexturePaths.TextureSet(dir, false, ["ok"]));
    }

    [Fact]
    public void NamesStayUniqueInTheMtlAndBesideTheObj()
    {
        using var f = new Files();
        f.Write("one/wood.png", Files.Png);
        f.Write("two/wood.png", Files.Png);
        f.Write("model.mtl", "newmtl Wood Floor\nmap_Kd one/wood.png\nnewmtl wood_floor\nmap_Kd two/wood.png\n");
        string obj = f.Write("model.obj", "mtllib model.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nusemtl Wood Floor\nf 1 2 3\nusemtl wood_floor\nf 1 3 2\n");

        var report = f.Run(obj);

        Assert.Equal(["Wood_Floor", "wood_floor_2"], report.Materials.Select(m => m.ObjName));
        Assert.Equal(["wood.png", "wood_2.png"], report.Materials.Select(m => m.Texture));
    }
}
