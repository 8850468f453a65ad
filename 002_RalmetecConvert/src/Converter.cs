/*
 * Converts a 3D model file into a feet-scaled, Z-up OBJ with a matching MTL and copied textures,
 * and returns a ConvertReport of what was read and changed. Run drives the sequence: optional
 * pre-conversion to an intermediate OBJ, Assimp import, a triangle-budget check on the unprocessed
 * scene, post processing, then bounds, axis choice, unit choice, materials, OBJ and MTL output,
 * and a native analysis of the written OBJ. ReadMaterials builds one MaterialInfo per Assimp
 * material in scene order, so WriteObj can index them by each mesh's material index. WriteObj
 * first fills their UV samples to derive repeat rates, then writes geometry scaled by those rates.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Silk.NET.Assimp;

namespace Ralmetec.Convert;

// Imports with Assimp, writes feet-space OBJ + MTL + a copy of every texture,
// and reports what the import *changed* (size, up axis, repeat rate).
public static partial class Converter
{
    /// <summary>
    /// Mask tested against a mesh's MPrimitiveTypes; after the SortByPrimitiveType step a mesh
    /// holds one primitive kind, so meshes of points or lines are skipped wherever this is checked.
    /// </summary>
    private const uint TrianglePrimitive = (uint)PrimitiveType.Triangle;

    // What the caller gets when the input is not a model. A file too large to
    // import is the only exception: that one is handled where it is caught.
    private const string Unreadable = "This file could not be read as a 3D model; it may be damaged, or saved in a form the importer does not support.";

    /// <summary>
    /// State shared by ReadMaterials and WriteObj: Report feeds the final report and the MTL, while
    /// the sample lists are filled by SampleRepeat and later sorted to give medians and quartiles.
    /// </summary>
    private sealed class MaterialInfo
    {
        public MaterialReport Report = new();
        // One entry per sampled triangle.
        public readonly List<float> FeetPerU = [];
        /// <summary>
        /// SampleRepeat adds to both lists or to neither, so they always have the same count.
        /// </summary>
        public readonly List<float> FeetPerV = [];
    }

    /// <summary>
    /// Throws ConvertFailure for unreadable input, InvalidDataException when Assimp runs out of
    /// memory, and the Budget.TooLarge exception when the placed triangle count exceeds the limit.
    /// </summary>
    public static unsafe ConvertReport Run(ConvertOptions o)
    {
        var clock = Stopwatch.StartNew();
        // Set before any reader runs, so the budget is in force for the pre-conversion step as
        // well.
        Budget.Limit = o.MaxTriangles;
        // Format is the lowercased extension of the original input, e.g. "Chair.FBX" gives "fbx";
        // it is kept even after the input is swapped for an intermediate OBJ, so axis and unit
        // decisions still see the original format.
        var report = new ConvertReport { Input = o.Input, Format = Path.GetExtension(o.Input).TrimStart('.').ToLowerInvariant() };
        Directory.CreateDirectory(o.OutputDir);

        // Formats Assimp cannot import are first turned into an OBJ. Done
        // before the Assimp import so it works whether or not the native
        // library loads.
        SourceModel source = Sources.Read(o.Input, Path.Combine(o.OutputDir, "source"), o.MaxTriangles);
        if (source != null)
        {
            // The remaining steps read the intermediate OBJ, while SearchRoot falls back to the
            // original file's folder so textures beside the original can still be found.
            o = new ConvertOptions
            {
                Input = source.Obj,
                OutputDir = o.OutputDir,
                Unit = o.Unit,
                // Assimp infers nothing about these files' axes.
                Up = o.Up.Equals("auto", StringComparison.OrdinalIgnoreCase) ? source.Up : o.Up,
                SearchRoot = o.SearchRoot ?? Path.GetDirectoryName(report.Input),
                MaxTriangles = o.MaxTriangles,
            };
            report.Warnings.AddRange(source.Warnings);
        }

        var assimp = Assimp.GetApi();
        uint flags =
            (uint)(PostProcessSteps.JoinIdenticalVertices |
            PostProcessSteps.Triangulate |
            PostProcessSteps.GenerateSmoothNormals |
            PostProcessSteps.PreTransformVertices |
            PostProcessSteps.ValidateDataStructure |
            PostProcessSteps.SortByPrimitiveType);

        Gltf.Check(o.Input, o.MaxTriangles);
        var scene = assimp.ImportFile(o.Input, 1024);

        // Assimp declines a file it could not use. On large files that usually
        // means the scene did not fit its memory, which the engine names.
        if (scene == null)
        {
            string why = assimp.GetErrorStringS();
            var inner = new InvalidOperationException("assimp could not read the file: " + why);
            // Only a message containing "bad_alloc" is reported as too large; any other failure
            // becomes the generic Unreadable message with Assimp's text kept on the inner
            // exception.
            if (why != null && why.Contains("bad_alloc", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This model is too large to import. Reduce it and try again.", inner);
            throw new ConvertFailure(Unreadable, inner);
        }

        // The size is known once the file is read, before post processing and
        // before the OBJ exists. Refusing here is what makes the budget bound
        // every output rather than only the final text file.
        long placed = PlacedTriangles(scene);
        if (placed > o.MaxTriangles)
        {
            assimp.ReleaseImport(scene);
            throw Budget.TooLarge(placed, false);
        }

        // Triangulate guarantees the three-index faces WriteObj expects, and PreTransformVertices
        // bakes node transforms into the vertices, so later steps read meshes directly without
        // walking nodes.
        scene = assimp.ApplyPostProcessing(scene, flags);
        if (scene == null)
            throw new ConvertFailure(Unreadable, new InvalidOperationException("assimp post processing failed: " + assimp.GetErrorStringS()));

        try
        {
            // Entries for pre-converted inputs are added on top of the scene's own metadata, so
            // Units.Decide can see which reader produced the OBJ.
            report.Metadata = ReadMetadata(scene->MMetaData);
            if (source != null)
            {
                report.Metadata["Source.Reader"] = source.Reader;
                report.Metadata["Source.Unit"] = source.Unit;
            }
            (Vector3 min, Vector3 max) = RawBounds(scene);
            Vector3 size = max - min;
            // RawSize stays in the file's own units and axes, before any rotation or scaling,
            // rounded to three decimals.
            report.RawSize = [Round(size.X), Round(size.Y), Round(size.Z)];

            (Vector3 ex, Vector3 ey, Vector3 ez, string axis) = Axes(report, o.Up);
            report.Axis = axis;
            // Units receives the largest raw extent, e.g. a size of (2, 0.5, 10) passes 10.
            report.Units = Units.Decide(report.Format, report.Metadata, o.Unit, Math.Max(size.X, Math.Max(size.Y, size.Z)));

            var materials = ReadMaterials(scene, o, report);
            WriteObj(scene, materials, ex, ey, ez, (float)report.Units.FeetPerUnit, o, report);
            // The MTL lists every material, while the report below keeps only those that received
            // at least one triangle in WriteObj.
            WriteMtl(materials, Path.Combine(o.OutputDir, "model.mtl"));

            report.Materials = [.. materials.Where(m => m.Report.Triangles > 0).Select(m => m.Report)];

            // Classify what a native rebuild would do. A failure here never
            // loses the geometry: the model has been written above.
            try
            {
                // Analyze reads the OBJ path that WriteObj stored on the report, so it must run
                // after the model is written.
                var native = Native.Analyze(report.Obj);
                File.WriteAllText(Path.Combine(o.OutputDir, "native.json"), JsonSerializer.Serialize(native, ReportJson.Compact));
                report.Native = native.Kinds;
            }
            catch (Exception exception)
            {
                report.Warnings.Add("native rebuild plan failed: " + exception.Message);
            }
        }
        finally
        {
            assimp.ReleaseImport(scene);
        }

        report.Seconds = Math.Round(clock.Elapsed.TotalSeconds, 2);
        return report;
    }

    // Triangles the model will have, counted the way the OBJ will count them.
    //
    // A file may draw one mesh in many places; a mesh's triangle count is
    // counted once per place rather than once per mesh.
    private static unsafe long PlacedTriangles(Scene* scene)
    {
        // Caches each mesh's triangle count, with -1 meaning not yet counted; seen stops a node
        // reached twice from being counted again. Example: a mesh of one quad (4 indices, 2
        // triangles) placed in three nodes adds 6.
        var count = new long[(int)scene->MNumMeshes];
        Array.Fill(count, -1L);
        var seen = new HashSet<nint>();
        var stack = new Stack<nint>();
        stack.Push((nint)scene->MRootNode);
        long total = 0;

        while (stack.Count > 0)
        {
            Node* node = (Node*)stack.Pop();
            if (node == null || !seen.Add((nint)node))
                continue;

            for (int i = 0; i < node->MNumMeshes; i++)
            {
                uint index = node->MMeshes[i];
                // A node's mesh index past the scene's mesh count is ignored rather than read.
                if (index >= scene->MNumMeshes)
                    continue;

                if (count[index] < 0)
                {
                    var mesh = scene->MMeshes[index];
                    long faces = 0;
                    for (int f = 0; f < (int)mesh->MNumFaces; f++)
                        if (mesh->MFaces[f].MNumIndices >= 3)
                            faces += mesh->MFaces[f].MNumIndices - 2;
                    count[index] = faces;
                }
                total = Budget.Sum(total, count[index]);
            }

            for (int child = 0; child < node->MNumChildren; child++)
                stack.Push((nint)node->MChildren[child]);
        }

        return total;
    }

    // Raw vertex bounds over triangle meshes only. (0,0,0) when the scene has
    // no triangle geometry.
    private static unsafe (Vector3 min, Vector3 max) RawBounds(Scene* scene)
    {
        // Starting min above max means an empty scene leaves min.X greater than max.X, which the
        // return detects and turns into zero bounds.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (int m = 0; m < scene->MNumMeshes; m++)
        {
            Mesh* mesh = scene->MMeshes[m];
            if ((mesh->MPrimitiveTypes & TrianglePrimitive) == 0) continue;
            for (int v = 0; v < mesh->MNumVertices; v++)
            {
                Vector3 p = mesh->MVertices[v];
                // Non-finite vertices are skipped so a single NaN cannot spread into every bound.
                if (!Finite(p)) continue;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }
        return min.X <= max.X ? (min, max) : (Vector3.Zero, Vector3.Zero);
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    // The importer's up and forward axes, from the file when it says so.
    private static (Vector3 ex, Vector3 ey, Vector3 ez, string label) Axes(ConvertReport report, string upOption)
    {
        Vector3 forward = Vector3.UnitX;
        Vector3 up;
        string label;

        if (upOption.Equals("z", StringComparison.OrdinalIgnoreCase)) { up = Vector3.UnitZ; label = "forced Z-up"; }
        else if (upOption.Equals("y", StringComparison.OrdinalIgnoreCase)) { up = Vector3.UnitY; label = "forced Y-up"; }
        else if (report.Format == "fbx" && report.Metadata.TryGetValue("UpAxis", out string ua))
        {
            // FBX metadata gives axis indices 0, 1, 2 for X, Y, Z plus signs; e.g. UpAxis=2,
            // UpAxisSign=1, CoordAxis=0 gives up +Z, forward +X and the label "FBX UpAxis=Z+
            // CoordAxis=X+".
            int iup = int.Parse(ua);
            int upSign = int.Parse(report.Metadata.GetValueOrDefault("UpAxisSign", "1"));
            int iFwd = int.Parse(report.Metadata.GetValueOrDefault("CoordAxis", "0"));
            int fwdSign = int.Parse(report.Metadata.GetValueOrDefault("CoordAxisSign", "1"));
            up = Unit(iup) * upSign;
            forward = Unit(iFwd) * fwdSign;
            label = $"FBX UpAxis={"XYZ"[iup]}{(upSign < 0 ? '-' : '+')} CoordAxis={"XYZ"[iFwd]}{(fwdSign < 0 ? '-' : '+')}";
        }
        else if (report.Format.StartsWith("usd"))
        {
            // USD is treated as Z-up only when its upAxis reads "Z"; a missing or other value
            // means Y-up.
            up = report.Metadata.TryGetValue("USD.upAxis", out string usd) && usd.Equals("Z", StringComparison.OrdinalIgnoreCase)
                ? Vector3.UnitZ : Vector3.UnitY;
            label = usd != null ? "USD upAxis=" + usd : "USD, no upAxis: Y-up";
        }
        else
        {
            up = Vector3.UnitY;
            label = report.Format is "gltf" or "glb" ? "glTF Y-up" : "assumed Y-up (no axis metadata)";
        }

        // Revit: +X forward, +Y left, +Z up, right-handed: Y = Z x X.
        Vector3 left = Vector3.Cross(up, forward);
        return (forward, left, up, label + " -> Revit Z-up");
    }

    private static Vector3 Unit(int index) => index switch { 0 => Vector3.UnitX, 1 => Vector3.UnitY, _ => Vector3.UnitZ };

    private static unsafe List<MaterialInfo> ReadMaterials(Scene* scene, ConvertOptions o, ConvertReport report)
    {
        var result = new List<MaterialInfo>();
        // usedNames keeps OBJ material names distinct ignoring case; copied maps each raw texture
        // reference to its output file name, so a texture shared by materials is copied once.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var copied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // modelDir is the folder of the file Assimp read, which is the intermediate OBJ's folder
        // after pre-conversion; sourceDir is always the original file's folder.
        string modelDir = Path.GetDirectoryName(o.Input);
        string sourceDir = Path.GetDirectoryName(report.Input);

        for (int m = 0; m < scene->MNumMaterials; m++)
        {
            Silk.NET.Assimp.Material* mat = scene->MMaterials[m];
            var info = new MaterialInfo();
            MaterialReport r = info.Report;
            string diffuseTexture = null, baseTexture = null, normalTexture = null;
            float[] diffuseColor = null, baseColor = null;

            for (uint p = 0; p < mat->MNumProperties; p++)
            {
                var prop = mat->MProperties[p];
                switch (prop->MKey.AsString)
                {
                    case "?mat.name": r.Name = ReadString(prop); break;
                    case "$clr.diffuse": diffuseColor = ReadFloats(prop); break;
                    case "$clr.base": baseColor = ReadFloats(prop); break;
                    case "$mat.opacity": r.Opacity = ReadFloats(prop)?.FirstOrDefault() ?? 1f; break;
                    case "$mat.metallicFactor": r.Metallic = ReadFloats(prop)?.FirstOrDefault(); break;
                    case "$mat.roughnessFactor": r.Roughness = ReadFloats(prop)?.FirstOrDefault(); break;
                    case "$tex.file":
                        // Only the first texture slot of each type is used, and ??= keeps the
                        // first matching property.
                        if (prop->MIndex != 0) break;
                        switch ((TextureType)prop->MSemantic)
                        {
                            case TextureType.Diffuse: diffuseTexture ??= ReadString(prop); break;
                            case TextureType.BaseColor: baseTexture ??= ReadString(prop); break;
                            case TextureType.Normals or TextureType.NormalCamera: normalTexture ??= ReadString(prop); break;
                        }
                        break;
                }
            }

            // Out-of-range authored values are discarded, so the report never
            // asserts one it could not justify.
            if (r.Roughness is not (>= 0 and <= 1)) r.Roughness = null;
            if (r.Metallic is not (>= 0 and <= 1)) r.Metallic = null;
            if (!float.IsFinite(r.Opacity)) r.Opacity = 1f;
            r.Name ??= $"Material_{m}";
            r.ObjName = SafeName(r.Name, usedNames);

            // The PBR base color is preferred over diffuse, only its first three components are
            // kept, and any missing or non-finite color falls back to gray 0.8.
            float[] color = baseColor ?? diffuseColor;
            r.Diffuse = color is { Length: >= 3 } && color[..3].All(c => float.IsFinite(c))
                ? color[..3] : [0.8f, 0.8f, 0.8f];

            // The base texture is preferred over diffuse; textureSource reports "reused",
            // "embedded", "missing" or the path found.
            string albedo = baseTexture ?? diffuseTexture;
            if (albedo != null)
            {
                r.Texture = PlaceTexture(scene, albedo, modelDir, o.SearchRoot, o.OutputDir, copied, report.Warnings, out string textureSource);
                r.TextureSource = textureSource;
            }
            if (normalTexture != null)
                r.NormalMap = PlaceTexture(scene, normalTexture, modelDir, o.SearchRoot, o.OutputDir, copied, report.Warnings, out _);

            // Sibling texture files that correlate with this material, when the
            // model itself names none. They sit beside the original file, not the intermediate OBJ.
            string[] keys = scene->MNumMaterials == 1
                ? [r.Name, Path.GetFileNameWithoutExtension(report.Input)]
                : [r.Name];
            if (r.Texture == null)
            {
                string found = TexturePaths.TextureSet(sourceDir, false, keys);
                if (found != null)
                {
                    r.Texture = PlaceTexture(scene, found, sourceDir, o.SearchRoot, o.OutputDir, copied, report.Warnings, out _);
                    r.TextureSource = "texture set beside the model";
                }
            }
            if (r.NormalMap == null)
            {
                string found = TexturePaths.TextureSet(sourceDir, true, keys);
                if (found != null)
                    r.NormalMap = PlaceTexture(scene, found, sourceDir, o.SearchRoot, o.OutputDir, copied, report.Warnings, out _);
            }

            result.Add(info);
        }
        return result;
    }

    private static unsafe string ReadString(Silk.NET.Assimp.MaterialProperty* prop)
    {
        // An Assimp string property is a 4-byte length followed by UTF-8 bytes; the length is
        // clamped to the bytes actually present.
        if (prop->MData == null || prop->MDataLength < 4 || prop->MType != PropertyTypeInfo.String)
            return null;
        uint length = *(uint*)prop->MData;
        return Encoding.UTF8.GetString(prop->MData + 4, (int)Math.Min(length, prop->MDataLength - 4));
    }

    private static unsafe float[] ReadFloats(Silk.NET.Assimp.MaterialProperty* prop)
    {
        if (prop->MData == null) return null;
        // The element count is the byte length divided by the element size, e.g. 12 bytes of Float
        // give three values; other property types give null.
        return prop->MType switch
        {
            PropertyTypeInfo.Float => new ReadOnlySpan<float>(prop->MData, (int)(prop->MDataLength / 4)).ToArray(),
            PropertyTypeInfo.Double => new ReadOnlySpan<double>(prop->MData, (int)(prop->MDataLength / 8)).ToArray().Select(d => (float)d).ToArray(),
            _ => null,
        };
    }

    // Letters, digits, - . _ ; everything else becomes "_". Distinct per file.
    private static string SafeName(string name, HashSet<string> used)
    {
        // A blank name becomes "Material", and duplicates get a suffix ignoring case, e.g. "Wood"
        // then "wood" gives "Wood" and "wood_2".
        string basic = name.Trim().Length == 0 ? "Material" : ObjSink.Clean(name);
        string final = basic;
        int n = 2;
        while (!used.Add(final)) { final = $"{basic}_{n}"; n++; }
        return final;
    }

    // Returns the file name the OBJ references, or null if not found.
    private static unsafe string PlaceTexture(Scene* scene, string raw, string modelDir,
        string searchRoot, string outDir, Dictionary<string, string> copied, List<string> warnings, out string source)
    {
        // A reference already handled returns the same output name, so a texture shared by
        // materials is never copied twice.
        if (copied.TryGetValue(raw, out string existing)) { source = "reused"; return existing; }

        Silk.NET.Assimp.Texture* embedded = FindEmbedded(scene, raw);
        if (embedded != null)
        {
            string made = WriteEmbedded(embedded, raw, outDir, copied.Values);
            source = "embedded";
            copied[raw] = made;
            return made;
        }

        string found = Locate(raw, modelDir, searchRoot);
        if (found == null)
        {
            warnings.Add("texture not found: " + raw);
            source = "missing";
            return null;
        }

        // The copy overwrites any file of that name in the output folder; uniqueness is checked
        // only against names produced during this run.
        string name = UniqueFile(outDir, Path.GetFileName(found), copied.Values);
        File.Copy(found, Path.Combine(outDir, name), true);
        copied[raw] = name;
        source = found;
        return name;
    }

    // Path from the file, else a search under the model's own folder and then
    // the search root for the name.
    private static string Locate(string raw, string modelDir, string searchRoot)
    {
        // Folders that are null or do not exist are dropped and duplicates removed ignoring case,
        // so a search root equal to the model folder is searched once.
        string[] roots = [.. new[] { modelDir, searchRoot }.Where(r => r != null && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase)];
        // The path stored in the file is tried first; a search by bare file name under each root
        // follows only when that fails.
        string inside = TexturePaths.Inside(raw, modelDir, roots);
        if (inside != null) return inside;

        string wanted = TexturePaths.FileName(raw);
        foreach (string root in roots)
        {
            string hit = TexturePaths.Find(root, wanted, 8);
            if (hit != null) return hit;
        }
        return null;
    }

    // File name for a texture: it must be safe and unique.
    internal static string UniqueFile(string dir, string name, IEnumerable<string> taken)
    {
        // Spaces, colons and invalid file-name characters become "_", e.g. "my tex:1.png" gives
        // "my_tex_1.png"; if "a.png" is taken, the next candidate is "a_2.png".
        string stem = Clean(Path.GetFileNameWithoutExtension(name));
        string ext = Clean(Path.GetExtension(name));
        if (stem.Trim('.').Length == 0) stem = "texture";
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        string candidate = stem + ext;
        int n = 2;
        while (used.Contains(candidate)) { candidate = $"{stem}_{n}{ext}"; n++; }
        return candidate;

        static string Clean(string s) => string.Concat(s.Select(c => c is ' ' or ':' || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c));
    }

    private static unsafe void WriteObj(Scene* scene, List<MaterialInfo> materials, Vector3 ex, Vector3 ey, Vector3 ez,
        float scale, ConvertOptions o, ConvertReport report)
    {
        // Projects a point onto the chosen axes and scales it: with scale 2 in a Y-up file, (1, 3,
        // 0) becomes (2, 0, 6).
        Vector3 Feet(Vector3 p) => new Vector3(Vector3.Dot(p, ex), Vector3.Dot(p, ey), Vector3.Dot(p, ez)) * scale;

        string objPath = Path.Combine(o.OutputDir, "model.obj");
        report.Obj = objPath;
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        // OBJ indices are 1-based and count across the whole file, so each base advances by a
        // mesh's vertex count; texture and normal bases advance only for meshes that wrote vt or
        // vn lines.
        int pBase = 1, tBase = 1, nBase = 1;
        int degenerate = 0;
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);

        // Repeat rate: pass 1 over feet-space position and the model's own UV.
        for (int m = 0; m < scene->MNumMeshes; m++)
        {
            Mesh* mesh = scene->MMeshes[m];
            // Only the first UV channel is sampled; meshes without it add no samples and keep the
            // default repeat.
            Vector3* t = mesh->MTextureCoords.Element0;
            if ((mesh->MPrimitiveTypes & TrianglePrimitive) == 0 || t == null) continue;

            var p = new Vector3[(int)mesh->MNumVertices];
            for (int v = 0; v < p.Length; v++) p[v] = Feet(mesh->MVertices[v]);

            // Indexing by MMaterialIndex depends on ReadMaterials adding exactly one entry per
            // scene material, in order.
            var info = materials[(int)mesh->MMaterialIndex];
            for (int f = 0; f < (int)mesh->MNumFaces; f++)
            {
                Face face = mesh->MFaces[f];
                if (face.MNumIndices != 3) continue;
                SampleRepeat(p, t, (int)face.MIndices[0], (int)face.MIndices[1], (int)face.MIndices[2], info);
            }
        }

        foreach (var info in materials.Where(x => x.FeetPerU.Count > 0))
        {
            // U and V lists are sorted separately, so their medians may come from different
            // triangles. Example: FeetPerU [1, 2, 2, 3, 10] gives median 2, q1 2, q3 3, so
            // RepeatInchesU is 24 and UvSpread is (3 - 2) / 2 = 0.5.
            info.FeetPerU.Sort(); info.FeetPerV.Sort();
            double median = info.FeetPerU[info.FeetPerU.Count / 2];
            double q1 = info.FeetPerU[info.FeetPerU.Count / 4];
            double q3 = info.FeetPerU[info.FeetPerU.Count * 3 / 4];
            info.Report.RepeatInchesU = Round(median * 12);
            info.Report.RepeatInchesV = Round(info.FeetPerV[info.FeetPerV.Count / 2] * 12);
            info.Report.UvSpread = median > 0 ? Round((q3 - q1) / median) : null;
        }
        report.UvFeet = true;

        // A 1 MiB buffer suits large vertex lists; the file is written as UTF-8 without a byte
        // order mark and with LF line ends.
        using var w = new StreamWriter(objPath, false, new UTF8Encoding(false), 1 << 20) { NewLine = "\n" };
        w.WriteLine("# Ralmetec.Convert: feet, Z-up, UVs in feet of surface");
        w.WriteLine("mtllib model.mtl");

        for (int m = 0; m < scene->MNumMeshes; m++)
        {
            Mesh* mesh = scene->MMeshes[m];
            if ((mesh->MPrimitiveTypes & TrianglePrimitive) == 0) continue;
            int nv = (int)mesh->MNumVertices;
            Vector3* t = mesh->MTextureCoords.Element0;
            Vector3* n = mesh->MNormals;
            MaterialInfo info = materials[(int)mesh->MMaterialIndex];
            // Multiplying UVs by feet per unit makes one UV unit equal one foot of surface: a
            // 24-inch median gives rU 2, so u 0.5 becomes 1.0. Without samples the default of 12
            // inches leaves UVs unchanged.
            double rU = (info.Report.RepeatInchesU ?? 12) / 12, rV = (info.Report.RepeatInchesV ?? 12) / 12;

            // Non-finite positions are written as zero, and the triangles that
            // use them are left out.
            bool[] badVertex = null;
            // Every vertex is written, even invalid ones, so OBJ numbering stays aligned with the
            // mesh's own indices.
            for (int v = 0; v < nv; v++)
            {
                Vector3 p = Feet(mesh->MVertices[v]);
                if (!Finite(p)) { (badVertex ??= new bool[nv])[v] = true; p = Vector3.Zero; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                w.Write("v "); w.Write(p.X.ToString("0.######", inv)); w.Write(' ');
                w.Write(p.Y.ToString("0.######", inv)); w.Write(' ');
                w.WriteLine(p.Z.ToString("0.######", inv));
            }
            if (t != null)
                for (int v = 0; v < nv; v++)
                {
                    float u = t[v].X * (float)rU, vv = t[v].Y * (float)rV;
                    w.Write("vt "); w.Write((float.IsFinite(u) ? u : 0f).ToString("0.#######", inv)); w.Write(' ');
                    w.WriteLine((float.IsFinite(vv) ? vv : 0f).ToString("0.#######", inv));
                }
            if (n != null)
                for (int v = 0; v < nv; v++)
                {
                    // Normals use the same axes without scaling and are renormalized; a zero
                    // normal normalizes to NaN and is replaced by +Z.
                    Vector3 nn = Vector3.Normalize(new Vector3(Vector3.Dot(n[v], ex), Vector3.Dot(n[v], ey), Vector3.Dot(n[v], ez)));
                    if (float.IsNaN(nn.X)) nn = Vector3.UnitZ;
                    w.Write("vn "); w.Write(nn.X.ToString("0.####", inv)); w.Write(' ');
                    w.Write(nn.Y.ToString("0.####", inv)); w.Write(' ');
                    w.WriteLine(nn.Z.ToString("0.####", inv));
                }

            w.WriteLine($"g mesh_{m}");
            w.WriteLine("usemtl " + info.Report.ObjName);

            int emitted = 0;
            for (int f = 0; f < (int)mesh->MNumFaces; f++)
            {
                Face face = mesh->MFaces[f];
                if (face.MNumIndices != 3) continue;
                // Faces that are not triangles are skipped silently; only faces touching a
                // non-finite vertex count toward the warning.
                if (badVertex != null && (badVertex[(int)face.MIndices[0]] || badVertex[(int)face.MIndices[1]] || badVertex[(int)face.MIndices[2]])) { degenerate++; continue; }
                w.Write('f');
                for (int k = 0; k < 3; k++)
                {
                    int i = (int)face.MIndices[k];
                    w.Write(' '); w.Write(pBase + i);
                    // The face form follows what was written: v/vt/vn, v/vt or v//vn.
                    if (t != null || n != null) w.Write('/');
                    if (t != null) w.Write(tBase + i);
                    if (n != null) { w.Write('/'); w.Write(nBase + i); }
                }
                w.WriteLine();
                emitted++;
            }
            // Only emitted faces count, which decides which materials appear in the report.
            info.Report.Triangles += emitted;
            report.Triangles += emitted;
            report.Vertices += nv;
            pBase += nv;
            if (t != null) tBase += nv;
            if (n != null) nBase += nv;
        }

        if (degenerate > 0)
            report.Warnings.Add(degenerate == 1
                ? "1 triangle had a point with invalid coordinates and was left out."
                : $"{degenerate} triangles had points with invalid coordinates and were left out.");

        // Bounds come from finite, already scaled positions in feet; multiplying by 12 gives
        // inches.
        Vector3 size = min.X <= max.X ? max - min : Vector3.Zero;
        report.SizeInches = [Round(size.X * 12), Round(size.Y * 12), Round(size.Z * 12)];
    }

    // Feet of surface per unit of U and of V across one triangle; a triangle
    // with no UV area (a seam, a degenerate corner) is skipped rather than
    // guessed.
    private static unsafe void SampleRepeat(Vector3[] p, Vector3* uv, int a, int b, int c, MaterialInfo m)
    {
        // Solves e1 = du1·di + dv1·dj and e2 = du2·di + dv2·dj by Cramer's rule for the surface
        // direction per unit of U and V. Example: corners (0,0,0), (2,0,0), (0,3,0) with UVs
        // (0,0), (1,0), (0,1) give det 1, 2 feet per U and 3 per V.
        Vector3 e1 = p[b] - p[a], e2 = p[c] - p[a];
        float du1 = uv[b].X - uv[a].X, dv1 = uv[b].Y - uv[a].Y;
        float du2 = uv[c].X - uv[a].X, dv2 = uv[c].Y - uv[a].Y;
        float det = du1 * dv2 - du2 * dv1;
        if (MathF.Abs(det) < 1e-12f) return;
        Vector3 di = (dv2 * e1 - dv1 * e2) / det;
        Vector3 dj = (-du2 * e1 + du1 * e2) / det;
        float fu = di.Length(), fv = dj.Length();
        if (fu > 1e-9f && fv > 1e-9f && float.IsFinite(fu) && float.IsFinite(fv))
        { m.FeetPerU.Add(fu); m.FeetPerV.Add(fv); }
    }

    // One block per material.
    private static void WriteMtl(List<MaterialInfo> materials, string path)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        using var w = new StreamWriter(path, false, new UTF8Encoding(false)) { NewLine = "\n" };
        foreach (var info in materials)
        {
            MaterialReport r = info.Report;
            w.WriteLine("newmtl " + r.ObjName);
            // A texture replaces the color it would otherwise be tinted with.
            float[] kd = r.Texture != null ? [1f, 1f, 1f] : r.Diffuse;
            w.WriteLine(string.Format(inv, "Kd {0:0.####} {1:0.####} {2:0.####}", kd[0], kd[1], kd[2]));
            w.WriteLine(string.Format(inv, "d {0:0.####}", r.Opacity));
            if (r.Texture != null) w.WriteLine("map_Kd " + r.Texture);
            w.WriteLine();
        }
    }

    /// <summary>
    /// Three decimals, used for every size and repeat value in the report.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 3);
}
