using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// native.json, the converter's clean-drawing plan of a model, in the OBJ's units (feet, Z up):
    /// the outline seen along each view axis ("Z" plan, "Y" front, "X" left) and a part per layer.
    /// </summary>
    internal sealed class NativePlan
    {
        public double[] Min { get; set; }
        public double[] Max { get; set; }
        /// <summary>How many parts are of each kind.</summary>
        public Dictionary<string, int> Kinds { get; set; } = new Dictionary<string, int>();
        /// <summary>Per view axis: the closed loops of the model's outline.</summary>
        public Dictionary<string, List<NativeLoop>> Masks { get; set; }
        /// <summary>Per view axis: the polylines to draw in that view.</summary>
        public Dictionary<string, List<double[][]>> Drawing { get; set; }
        public List<NativePart> Parts { get; set; } = new List<NativePart>();

        /// <summary>The plan written next to the OBJ, or null when there is none.</summary>
        public static NativePlan Beside(string obj)
        {
            string file = obj == null ? null : Path.Combine(Path.GetDirectoryName(obj), "native.json");
            if (file == null || !File.Exists(file)) return null;
            try
            {
                var plan = JsonSerializer.Deserialize<NativePlan>(File.ReadAllText(file));
                if (plan != null) plan.Parts ??= new List<NativePart>();
                return plan;
            }
            catch (JsonException e)
            {
                Log.Info("native plan unreadable: " + Log.Private(e));
                return null;
            }
        }
    }

    /// <summary>One material layer: an extrusion for each solid, or a mesh when it has none.</summary>
    internal sealed class NativePart
    {
        public string Layer { get; set; }
        public string Kind { get; set; }
        public int Triangles { get; set; }
        /// <summary>The share of the layer's surface the solids account for.</summary>
        public double Fit { get; set; }
        public string Note { get; set; }
        public List<NativeSolid> Solids { get; set; } = new List<NativeSolid>();
    }

    /// <summary>Closed loops extruded along a direction by a depth.</summary>
    internal sealed class NativeSolid
    {
        public double[] Direction { get; set; }
        public double Depth { get; set; }
        public List<NativeLoop> Loops { get; set; } = new List<NativeLoop>();
    }

    internal sealed class NativeLoop
    {
        public List<NativeCurve> Curves { get; set; } = new List<NativeCurve>();
    }

    /// <summary>"line": 2 points; "arc": start, middle, end; "spline": open; any other: closed.</summary>
    internal sealed class NativeCurve
    {
        public string Kind { get; set; }
        public double[][] Points { get; set; }
    }
}
