namespace Ralmetec.Convert.Tests;

/// <summary>What the program answers when it will not convert, as the add-in's runner reads it.</summary>
[Collection("console")]
public class RefusalTests
{
    private static (int Code, string Error) Main(params string[] args)
    {
        var error = new StringWriter();
        var was = Console.Error;
        Console.SetError(error);
        try { return (Program.Main(args), error.ToString().Trim()); }
        finally { Console.SetError(was); }
    }

    [Fact]
    public void AFileThatIsNoModelOrAnEmptyInputIsRefusedWithTheUsersMessage()
    {
        using var f = new Files();
        var (code, error) = Main(f.Write("notes.obj", "this is not a model\u0000\u0001"), f.Out);
        Assert.Equal(2, code);
        Assert.StartsWith("This file could not be read as a 3D model", error);
        Assert.Equal((2, error), Main("", f.Out));
    }

    [Fact]
    public void AModelOverTheTriangleBudgetIsRefusedAndSaysHowLarge()
    {
        using var f = new Files();
        var (code, error) = Main(f.Box(""), f.Out, "--max-triangles", "10");
        Assert.Equal(2, code);
        Assert.Equal("This model is too large to import: it has 12 triangles, and the limit is 10. Reduce it and try again.", error);
        Assert.False(File.Exists(Path.Combine(f.Out, "report.json")));
    }

    [Fact]
    public void AnUnknownUnitIsRefused()
    {
        using var f = new Files();
        var (code, error) = Main(f.Box(""), f.Out, "--unit", "yd");
        Assert.Equal(2, code);
        Assert.Contains("The unit yd is not one the converter knows", error);
    }

    [Fact]
    public void WrongArgumentsPrintTheUsage()
    {
        Assert.Equal(64, Main("only-one").Code);
        Assert.Equal(64, Main("a", "b", "--max-triangles", "many").Code);
        Assert.StartsWith("usage:", Main("a", "b", "--color", "red").Error);
    }

    [Fact]
    public void ASuccessfulRunWritesTheReportAndExitsZero()
    {
        using var f = new Files();
        var (code, _) = Main(f.Box(""), f.Out, "--up", "z");
        Assert.Equal(0, code);
        var report = System.Text.Json.JsonDocument.Parse(f.Output("report.json")).RootElement;
        Assert.Equal("forced Z-up -> Revit Z-up", report.GetProperty("Axis").GetString());
        Assert.Equal(2, report.GetProperty("Materials").GetArrayLength());
    }
}
