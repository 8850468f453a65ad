using System.Diagnostics;

namespace Ralmetec.MaxReader;

/// <summary>
/// Ralmetec.MaxReader &lt;scene.max&gt; &lt;out.obj&gt;: exit 0 when the OBJ and its MTL were
/// written; 3 when the scene holds no mesh the reader understands (no OBJ is written); any other
/// exit is a failure, its message on stderr. stdout is one line, the run's summary as JSON.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        var clock = Stopwatch.StartNew();
        var summary = new Summary();
        if (args.Length != 2)
        {
            summary.Error = "usage: Ralmetec.MaxReader <scene.max> <out.obj>";
            Console.Error.WriteLine(summary.Error);
            Console.WriteLine(summary.ToJson(clock.Elapsed.TotalSeconds));
            return 64;
        }
        try
        {
            byte[] file = File.ReadAllBytes(args[0]);
            if (!OleFile.IsMaxFile(file))
                throw new InvalidDataException($"{Path.GetFileName(args[0])} is not a 3ds Max scene: it is not an OLE2 compound file.");
            var meshes = Importer.Read(file, summary);
            if (meshes.Count == 0)
            {
                Console.WriteLine(summary.ToJson(clock.Elapsed.TotalSeconds));
                return 3;
            }
            ObjWriter.Write(args[1], meshes, summary);
            Console.WriteLine(summary.ToJson(clock.Elapsed.TotalSeconds));
            return 0;
        }
        catch (Exception e)
        {
            summary.Error = e.Message;
            Console.Error.WriteLine(e.Message);
            Console.WriteLine(summary.ToJson(clock.Elapsed.TotalSeconds));
            return 1;
        }
    }
}
