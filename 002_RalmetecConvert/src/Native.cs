using System.Globalization;
using System.Numerics;

namespace Ralmetec.Convert;

/// <summary>
/// The clean-drawing plan of a converted model (native.json): its outline seen along each view
/// axis, and for each material layer whether it is an upright prism that an extrusion can stand
/// for. Everything is in the OBJ's units (feet, Z up).
/// </summary>
public static class Native
{
    // Grid cells along the longer side of a view when the outline is traced.
    private const int Cells = 256;

    public static NativePlan Analyze(string obj)
    {
        var (points, layers) = Read(obj);
        var plan = new NativePlan();
        var all = layers.SelectMany(l => l.Triangles).ToList();
        if (all.Count == 0) return plan;

        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var t in all)
            foreach (int i in t) { min = Vector3.Min(min, points[i]); max = Vector3.Max(max, points[i]); }
        plan.Min = Numbers(min);
        plan.Max = Numbers(max);

        foreach (char axis in "ZYX")
        {
            var loops = Outline(points, all, axis, At(axis, min));
            if (loops.Count == 0) continue;
            plan.Masks[axis.ToString()] = [.. loops.Select(Loop)];
            plan.Drawing[axis.ToString()] = [.. loops.Select(l => l.Append(l[0]).Select(Numbers).ToArray())];
        }

