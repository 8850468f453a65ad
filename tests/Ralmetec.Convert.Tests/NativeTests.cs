using System.Text.Json;

namespace Ralmetec.Convert.Tests;

/// <summary>The clean-drawing plan of model.obj (feet, Z up).</summary>
public class NativeTests
{
    /// <summary>A closed prism: the outline (x, y pairs, anticlockwise) extruded from z0 to z1.</summary>
    private static string Prism(Files f, string name, double z0, double z1, params (double X, double Y)[] outline)
    {
        var lines = new List<string> { "usemtl Stone" };
        foreach (double z in new[] { z0, z1 })
            foreach (var (x, y) in outline) lines.Add(FormattableString.Invariant($"v {x} {y} {z}"));
        int n = outline.Length;
        // The caps as fans: an L's fan from its inner corner covers it exactly.
        for (int i = 1; i + 1 < n; i++) { lines.Add($"f 1 {i + 2} {i + 1}"); lines.Add($"f {n + 1} {n + i + 1} {n + i + 2}"); }
        for (int i = 0; i < n; i++)
        {
            int a = i + 1, b = (i + 1) % n + 1;
            lines.Add($"f {a} {b} {b + n} {a + n}");
        }
        return f.Write(name, string.Join("\n", lines));
    }

    private static (double, double)[] Corners(NativeLoop loop) =>
        [.. loop.Curves.Select(c => (c.Points[0][0], c.Points[0][1]))];

    [Fact]
    public void ABoxIsOnePrismAndARectangleSeenFromEverySide()
    {
        using var f = new Files();
        var plan = Native.Analyze(Prism(f, "box.obj", 0, 3, (0, 0), (4, 0), (4, 2), (0, 2)));

        var part = Assert.Single(plan.Parts);
        Assert.Equal(("Stone", "prism", 12), (part.Layer, part.Kind, part.Triangles));
        Assert.Equal(1, part.Fit);
        var solid = Assert.Single(part.Solids);
        Assert.Equal([0, 0, 1], solid.Direction);
        Assert.Equal(3, solid.Depth);
        Assert.Equal([(0, 0), (0, 2), (4, 0), (4, 2)], Corners(Assert.Single(solid.Loops)).Order());
        Assert.Equal(new() { ["prism"] = 1 }, plan.Kinds);
        Assert.Equal([0, 0, 0], plan.Min);
        Assert.Equal([4, 2, 3], plan.Max);

        foreach (var (axis, u, v) in new[] { ("Z", 0, 1), ("Y", 0, 2), ("X", 1, 2) })
        {
            var loop = Assert.Single(plan.Masks[axis]);
            Assert.Equal(4, loop.Curves.Count);
            Assert.All(loop.Curves, c => Assert.Equal("line", c.Kind));
            var corners = loop.Curves.Select(c => (c.Points[0][u], c.Points[0][v])).ToHashSet();
            Assert.Equal([(plan.Min[u], plan.Min[v]), (plan.Max[u], plan.Min[v]), (plan.Max[u], plan.Max[v]), (plan.Min[u], plan.Max[v])], corners);
            // The drawing is the same outline, closed.
            var line = Assert.Single(plan.Drawing[axis]);
            Assert.Equal(5, line.Length);
            Assert.Equal(line[0], line[^1]);
        }
    }

    [Fact]
    public void AnLShapedPrismKeepsItsLOutline()
    {
        using var f = new Files();
        var plan = Native.Analyze(Prism(f, "l.obj", 1, 2, (1, 1), (1, 3), (0, 3), (0, 0), (3, 0), (3, 1)));

        var solid = Assert.Single(Assert.Single(plan.Parts).Solids);
        Assert.Equal(1, solid.Depth);
        var corners = Corners(Assert.Single(solid.Loops));
        Assert.Equal(6, corners.Length);
        Assert.Equal([(0, 0), (0, 3), (1, 1), (1, 3), (3, 0), (3, 1)], corners.Order());
        Assert.All(solid.Loops[0].Curves, c => Assert.Equal(1, c.Points[0][2]));
    }

    [Fact]
    public void SlopedOrSteppedLayersStayMeshes()
    {
        using var f = new Files();
        var lines = new List<string> { "usemtl Ball" };
        // An octahedron: every face is sloped.
        lines.AddRange(["v 1 0 0", "v -1 0 0", "v 0 1 0", "v 0 -1 0", "v 0 0 1", "v 0 0 -1"]);
        foreach (var (a, b) in new[] { (1, 3), (3, 2), (2, 4), (4, 1) }) { lines.Add($"f {a} {b} 5"); lines.Add($"f {b} {a} 6"); }
        var ball = Assert.Single(Native.Analyze(f.Write("ball.obj", string.Join("\n", lines))).Parts);
        Assert.Equal(("mesh", 0.0), (ball.Kind, ball.Fit));
        Assert.Empty(ball.Solids);
        Assert.Equal("some faces are neither horizontal nor vertical", ball.Note);

        // A floor plate at 0 and a shelf at 1 on a layer reaching 2: upright, but not one prism.
        string steps = f.Write("steps.obj", "usemtl Steps\nv 0 0 0\nv 1 0 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 0 1 1\nv 0 0 2\nv 1 0 2\nf 1 2 3\nf 4 5 6\nf 4 5 8 7\n");
        Assert.Equal("horizontal faces at more than two heights", Native.Analyze(steps).Parts[0].Note);
    }

    [Fact]
    public void EmptyOrFlatModelsGiveAnEmptyPlan()
    {
        using var f = new Files();
        var empty = Native.Analyze(f.Write("empty.obj", "mtllib model.mtl\n"));
        Assert.Empty(empty.Parts);
        Assert.Empty(empty.Masks);

        var line = Native.Analyze(f.Write("line.obj", "v 0 0 0\nv 1 0 0\nv 2 0 0\nf 1 2 3\n"));
        Assert.Empty(line.Masks);
        Assert.Equal("mesh", Assert.Single(line.Parts).Kind);
    }

    [Fact]
    public void ThePlanIsWrittenUnderTheNamesTheAddInReads()
    {
        using var f = new Files();
        var plan = Native.Analyze(Prism(f, "box.obj", 0, 1, (0, 0), (1, 0), (1, 1), (0, 1)));
        var json = JsonDocument.Parse(JsonSerializer.Serialize(plan, ReportJson.Compact)).RootElement;

        Assert.Equal(["Min", "Max", "Kinds", "Masks", "Drawing", "Parts"], json.EnumerateObject().Select(p => p.Name));
        var part = json.GetProperty("Parts")[0];
        Assert.Equal(["Layer", "Kind", "Triangles", "Fit", "Note", "Solids"], part.EnumerateObject().Select(p => p.Name));
        var solid = part.GetProperty("Solids")[0];
        Assert.Equal(["Direction", "Depth", "Loops"], solid.EnumerateObject().Select(p => p.Name));
        var curve = solid.GetProperty("Loops")[0].GetProperty("Curves")[0];
        Assert.Equal(["Kind", "Points"], curve.EnumerateObject().Select(p => p.Name));
        Assert.Equal(3, json.GetProperty("Drawing").GetProperty("Z")[0][0].GetArrayLength());
    }
}
