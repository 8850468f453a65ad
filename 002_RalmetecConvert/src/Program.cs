/*
 * Runs one conversion from the command line. Parse turns the arguments into options, or null when
 * they are wrong, which exits 64. Otherwise Converter.Run does the work, its report is written as
 * indented JSON to report.json in the output folder, and a one-line summary is printed. A
 * ConvertFailure or InvalidDataException exits 2 and anything else exits 1, each with its message
 * on stderr.
 */
using System.Text.Json;

namespace Ralmetec.Convert;

/// <summary>
/// Ralmetec.Convert &lt;input&gt; &lt;outputDir&gt; [--search-root DIR] [--up auto|y|z] [--unit auto|mm|cm|m|in|ft] [--max-triangles N]
/// Exit 0: converted; 2: refused, with the user's message on stderr; 1: any other error; 64: wrong arguments.
/// </summary>
public static class Program
{
    private const string Usage = "usage: Ralmetec.Convert <input> <outputDir> [--search-root DIR] [--up auto|y|z] [--unit auto|mm|cm|m|in|ft] [--max-triangles N]";

    public static int Main(string[] args)
    {
        ConvertOptions options = Parse(args);
        if (options == null)
        {
            Console.Error.WriteLine(Usage);
            return 64;
        }

        try
        {
            ConvertReport report = Converter.Run(options);
            File.WriteAllText(Path.Combine(options.OutputDir, "report.json"), JsonSerializer.Serialize(report, ReportJson.Options));
            Console.WriteLine($"{report.Format} -> {report.Obj}: {report.Triangles} triangles, {report.Materials.Count} materials, "
                + $"{report.Units.Chosen}, {report.Axis}, {report.Warnings.Count} warnings, {report.Seconds}s");
            return 0;
        }
        // A refusal, or a model too large for memory, is already written for the user.
        catch (Exception e) when (e is ConvertFailure or InvalidDataException)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static ConvertOptions Parse(string[] args)
    {
        var positional = new List<string>();
        string searchRoot = null, up = "auto", unit = "auto";
        long maxTriangles = Budget.DefaultLimit;
        for (int i = 0; i < args.Length; i++)
        {
            // An argument without a leading -- is positional wherever it stands. A flag always
            // takes the next argument as its value, so a flag at the very end makes the whole
            // parse fail.
            if (!args[i].StartsWith("--")) { positional.Add(args[i]); continue; }
            if (i + 1 >= args.Length) return null;
            string value = args[++i];
            // i has already moved onto the value, so args[i - 1] is the flag itself.
            switch (args[i - 1])
            {
                case "--search-root": searchRoot = value; break;
                case "--up": up = value; break;
                case "--unit": unit = value; break;
                // A count that does not parse, or is 0 or less, falls through to default and fails
                // the parse, so --max-triangles 0 exits 64.
                case "--max-triangles" when long.TryParse(value, out maxTriangles) && maxTriangles > 0: break;
                default: return null;
            }
        }
        if (positional.Count != 2) return null;
        // Path.Combine keeps an absolute input as given and resolves a relative one against the
        // current directory; OutputDir is kept as typed.
        return new ConvertOptions { Input = Path.Combine(Environment.CurrentDirectory, positional[0]), OutputDir = positional[1], SearchRoot = searchRoot, Up = up, Unit = unit, MaxTriangles = maxTriangles };
    }
}