        foreach (var layer in layers.Where(l => l.Triangles.Count > 0))
        {
            var part = Part(points, layer);
            plan.Parts.Add(part);
            plan.Kinds[part.Kind] = plan.Kinds.GetValueOrDefault(part.Kind) + 1;
        }
        return plan;
    }

    private sealed class Layer(string name)
    {
        public readonly string Name = name;
        public readonly List<int[]> Triangles = [];
    }

    // The OBJ's points and its triangles grouped by usemtl, in the order the names first appear.
    private static (List<Vector3>, List<Layer>) Read(string obj)
    {
        var points = new List<Vector3>();
        var layers = new Dictionary<string, Layer>();
        var layer = new Layer("");
        var inv = CultureInfo.InvariantCulture;
        foreach (string line in File.ReadLines(obj))
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "v" && w.Length >= 4)
                points.Add(new Vector3(float.Parse(w[1], inv), float.Parse(w[2], inv), float.Parse(w[3], inv)));
            else if (w[0] == "usemtl")
            {
                string name = w.Length > 1 ? w[1] : "";
                if (!layers.TryGetValue(name, out layer)) layers[name] = layer = new Layer(name);
            }
            else if (w[0] == "f" && w.Length >= 4)
            {
                if (!layers.ContainsKey(layer.Name)) layers[layer.Name] = layer;
                // Negative indices count back from the last point; a polygon becomes a fan.
                int[] c = [.. w.Skip(1).Select(x => int.Parse(x.Split('/')[0], inv)).Select(i => i < 0 ? points.Count + i : i - 1)];
                if (c.Any(i => i < 0 || i >= points.Count)) continue;
                for (int k = 1; k + 1 < c.Length; k++) layer.Triangles.Add([c[0], c[k], c[k + 1]]);
            }
        }
        return (points, [.. layers.Values]);
    }

    // An upright prism when every face is horizontal or vertical and the horizontal ones lie only
    // at the layer's bottom and top: then one extrusion of its plan outline, up by its height.
    private static NativePart Part(List<Vector3> points, Layer layer)
    {
        var part = new NativePart { Layer = layer.Name, Kind = "mesh", Triangles = layer.Triangles.Count };
        float bottom = layer.Triangles.SelectMany(t => t).Min(i => points[i].Z);
        float top = layer.Triangles.SelectMany(t => t).Max(i => points[i].Z);
        float height = top - bottom, tolerance = Math.Max(1e-5f, 1e-4f * height);
        double area = 0;
        bool upright = true, levels = true, flat = false;
        foreach (var t in layer.Triangles)
        {
            Vector3 n = Vector3.Cross(points[t[1]] - points[t[0]], points[t[2]] - points[t[0]]);
            float length = n.Length();
            if (length == 0) continue;
            area += length / 2;
            float up = Math.Abs(n.Z) / length;
            if (up > 0.999f)
            {
                flat = true;
                levels &= t.All(i => Math.Abs(points[i].Z - bottom) <= tolerance) || t.All(i => Math.Abs(points[i].Z - top) <= tolerance);
            }
            else if (up > 0.001f) upright = false;
        }

        if (!upright) part.Note = "some faces are neither horizontal nor vertical";
        else if (!flat || height <= tolerance) part.Note = "no horizontal faces to take an outline from";
        else if (!levels) part.Note = "horizontal faces at more than two heights";
        else
        {
            var loops = Outline(points, layer.Triangles, 'Z', bottom);
            if (loops.Count > 0)
            {
                part.Kind = "prism";
                part.Solids.Add(new NativeSolid { Direction = [0, 0, 1], Depth = Math.Round(height, 6), Loops = [.. loops.Select(Loop)] });
                // The prism's own surface against the layer's: its two caps and its walls.
                double solid = 0;
                foreach (var l in loops)
                    for (int i = 0; i < l.Count; i++)
                    {
                        Vector3 a = l[i], b = l[(i + 1) % l.Count];
                        solid += (a.X * b.Y - b.X * a.Y) + Vector2.Distance(new(a.X, a.Y), new(b.X, b.Y)) * height;
                    }
                part.Fit = area > 0 ? Math.Round(Math.Min(solid, area) / Math.Max(solid, area), 3) : 0;
                return part;
            }
            part.Note = "the plan outline is empty";
        }
        return part;
    }

    // The in-plane axes of a view: plan (Z) uses X, Y; front (Y) uses X, Z; left (X) uses Y, Z.
    private static Vector2 Flat(Vector3 p, char axis) => axis switch { 'Z' => new(p.X, p.Y), 'Y' => new(p.X, p.Z), _ => new(p.Y, p.Z) };

    private static Vector3 Lift(Vector2 p, char axis, float depth) =>
        axis switch { 'Z' => new(p.X, p.Y, depth), 'Y' => new(p.X, depth, p.Y), _ => new(depth, p.X, p.Y) };

    private static float At(char axis, Vector3 p) => axis switch { 'Z' => p.Z, 'Y' => p.Y, _ => p.X };

    /// <summary>
    /// The boundary of the triangles seen along the axis: they are filled on a grid, the edges
    /// between filled and empty cells are chained into loops, the loops are simplified to straight
    /// runs and their corners snapped to the nearest model point. Outer loops run anticlockwise and
    /// holes clockwise. The points lie at <paramref name="depth"/> along the axis.
    /// </summary>
    private static List<List<Vector3>> Outline(List<Vector3> points, List<int[]> triangles, char axis, float depth)
    {
        var flat = new Dictionary<int, Vector2>();
        foreach (var t in triangles) foreach (int i in t) flat.TryAdd(i, Flat(points[i], axis));
        if (flat.Count == 0) return [];
        Vector2 lo = flat.Values.Aggregate(Vector2.Min), hi = flat.Values.Aggregate(Vector2.Max), size = hi - lo;
        float longest = Math.Max(size.X, size.Y);
        if (!(longest > 0) || !float.IsFinite(longest) || Math.Min(size.X, size.Y) < longest * 1e-6f) return [];

        // Each side gets whole cells, so the grid's edges are exactly the outline's bounds.
        int nu = Math.Max(1, (int)Math.Round(Cells * size.X / longest)), nv = Math.Max(1, (int)Math.Round(Cells * size.Y / longest));
        float cu = size.X / nu, cv = size.Y / nv;
        var filled = new bool[nu, nv];
        foreach (var t in triangles)
        {
            Vector2 a = flat[t[0]], b = flat[t[1]], c = flat[t[2]];
            float area = Cross(b - a, c - a);
            if (Math.Abs(area) <= longest * longest * 1e-12f) continue;
            int u0 = Cell(Math.Min(a.X, Math.Min(b.X, c.X)), lo.X, cu, nu), u1 = Cell(Math.Max(a.X, Math.Max(b.X, c.X)), lo.X, cu, nu);
            int v0 = Cell(Math.Min(a.Y, Math.Min(b.Y, c.Y)), lo.Y, cv, nv), v1 = Cell(Math.Max(a.Y, Math.Max(b.Y, c.Y)), lo.Y, cv, nv);
            float s = Math.Sign(area), e = -1e-4f * Math.Abs(area);
            for (int u = u0; u <= u1; u++)
                for (int v = v0; v <= v1; v++)
                {
                    if (filled[u, v]) continue;
                    var p = new Vector2(lo.X + (u + 0.5f) * cu, lo.Y + (v + 0.5f) * cv);
                    filled[u, v] = s * Cross(b - a, p - a) >= e && s * Cross(c - b, p - b) >= e && s * Cross(a - c, p - c) >= e;
                }
        }

        // Edges between a filled and an empty cell, directed so the filled cell is on the left.
        var next = new Dictionary<(int, int), List<(int, int)>>();
        void Edge((int, int) from, (int, int) to)
        {
            if (!next.TryGetValue(from, out var list)) next[from] = list = [];
            list.Add(to);
        }
        bool Full(int u, int v) => u >= 0 && v >= 0 && u < nu && v < nv && filled[u, v];
        for (int u = 0; u < nu; u++)
            for (int v = 0; v < nv; v++)
            {
                if (!filled[u, v]) continue;
                if (!Full(u, v - 1)) Edge((u, v), (u + 1, v));
                if (!Full(u + 1, v)) Edge((u + 1, v), (u + 1, v + 1));
                if (!Full(u, v + 1)) Edge((u + 1, v + 1), (u, v + 1));
                if (!Full(u - 1, v)) Edge((u, v + 1), (u, v));
            }

        var snap = flat.Values.Distinct().ToList();
        var loops = new List<List<Vector3>>();
        while (next.Count > 0)
        {
            var start = next.Keys.First();
            var chain = new List<(int U, int V)>();
            var at = start;
            do
            {
                chain.Add(at);
                var outgoing = next[at];
                var to = outgoing[^1];
                outgoing.RemoveAt(outgoing.Count - 1);
                if (outgoing.Count == 0) next.Remove(at);
                at = to;
            } while (at != start && next.ContainsKey(at));

            var corners = Simplify([.. chain.Select(g => new Vector2(lo.X + g.U * cu, lo.Y + g.V * cv))], 0.75f * Math.Max(cu, cv));
            corners = [.. corners.Select(p => Snap(p, snap, 1.5f * Math.Max(cu, cv)))];
            if (corners.Count >= 3) loops.Add([.. corners.Select(p => Lift(p, axis, depth))]);
        }
        return loops;
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private static int Cell(float x, float lo, float size, int count) => Math.Clamp((int)((x - lo) / size), 0, count - 1);

    // The closed chain reduced to the corners that stand off the straight runs by more than the
    // tolerance (Douglas-Peucker, split at the point farthest from the first).
    private static List<Vector2> Simplify(List<Vector2> loop, float tolerance)
    {
        if (loop.Count < 4) return loop;
        int far = 0;
        for (int i = 1; i < loop.Count; i++)
            if (Vector2.DistanceSquared(loop[i], loop[0]) > Vector2.DistanceSquared(loop[far], loop[0])) far = i;
        var keep = new bool[loop.Count];
        keep[0] = keep[far] = true;
        Mark(loop, 0, far, tolerance, keep);
        Mark(loop, far, loop.Count, tolerance, keep);
        return [.. loop.Where((_, i) => keep[i])];
    }

    private static void Mark(List<Vector2> loop, int from, int to, float tolerance, bool[] keep)
    {
        Vector2 a = loop[from], b = loop[to % loop.Count], d = b - a;
        float length = d.Length();
        int worst = -1;
        float most = tolerance;
        for (int i = from + 1; i < to; i++)
        {
            float off = length > 0 ? Math.Abs(Cross(d, loop[i] - a)) / length : Vector2.Distance(loop[i], a);
            if (off > most) { most = off; worst = i; }
        }
        if (worst < 0) return;
        keep[worst] = true;
        Mark(loop, from, worst, tolerance, keep);
        Mark(loop, worst, to, tolerance, keep);
    }

    private static Vector2 Snap(Vector2 p, List<Vector2> candidates, float reach)
    {
        Vector2 best = p;
        float nearest = reach * reach;
        foreach (var c in candidates)
        {
            float d = Vector2.DistanceSquared(c, p);
            if (d < nearest) { nearest = d; best = c; }
        }
        return best;
    }

    private static NativeLoop Loop(List<Vector3> corners) => new()
    {
        Curves = [.. corners.Select((p, i) => new NativeCurve { Kind = "line", Points = [Numbers(p), Numbers(corners[(i + 1) % corners.Count])] })],
    };

    private static double[] Numbers(Vector3 p) => [Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6)];
}

