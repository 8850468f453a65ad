using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ralmetec.Revit.Import
{
    /// <summary>report.json as the converter writes it: the model it made and its layers.</summary>
    internal sealed class ConvertedModel
    {
        /// <summary>The file the model was converted from (pointed back at the user's file when
        /// the converter read an intermediate one).</summary>
        public string Input { get; set; }
        public string Format { get; set; }
        /// <summary>The feet-space, Z-up OBJ.</summary>
        public string Obj { get; set; }
        public double[] SizeInches { get; set; }
        public long Triangles { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>Whether the OBJ's UVs measure feet of surface.</summary>
        public bool UvFeet { get; set; }
        public List<ConvertedLayer> Materials { get; set; } = new List<ConvertedLayer>();

        public static ConvertedModel Load(string reportPath) =>
            JsonSerializer.Deserialize<ConvertedModel>(File.ReadAllText(reportPath))
            ?? throw new InvalidDataException("The converter's report is empty: " + reportPath);

        /// <summary>The report of an earlier conversion, when the source is one and it and its OBJ
        /// are still on this computer; else null.</summary>
        public static ConvertedModel Cached(string source)
        {
            if (!CacheFolders.IsReport(source) || !File.Exists(source)) return null;
            try
            {
                var model = Load(source);
                return model.Obj != null && File.Exists(model.Obj) ? model : null;
            }
            catch (System.Exception e) when (e is JsonException || e is IOException)
            {
                Log.Info("converted model unreadable: " + Log.Private(e));
                return null;
            }
        }
    }

    /// <summary>One material layer of a converted model.</summary>
    internal sealed class ConvertedLayer
    {
        public string Name { get; set; }
        /// <summary>The name the OBJ's usemtl gives the layer.</summary>
        public string ObjName { get; set; }
        public float[] Diffuse { get; set; }
        public float? Roughness { get; set; }
        /// <summary>The texture's file name beside the OBJ.</summary>
        public string Texture { get; set; }
        /// <summary>A cutout mask's file name beside the OBJ, when the layer brings one.</summary>
        public string Cutout { get; set; }
        public long Triangles { get; set; }
        public double? RepeatInchesU { get; set; }
        public double? RepeatInchesV { get; set; }
    }
}
