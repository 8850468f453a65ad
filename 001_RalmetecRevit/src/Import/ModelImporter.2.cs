using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Ralmetec.Revit.Account;
using Ralmetec.Revit.Library;
using Ralmetec.Revit.Materials;
using Ralmetec.Revit.Materials.SlotSync;
using AppColor = Autodesk.Revit.DB.Color;
using AppDoc = Autodesk.Revit.ApplicationServices.Application;

namespace Ralmetec.Revit.Import;

// Model files and library models alike end here: one import per external model, as a
// native family whose swatches are the model's own materials.
internal static class ModelImporter
{
    // The template the family is cut from, found once a session.
    private static string entourage;

    // Where the converter lives. Under the add-in in a built tree, under LocalAppData in
    // an installed one.
    public static string AddinDir => Path.GetDirectoryName(typeof(ModelImporter).Assembly.Location);

    /// <summary>
    /// A Converter folder beside the add-in marks a built tree.
    /// </summary>
    public static string ToolsDir =>
        Directory.Exists(Path.Combine(AddinDir, "Converter"))
            ? AddinDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DalriBex for Revit");

    // The library folder, beneath Documents: the families built here and the textures
    // the swatches point at.
    private static string LibraryRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DALRIBEX");

    // File names that say nothing about the model: ids and generic stems.
    private static readonly Regex idLike = new("^[0-9A-Fa-f]{2,}(-[0-9A-Fa-f]{2,}){3,}$");
    private static readonly Regex genericStem = new(
        @"^(model|scene|mesh|object|untitled|export|default|file)[ _\-]?\d*$", RegexOptions.IgnoreCase);
    private static readonly Regex formatSuffix = new(
        @"[ _\-]+(fbx|obj|gltf|glb|dae|3ds|max|usdz?|usd[ac]|skp|sketchup|3dm|rhino|blend|blender|vray|corona)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// A Revit API major version of 24 gives 2024.
    /// </summary>
    private static readonly int RevitYear = 2000 + typeof(Document).Assembly.GetName().Version.Major;

    // A trailing ".rpc" and a temporary-file suffix.
    private static readonly Regex rpcSuffix = new(@"(\.rpc)?([ _.\-]temp)?$", RegexOptions.IgnoreCase);

    // Formats a store copy keeps in a format folder above the file.
    private static readonly Regex formatFolder = new(
        @"^(fbx|obj|gltf|glb|dae|usdz?|blend|blender|max|skp|models?|assets?|3d|meshes|mesh|source)$", RegexOptions.IgnoreCase);

    // Where a model is often saved, which says nothing about what it is called.
    private static readonly Regex userFolder = new(
        @"^(downloads?|desktop|documents|my documents|temp|tmp)$", RegexOptions.IgnoreCase);

    // Brings in a library model, reusing a family of that model already in the project
    // instead of a second copy.
    public static FamilySymbol FromLibrary(AppDoc app, Document doc, string file, string libraryId)
    {
        // A file under the library's cache marks its folder as used.
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            // Only a folder directly inside the cache is marked. Failures here are ignored so that
            // the import still goes ahead.
            if (string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(LibraryClient.Cache), StringComparison.OrdinalIgnoreCase))
                CacheFolders.Used(folder);
        }
        catch (Exception)
        {
        }

        var clean = Settings.CleanDrawings;
        var present = new FilteredElementCollector(doc)
            .OfClass(typeof(Family)).Cast<Family>()
            .Select(f => (family: f, rec: FamilyLayers.Read(f)))
            .Where(f => f.rec?.Library == libraryId && f.rec.Clean == clean)
            .OrderBy(f => f.family.Name == f.rec.Model ? 0 : 1)
            .Select(f => f.family)
            .FirstOrDefault();
        if (present == null) return Import(app, doc, file, null, libraryId);