/// <summary>native.json, as the add-in reads it back.</summary>
public sealed class NativePlan
{
    public double[] Min { get; set; } = [0, 0, 0];
    public double[] Max { get; set; } = [0, 0, 0];
    /// <summary>How many parts are of each kind.</summary>
    public Dictionary<string, int> Kinds { get; set; } = [];
    /// <summary>Per view axis ("Z" plan, "Y" front, "X" left): the closed loops of the model's outline.</summary>
    public Dictionary<string, List<NativeLoop>> Masks { get; set; } = [];
    /// <summary>Per view axis: the polylines to draw in that view.</summary>
    public Dictionary<string, List<double[][]>> Drawing { get; set; } = [];
    public List<NativePart> Parts { get; set; } = [];
}

/// <summary>One material layer of the OBJ.</summary>
public sealed class NativePart
{
    public string Layer { get; set; }
    /// <summary>prism, or mesh when no extrusion stands for it.</summary>
    public string Kind { get; set; }
    public int Triangles { get; set; }
    /// <summary>The share of the layer's surface the solids account for.</summary>
    public double Fit { get; set; }
    /// <summary>Why the layer stays a mesh.</summary>
    public string Note { get; set; }
    public List<NativeSolid> Solids { get; set; } = [];
}

/// <summary>An extrusion of closed loops along a direction.</summary>
public sealed class NativeSolid
{
    public double[] Direction { get; set; }
    public double Depth { get; set; }
    public List<NativeLoop> Loops { get; set; } = [];
}

public sealed class NativeLoop
{
    public List<NativeCurve> Curves { get; set; } = [];
}

/// <summary>line: 2 points; arc: start, middle, end; spline: open; any other kind: closed.</summary>
public sealed class NativeCurve
{
    public string Kind { get; set; }
    public double[][] Points { get; set; }
}
