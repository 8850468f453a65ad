/*
 * Tests the reader's library calls directly rather than its command line: Importer.Read on
 * in-memory MaxFile bytes, ImportedScene.Evaluated for an object's world matrix, Multi.Resolve for
 * material ids, ObjWriter for face order and MetaDict.Parse for the metadata stream. The scenes
 * come from ReaderJobTests' builders, so the meshes and materials match the ones the command-line
 * tests use.
 */
using static Ralmetec.MaxReader.Tests.MaxFile;

namespace Ralmetec.MaxReader.Tests;

/// <summary>The rules the reader's jobs rest on: transforms, Multi/Sub ids, metadata.</summary>
[Collection("console")]
public class ReaderRuleTests
{
    /// <summary>
    /// A new Summary is made for each read and then thrown away; only the objects are checked.
    /// </summary>
    private static List<SceneObject> Read(MaxFile max) => Importer.Read(max.Bytes(), new Summary());

    /// <summary>
    /// Multiplies (x, y, z, 1) by the top three rows of the matrix and rounds to 6 places, so
    /// results built from Math.Sqrt(0.5) compare equal to whole numbers.
    /// </summary>
    private static double[] Point(Mat4 m, double x, double y, double z) =>
        [.. Enumerable.Range(0, 3).Select(r => Math.Round(m[r, 0] * x + m[r, 1] * y + m[r, 2] * z + m[r, 3], 6))];

    [Fact]
    public void KeyedControllersAndQuaternionsPlaceTheObject()
    {
        var max = new MaxFile();
        // A Bezier position and a TCB rotation keep their values in the controller; the quaternion
        // is stored in reverse: 90 degrees about z is (z, y, x, w) = (0.7071, 0, 0, 0.7071).
        int pos = max.Add(0x442312, 0x900B, Data(0x2503, F32(1, 2, 3)));
        int rot = max.Add(0x442313, 0x900C, Data(0x2504, F32(Math.Sqrt(0.5), 0, 0, Math.Sqrt(0.5))));
        // The transform refers to the position and the rotation, with -1 in the third slot.
        int prs = max.Add(0x2005, 0x9008, Refs(pos, rot, -1));
        max.Node("Wall", ReaderJobTests.EditableMesh(max), prs: prs);
        var obj = Assert.Single(Read(max));

        // The origin lands on the position (1, 2, 3).
        Assert.Equal([1.0, 2, 3], Point(ImportedScene.Evaluated(obj), 0, 0, 0));
        // The unit x point turns 90 degrees about z to (0, 1, 0) and is then moved by the position
        // to (1, 3, 3).
        Assert.Equal([1.0, 3, 3], Point(ImportedScene.Evaluated(obj), 1, 0, 0));
    }

