using System.Text;

namespace Ralmetec.Convert.Tests;

/// <summary>A fresh folder per test, and the small files the tests write into it.</summary>
public sealed class Files : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("ralmetec-").FullName;

    // A 1 x 1 red PNG.
    public static readonly byte[] Png = System.Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    public string Write(string relative, byte[] bytes)
    {
        string path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Out => Path.Combine(Dir, "out");

    /// <summary>A 1000 x 2000 x 500 box in millimetres, Y up, with one material per side pair.</summary>
    public string Box(string mtl)
    {
        Write("model.mtl", mtl);
        return Write("model.obj", """
            mtllib model.mtl
            v 0 0 0
            v 1000 0 0
            v 1000 0 500
            v 0 0 500
            v 0 2000 0
            v 1000 2000 0
            v 1000 2000 500
            v 0 2000 500
            vt 0 0
            vt 1 0
            vt 1 1
            vt 0 1
            usemtl Brick
            f 1/1 2/2 3/3 4/4
            f 8/1 7/2 6/3 5/4
            usemtl Glass
            f 1/1 5/2 6/3 2/4
            f 2/1 6/2 7/3 3/4
            f 3/1 7/2 8/3 4/4
            f 4/1 8/2 5/3 1/4
            """);
    }

    public ConvertReport Run(string input, string searchRoot = null, long max = Budget.DefaultLimit) =>
        Converter.Run(new ConvertOptions { Input = input, OutputDir = Out, Unit = "auto", Up = "auto", SearchRoot = searchRoot, MaxTriangles = max });

    public string Output(string name) => File.ReadAllText(Path.Combine(Out, name));

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