        Log.Info($"library {libraryId}: '{present.Name}' is already in the project");
        // Activating a type needs a transaction of its own here because no load transaction is
        // open.
        var symbol = (FamilySymbol)doc.GetElement(present.GetFamilySymbolIds().First());
        if (!symbol.IsActive)
            using (var tx = new Transaction(doc, "Activate " + present.Name)) { tx.Start(); symbol.Activate(); tx.Commit(); }
        return symbol;
    }

    // Converts the model, builds its family and loads it into the project.
    public static FamilySymbol Import(AppDoc app, Document doc, string file, string searchRoot = null, string library = null)
    {
        // The check comes before any work folder or conversion is started.
        if (!Session.Licensed)
            throw new ImportFailure("Sign in to DalriBex with a licence or the free trial to import models.", null);

        // The conversion's output goes to a work folder of its own.
        var work = CacheFolders.NewWork(file);
        var model = Busy.Run($"Importing {Path.GetFileName(file)}", "Reading the model and its textures.",
            (System.Threading.CancellationToken cancel) =>
        {
            var input = file;
            string up = null;
            var search = searchRoot;
            if (Path.GetExtension(file).Equals(".max", StringComparison.OrdinalIgnoreCase))
            {
                // A 3ds Max scene is read into a model file first; its textures are
                // searched for beside the scene.
                var read = MaxScene.ToModel(file, Path.Combine(work, "max"), cancel);
                Log.Info($"'{file}' read by {read.By}");
                input = read.File;
                up = read.Up;
                // A search root passed by the caller wins over the scene's own folder.
                search ??= Path.GetDirectoryName(file);
            }
            else if (Path.GetExtension(file).Equals(".blend", StringComparison.OrdinalIgnoreCase))
            {
                // A Blender scene is read into a model file first; its textures are
                // searched for beside the scene.
                search ??= Path.GetDirectoryName(file);
                input = BlendScene.ToModel(file, Path.Combine(work, "blend"), new[] { Path.GetDirectoryName(file), search }, cancel);
            }
            var read2 = ConverterRunner.Run(Path.Combine(ToolsDir, "Converter", "Ralmetec.Convert.exe"), input, work, search, up, cancel);
            // When a scene went through an intermediate file, the report must be rewritten to name
            // the file that was chosen. SameSource compares against that recorded input.
            if (input != file) Original(read2, work, file);
            return read2;
        });

        var clean = Settings.CleanDrawings;
        // Imports that are not clean carry " OM", so clean and non-clean versions of a model never
        // share a name.
        var name = Unique(doc, FileSafe(ModelName(file, model)) + (clean ? "" : " OM"), file, library);
        Log.Info($"import '{file}' as '{name}': {model.Triangles} triangles, {model.Materials.Count} layers");

        // The family and its texture folder both take the family's name.
        var family = FamilyPath(name);
        var plan = clean ? NativePlan.Beside(model.Obj) : null;
        using var signal = Busy.Show($"Bringing in {name}", "Revit is busy until the model is in.");
        var built = ModelFamilyBuilder.Build(app, model, plan, name, EntourageTemplate(app), family, TextureDir(name, library ?? file));
        foreach (var note in built.Notes) Log.Info($"  {name}: {note}");

        // The project's materials that belong to this model and have a look from the build.
        var own = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .Where(m => built.Looks.ContainsKey(m.Name) && SlotInfo.Read(m)?.Model == name)
            .Select(m => m.Id).ToList();

        using var tx = new Transaction(doc, $"Load {name}");
        tx.Start();
        // Overwriting lets a re-import of the same source replace its family.
        doc.LoadFamily(family, new OverwriteFamily(true), out var loaded);
        // When no family is handed back, the family named after the import is taken, and First
        // throws when there is none.
        loaded ??= new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().First(f => f.Name == name);
        Renew(doc, app, own, built.Looks);

        Record(doc, loaded, new FamilyLayers
        {
            Model = name,
            Source = Path.Combine(work, "report.json"),
            Library = library,
            Clean = clean,
            Height = built.Height,
            BaseHeight = built.Height,
        }, built.Materials);

        var symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().First());
        // Activation happens inside the load transaction, before textures are locked to the
        // family's types.
        if (!symbol.IsActive) symbol.Activate();
        TextureLock.Follow(doc, loaded.GetFamilySymbolIds());
        tx.Commit();
        return symbol;
    }

    // The family file, "<name>.rfa" in the library's folder for this Revit version; a
    // name that would leave that folder is refused.
    public static string FamilyPath(string name)
    {
        var library = Path.GetFullPath(Path.Combine(LibraryRoot, "Families", $"Revit {RevitYear}"));
        if (!Naming.IsFileName(name)) throw new InvalidDataException($"'{name}' cannot name a family file");
        var file = Path.GetFullPath(Path.Combine(library, name + ".rfa"));
        // Names with separators or ".." resolve outside the library folder and are refused here.
        if (!string.Equals(Path.GetDirectoryName(file), library, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{name}' cannot name a family file");
        return file;
    }

    public static string TextureDir(string name, string source)
    {
        // The folder name is the slug plus the first 4 bytes of a hash of the lower-cased source,
        // as 8 hex digits. The source is the library id or else the file. Two models with the same
        // name but different sources therefore get separate texture folders, while re-importing
        // the same source reuses its folder.
        var key = NetFramework.HashData(System.Text.Encoding.UTF8.GetBytes((source ?? name).ToLowerInvariant()));
        return Path.Combine(LibraryRoot, "Textures", Naming.Slug(name) + "_" + NetFramework.ToHexString(key, 0, 4).ToLowerInvariant());
    }

    private static string Unique(Document doc, string name, string file, string library)
    {
        // The project's own families, by name and by the model they record.
        var present = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
        var claims = new Dictionary<string, List<Family>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
        {
            present[f.Name] = f;
            var model = FamilyLayers.Read(f)?.Model;
            if (model != null) (claims.TryGetValue(model, out var c) ? c : claims[model] = new()).Add(f);
        }
        for (var n = 1; ; n++)
        {
            // The first try is the bare name, then "name 2", "name 3" and so on. The loop ends
            // because the project holds finitely many families.
            var candidate = n == 1 ? name : $"{name} {n}";
            // A name is taken only when the family holding it came from another source. The same
            // file or library model may take its own name again, and the load then overwrites that
            // family.
            var taken = present.TryGetValue(candidate, out var existing) && !SameSource(existing, file, library);
            // A family may have been renamed while still recording this name as its model. In that
            // case the name stays blocked unless one of the claimers is this same source.
            var clash = claims.TryGetValue(candidate, out var claimers) && !claimers.Any(g => SameSource(g, file, library));
            if (!taken && !clash) return candidate;
        }
    }

    // The conversion ran over an extracted copy in a name it made up; the report speaks
    // for the model the person brought in.
    private static void Original(ConvertedModel model, string work, string file)
    {
        model.Input = file;
        var report = Path.Combine(work, "report.json");
        var json = JsonNode.Parse(File.ReadAllText(report))!;
        json["Input"] = file;
        File.WriteAllText(report, json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    // Whether a family already in the project is this import's model: the same library
    // model, or the same input file.
    private static bool SameSource(Family family, string file, string library)
    {
        var doors = FamilyLayers.Read(family);
        if (doors == null) return false;
        // When either side carries a library id, only the ids are compared. Input paths are
        // compared only between two plain file imports.
        if (library != null || doors.Library != null) return doors.Library == library;
        try
        {
            // The recorded source is read only when it is a conversion report that still exists.
            // Any failure reads as another source, which pushes the name to the next number.
            var input = CacheFolders.IsReport(doors.Source) && File.Exists(doors.Source)
                ? ConvertedModel.Load(doors.Source).Input : null;
            return input != null && string.Equals(Path.GetFullPath(input), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    private static void Renew(Document doc, AppDoc app, List<ElementId> own, Dictionary<string, ModelFamilyBuilder.Look> looks)
    {
        foreach (var id in own)
        {
            if (doc.GetElement(id) is not Material material || !looks.TryGetValue(material.Name, out var value)) continue;

            var old = material.AppearanceAssetId;
            material.AppearanceAssetId = Ralmetec.Revit.Materials.Appearance.CreatePrism(doc, app, material.Name,
                value.Texture, value.Diffuse, value.Roughness, value.TileU, value.TileV).Id;
            material.UseRenderAppearanceForShading = true;
            // A flat colour is set only when there is no texture. Diffuse runs 0 to 1 and the cast
            // truncates, so 0.5 gives 127.
            if (value.Diffuse != null && value.Texture == null)
                material.Color = new AppColor(
                    (byte)(value.Diffuse[0] * 255f), (byte)(value.Diffuse[1] * 255f), (byte)(value.Diffuse[2] * 255f));

            value.Slot.Write(material);
            // This check runs after the material has moved to its new asset, so the material no
            // longer counts as a user of the old one. The old asset is deleted only when no other
            // material still points at it.
            var orphan = !new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Any(m => m.AppearanceAssetId == old);
            if (old != ElementId.InvalidElementId && orphan)
                doc.Delete(old);
            Log.Info($"  {material.Name}: look renewed");
        }
    }

    // The record of the family's model and, per source layer, the project material it
    // became.
    public static void Record(Document doc, Family family, FamilyLayers record, Dictionary<string, string> materials)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
        // Earlier layer entries are dropped first, so the record lists only this build. A source
        // layer is left out when the project has no material of its name.
        record.Layers.Clear();
        foreach (var (source, name) in materials)
        {
            var cloned = all.FirstOrDefault(m => m.Name == name);
            if (cloned != null) record.Layers[source] = cloned.UniqueId;
        }
        record.Write(family);
    }

    // A model takes the name it carries, without a trailing format word.
    private static string ModelName(string file, ConvertedModel model)
    {
        var stem = RawName(file, model);
        return formatSuffix.Replace(stem, "");
    }

    // What a family file is called, where only a model's own name is known.
    private static string FileSafe(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return "Unnamed";
        // The name is cut to 150 characters and trimmed again. A name that still is not a valid
        // file name gets " model" appended.
        if (name.Length > 150) name = name.Substring(0, 150).Trim();
        return Naming.IsFileName(name) ? name : name + " model";
    }

    private static string RawName(string file, ConvertedModel model)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        // The id pattern is tested after stripping ".rpc" and a temp suffix, while the generic
        // pattern is tested on the stem as it stands.
        var looksLikeAnId = idLike.IsMatch(rpcSuffix.Replace(stem, ""));
        var looksGeneric = genericStem.IsMatch(stem);
        if (!looksLikeAnId && !looksGeneric) return Naming.Clean(stem.Replace('_', ' '));
        stem = rpcSuffix.Replace(stem, "");

        // The materials name the model too: a common leading piece of them titles
        // what the file won't.
        var layers = model.Materials.Select(m => m.Name).ToList();
        if (layers.Count > 1)
        {
            // The longest leading piece shared by every material name is kept. "Sofa_Fabric" and
            // "Sofa_Legs" share "Sofa_", which is trimmed to "Sofa". Anything under 3 characters
            // is ignored.
            var prefix = layers.Aggregate((a, b) =>
            {
                var i = 0;
                while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
                return a.Substring(0, i);
            });
            prefix = prefix.TrimEnd('_', ' ', '-');
            if (prefix.Length >= 3) return Naming.Clean(prefix.Replace('_', ' '));
        }

        // The folders above the file walk further out: format folders are transparent
        // (the model is what lies beyond them), and a saving place says nothing about
        // what is saved there.
        var folder = new FileInfo(file).Directory;
        while (folder != null && formatFolder.IsMatch(folder.Name)) folder = folder.Parent;
        // The top-level folder of a drive is never used as a name, and neither is a folder where
        // files are usually saved; the file stem stands in for both.
        var name = folder is { Parent: not null } && !userFolder.IsMatch(folder.Name)
            ? folder.Name
            : stem;
        return Naming.Clean(name.Replace('_', ' '));
    }

    // The family template the model's family is cut from, looked up in Revit's family
    // template folders, to a bounded depth.
    public static string EntourageTemplate(AppDoc app)
    {
        // The cached path is reused only while the file still exists; otherwise the search runs
        // again.
        if (entourage != null && File.Exists(entourage)) return entourage;
        var roots = new[]
        {
            app.FamilyTemplatePath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Autodesk", $"RVT {app.VersionNumber}", "Family Templates"),
        };
        var bounded = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 5 };
        foreach (var root in roots)
        {
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                var found = NetFramework.EnumerateFiles(root, "*Entourage.rft", bounded)
                    .OrderBy(f => f.Contains("Metric") ? 1 : 0).FirstOrDefault();
                if (found != null) return entourage = found;
            }
            catch (Exception ex)
            {
                Log.Error($"family templates not readable in {root}", ex);
            }
        }
        Log.Info("no Entourage.rft under " + string.Join(" or ", roots));
        throw new ImportFailure("No Entourage family template was found for this Revit, so the model cannot be brought in.", null);
    }
}