    [Fact]
    public void AMirroringTransformTurnsTheFacesAround()
    {
        var max = new MaxFile();
        max.Node("Wall", ReaderJobTests.EditableMesh(max), prs: max.Prs([0, 0, 0], [0, 0, 0], [-1, 1, 1]));
        var obj = Assert.Single(Read(max));
        // A scale of -1 on x makes the 3 by 3 part of the matrix flip handedness, so its
        // determinant is negative.
        Assert.True(ImportedScene.Evaluated(obj).Det3() < 0);

        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "m.obj");
        ObjWriter.Write(path, [obj], new Summary());
        // The first triangle is written as 3 2 1 instead of 1 2 3, so its facing survives the
        // mirror.
        Assert.Contains("f 3/3/3 2/2/2 1/1/1", File.ReadAllText(path));
    }

    [Fact]
    public void MultiSubIdsMissingFromTheListWrapAndNestedListsGetTheSameId()
    {
        var max = new MaxFile();
        int brick = ReaderJobTests.Standard(max, "Brick", [1, 0, 0], 1);
        int inner = ReaderJobTests.Multi(max, "Inner", ReaderJobTests.Standard(max, "Tile", [0, 1, 0], 1), ReaderJobTests.Standard(max, "Moss", [0, 0, 1], 1));
        max.Node("Wall", ReaderJobTests.EditableMesh(max), mat: ReaderJobTests.Multi(max, "Walls", brick, inner));
        // With the ids [5, 7], Brick holds id 5 and the nested list Inner holds id 7.
        var multi = Assert.Single(Read(max)).Multi;

        Assert.Equal("Brick", multi.Resolve(5).Name);
        // 7 is the nested list's slot, which looks 7 up in its own ids [5, 7].
        Assert.Equal("Moss", multi.Resolve(7).Name);
        // 13 is no id; 13 % (7 + 1) = 5 is.
        Assert.Equal("Brick", multi.Resolve(13).Name);
        // 9 % 8 = 1 is no id either: a grey placeholder named after the list.
        var missing = multi.Resolve(9);
        // Id 9 gives a placeholder named Walls_10 whose first colour channel is 0.8.
        Assert.Equal(("Walls_10", 0.8), (missing.Name, missing.BaseColor[0]));
        // The same placeholder object comes back for a repeated id, so each missing id gets one
        // material.
        Assert.Same(missing, multi.Resolve(9));
    }

    /// <summary>
    /// An asset record is the 16-byte id, then for each title its length as a U32, its text and two
    /// zero bytes.
    /// </summary>
    private static byte[] Asset(byte[] id, params string[] titles) =>
        [.. id, .. titles.SelectMany(t => (byte[])[.. U32(t.Length), .. Text(t), 0, 0])];

    [Fact]
    public void TheMetadataKeepsAssetsInOrderAndWhatWasReadBeforeDamage()
    {
        byte[] a = [1, 0, 0, 0, .. new byte[12]], b = [2, 0, 0, 0, .. new byte[12]];
        // Asset a appears twice. Its later record replaces the earlier one, while Order keeps the
        // place of its first appearance, and the four trailing 9 bytes are too short to form
        // another record.
        var meta = MetaDict.Parse([.. Asset(a, "Bitmap", @"C:\now\oak.png", @"C:\then\oak.png"), .. Asset(b, "Bitmap", "pine.jpg"), .. Asset(a, "Bitmap", "elm.png"), 9, 9, 9, 9]);

        Assert.Equal([1u, 2u], meta.Order);
        Assert.Equal([(7L, (object)"elm.png")], meta.Map[1].Select(e => ((long)e.Value, e.Shape)));
        Assert.Equal("pine.jpg", meta.Map[2][0].Shape);

        // After pine's record, a's id claims a 200-character title but only two bytes follow, so
        // the parse keeps only what it read before.
        var damaged = MetaDict.Parse([.. Asset(b, "Bitmap", "pine.jpg"), .. a, 200, 0, 0, 0, 66, 0]);
        Assert.Equal([2u], damaged.Order);
    }

    [Fact]
    public void ABitmapNamedByItsAssetIdTakesItsFileNameFromTheMetadata()
    {
        var max = new MaxFile();
        byte[] id = [0x57, 0x8E, 0x94, 0x94, .. Enumerable.Range(0, 12).Select(i => (byte)i)];
        max.Metadata = [.. Asset(id, "Bitmap", @"C:\Users\me\maps\bark.jpg", @"D:\old\bark.jpg")];
        // The bitmap names its file by the 16-byte asset id instead of a path, and the metadata
        // set on the line before supplies the path.
        int block = max.Add(0x82, 0x82, Box(0x3, Box(0x1260, Data(0x2, id))));
        int maps = max.Add(0x1200, 0x1080, Keyed((3, max.Add(0x240, 0xC10, Refs(-1, block)))));
        int mat = max.Add(0x2, 0xC00, Refs(-1, maps), Box(0x4000, Data(0x4001, Text("Bark"))));
        max.Node("Trunk", ReaderJobTests.EditableMesh(max), mat: mat);

        var obj = Assert.Single(Read(max));

        // Only the file name of the first path listed for the asset is kept.
        Assert.Equal("bark.jpg", obj.Slots.Single().MapKd);
    }
}
