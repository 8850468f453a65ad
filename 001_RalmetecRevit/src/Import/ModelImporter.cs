using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Ralmetec.Revit.Account;
using Ralmetec.Revit.Library;
using Ralmetec.Revit.Materials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;

namespace Ralmetec.Revit.Import;

/// The whole "append the model" operation: the one place that knows
/// how a model file becomes a loadable family in the project.
///
/// Each converted model is recorded on its family (FamilyLayers) with
/// the materials it uses, so the same model brought in again is
/// recognised in the project.
///
/// The converter or Revit refusing a file is reported as
/// <see cref="ImportFailure"/>.
internal static class ModelImporter
{
    /// When not null, the answer to the overwrite question instead of
    /// asking the user: "Overwrite" replaces the model under its own
    /// name, "Beside" brings it in as its own model, "Cancel" stops.
    /// An answer that is not one of these is ignored and the user is asked.
    internal static string? ScriptedAnswer;
    public static string AddinDir =>
        Path.GetDirectoryName(typeof(ModelImporter).Assembly.Location)!;

    /// Where the packaged tools live: beside the add-in when they are
    /// there, otherwise in the per-user install folder.
    public static string ToolsDir =>
        Directory.Exists(Path.Combine(AddinDir, "Converter"))
            ? AddinDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "DalriBex for Revit");

    static string? entourage;
    /// <summary>
    /// Once the search has failed, later imports in this session fail at once instead of opening
    /// every template again.
    /// </summary>
    static bool noTemplate;   // remembered so the search happens once per session

    static string LibraryRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DALRIBEX");

    /// A model from the downloadable library. It is brought in once:
    /// when the project already has it, the existing family is used
    /// again instead of a second copy. Clean and main drawings count apart.
    public static FamilySymbol FromLibrary(Application app, Document doc,
                                            string file, string libraryId)
    {
        // A download's own folder in the library cache is marked as used.
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            // Only a folder directly inside the cache is marked. Any failure here is ignored, and
            // the import goes on.
            if (string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(LibraryClient.Cache),
                    StringComparison.OrdinalIgnoreCase))
                CacheFolders.Used(folder);
        }
        catch (Exception)
        {
        }

        var clean = Settings.CleanDrawings;
        // A family counts only when its record has this library id and the same clean setting. A
        // family still named after its recorded model is preferred over renamed copies.
        var present = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
            .Select(f => (Family: f, Layers: FamilyLayers.Read(f)))
            .Where(f => f.Layers?.Library == libraryId && f.Layers.Clean == clean)
            .OrderBy(f => f.Family.Name == f.Layers.Model ? 0 : 1)
            .Select(f => f.Family)
            .FirstOrDefault();

        if (present is null)
            return Import(app, doc, file, library: libraryId);

        Log.Info($"library {libraryId}: '{present.Name}' is already in the project");
        var symbol = (FamilySymbol)doc.GetElement(present.GetFamilySymbolIds().First());
        if (!symbol.IsActive)
            using (var t = new Transaction(doc, "Activate " + present.Name))
            {
                // Activating a type changes the document, so it needs its own transaction.
                t.Start(); symbol.Activate(); t.Commit();
            }
        return symbol;
    }

    /// Builds a Revit family from a model file and loads it into the
    /// project, returning its type activated.
    /// <param name="file">A model, or a converter report already made.</param>
    /// <param name="searchRoot">Where textures are looked for.</param>
    /// <param name="library">The library's id, for a downloadable model.</param>
    /// <exception cref="ImportFailure">Converter or Revit refused the file.</exception>
    /// <exception cref="OperationCanceledException">The task was stopped.</exception>
    public static FamilySymbol Import(
        Application app,
        Document doc,
        string file,
        string? searchRoot = null,
        string? library = null)
    {
        // The licence is checked before any work folder is made or converter is run.
        if (!Session.Licensed)
            throw new ImportFailure("Sign in to DalriBex with a licence or the free trial to import models.");

        var work = CacheFolders.NewWork(file);
        var title = $"Importing {Path.GetFileName(file)}";
        var progress = Busy.Begin(title, "Reading the model and its textures.");
        try
        {
            progress.Report(0.02, 0.20);

            var model = progress.Run(cancel =>
            {
                var convertFrom = file;
                string? up = null;
                var root = searchRoot;

                // Formats the converter does not read are brought to its 3D format.
                if (Path.GetExtension(file).Equals(".max", StringComparison.OrdinalIgnoreCase))
                {
                    var converted = MaxScene.ToModel(file, Path.Combine(work, "max"), cancel);
                    Log.Info($"'{file}' read by {converted.By}");
                    convertFrom = converted.File;
                    up = converted.Up;

                    // Textures of a .max scene are looked for beside it unless a search root is
                    // given.
                    root ??= Path.GetDirectoryName(file);
                }
                else if (Path.GetExtension(file).Equals(".blend", StringComparison.OrdinalIgnoreCase))
                {
                    // Its textures are looked for next to the file.
                    root ??= Path.GetDirectoryName(file);
                    // A .blend file's own folder is always searched, as well as the root.
                    convertFrom = BlendScene.ToModel(
                        file, Path.Combine(work, "blend"),
                        new[] { Path.GetDirectoryName(file)!, root }, cancel);
                }

                var converted2 = ConverterRunner.Run(
                    Path.Combine(ToolsDir, "Converter", "Ralmetec.Convert.exe"),
                    convertFrom, work, root!, up, cancel);

                // When the converter read an intermediate file, the report's Input is pointed back
                // at the file the user chose. SameSource compares against that Input, so bringing
                // in the same .max or .blend file again is recognised as the same model.
                if (convertFrom != file) Original(converted2, work, file);

                return converted2;
            });

            // The clean/main setting the model is brought in under is
            // fixed now; a main model's family name ends in " OM".
            var clean = Settings.CleanDrawings;
            var name = FileSafe(ModelName(file, model)) + (clean ? "" : " OM");
            var overwrite = false;
            // Library models are never asked about; FromLibrary already reuses them, and Unique
            // keeps their name when the library id matches.
            var present = library is null
                ? SlotSync.ModelFamilies(doc, name)
                : new List<Family>();

            if (present.Count > 0)
            {
                // Setting progress to null also keeps the finally block from disposing it a second
                // time when the question cancels.
                progress.Dispose();
                progress = null;   // the question and the wait must not share a rendering host

                // With beside: true the result is a name no family holds and no model is recorded
                // under, e.g. "Chair 2" when "Chair" is taken.
                var beside = Unique(doc, name, file, library, beside: true);
                switch (AskAgain(name, present, beside))
                {
                    case Again.Overwrite: overwrite = true; break;
                    case Again.Beside: name = beside; break;
                    default: throw new OperationCanceledException();
                }

                progress = Busy.Begin(title, overwrite
                    ? "Updating the model in the project. Revit is busy until it is in."
                    : "Building the family. Revit is busy until the model is in.");
            }
            else
                name = Unique(doc, name, file, library);

            Log.Info($"import '{file}' as '{name}'" +
                     $"{(overwrite ? " over the model in the project" : "")}: " +
                     $"{model.Triangles} triangles, {model.Materials.Count} layers");

            // Overwriting replaces the model through ModelResizer and returns. No family file is
            // written and nothing is loaded here.
            if (overwrite)
            {
                progress.Report(0.20, 0.95);
                var replaced = ModelResizer.Overwrite(app, doc, name, model,
                    Path.Combine(work, "report.json"), progress);
                progress.Report(1, 1);
                return replaced;
            }

            var familyPath = FamilyPath(name);
            // The drawings Revit writes for this model can sit beside the
            // converted file; the clean setting decides whether they are
            // pursued at all.
            var native = clean ? NativePlan.Beside(model.Obj) : null;

            progress.Report(0.20, 0.24, "Building the family. Revit is busy until the model is in.");
            progress.CanStop(true);
            // The texture folder is keyed by library id when there is one, otherwise by the model
            // file's path.
            var built = ModelFamilyBuilder.Build(app, model, native, name,
                EntourageTemplate(app), familyPath,
                TextureDir(name, library ?? file),
                (at, next, line) => progress.Report(0.22 + at * 0.71, 0.22 + next * 0.71, line),
                progress.StopHere);
            // A stop asked for during the last build step takes effect here, before the project is
            // touched. After this line, loading cannot be stopped.
            progress.StopHere();
            progress.CanStop(false);

            foreach (var note in built.Notes)
                Log.Info("  " + name + ": " + note);

            progress.Report(0.93, 0.99, "Loading the model into the project.");

            // Only this family's own materials are renewed.
            var own = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Where(m => built.Looks.ContainsKey(m.Name) && SlotInfo.Read(m)?.Model == name)
                .Select(m => m.Id)
                .ToList();

            // The whole load is one undoable step, the textures and
            // labels included.
            using var tx = new Transaction(doc, "Load " + name);
            tx.Start();
            // LoadFamily can report no family, for instance when the same family is already loaded
            // unchanged, so the family is then looked up by name; First throws when no family of
            // that name exists.
            doc.LoadFamily(familyPath, new SlotSync.OverwriteFamily(true), out var family);
            family ??= new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .First(f => f.Name == name);
            Renew(doc, app, own, built.Looks);
            // On a first load, the base height is the built height.
            Record(doc, family, new FamilyLayers
            {
                Model = name,
                Source = Path.Combine(work, "report.json"),
                Library = library,
                Clean = clean,
                Height = built.Height,
                BaseHeight = built.Height,
            }, built.Materials);

            var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
            if (!symbol.IsActive) symbol.Activate();

            TextureLock.Follow(doc, family.GetFamilySymbolIds());

            tx.Commit();
            progress.Report(1, 1);
            return symbol;
        }
        finally
        {
            progress?.Dispose();
        }
    }

    /// <summary>
    /// Cancel comes first, so the default value of Again is Cancel.
    /// </summary>
    enum Again { Cancel, Overwrite, Beside }

    /// Asks what to do with a model that is already in the project
    /// under this name; a scripted answer that parses is used instead.
    static Again AskAgain(string name, List<Family> present, string beside)
    {
        // The answer is parsed without regard to case, so "overwrite" works too.
        if (ScriptedAnswer is { } asked && Enum.TryParse<Again>(asked, true, out var answer))
        {
            Log.Info($"import question for '{name}' answered by script: {answer}");
            return answer;
        }

        var placed = present.Sum(f => SlotSync.Instances(f).Count);
        var question = new TaskDialog("DalriBex")
        {
            TitleAutoPrefix = false,
            MainInstruction = name + " is already in this project.",
            MainContent = placed switch
            {
                0 => "Nothing of it is placed yet.",
                1 => "One placed copy uses it.",
                var n => $"{n} placed copies use it.",
            },
            CommonButtons = TaskDialogCommonButtons.Cancel,
        };
        question.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            "Overwrite the model in the project",
            "Its shape and textures come from this file. Every placed copy stays, " +
            "with its materials and category.");
        question.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            "Add it as a new model",
            "The project keeps the model it has. This file comes in as " + beside + ".");
        question.DefaultButton = TaskDialogResult.CommandLink1;

        // Closing the dialog or pressing Cancel stops the import.
        return question.Show() switch
        {
            TaskDialogResult.CommandLink2 => Again.Beside,
            TaskDialogResult.CommandLink1 => Again.Overwrite,
            _ => Again.Cancel,
        };
    }

    /// The cache file a model's family is written to.
    public static string FamilyPath(string name)
    {
        var trusted = Path.GetFullPath(Path.Combine(LibraryRoot, "Families", $"Revit {RevitYear}"));
        if (!Naming.IsFileName(name))
            throw new InvalidDataException($"'{name}' cannot name a family file");

        // Resolving the full path and comparing its folder rejects names that would leave the
        // Families folder, such as ones holding "..".
        var full = Path.GetFullPath(Path.Combine(trusted, name + ".rfa"));
        if (!string.Equals(Path.GetDirectoryName(full), trusted, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{name}' cannot name a family file");

        return full;
    }

    /// <summary>
    /// The Revit API assembly's major version gives the year, e.g. 24 gives 2024.
    /// </summary>
    private static readonly int RevitYear =
        2000 + typeof(Document).Assembly.GetName().Version!.Major;

    /// Where a model's textures live.
    public static string TextureDir(string name, string source)
    {
        // The same source, compared without regard to case, always gives the same folder: the
        // name's slug, "_", then 8 lowercase hex digits taken from the first 4 bytes of the hash.
        var id = NetFramework.HashData(Encoding.UTF8.GetBytes((source ?? name).ToLowerInvariant()));
        return Path.Combine(LibraryRoot, "Textures", Naming.Slug(name) + "_" + NetFramework.ToHexString(id, 0, 4).ToLowerInvariant());
    }

    static string Unique(Document doc, string name, string file, string? library, bool beside = false)
    {
        var taken = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
        var models = new Dictionary<string, List<Family>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
        {
            taken[f.Name] = f;
            if (FamilyLayers.Read(f)?.Model is { } model)
            {
                if (!models.TryGetValue(model, out var list))
                    models[model] = list = new List<Family>();
                list.Add(f);
            }
        }

        for (var n = 1; ; n++)
        {
            var candidate = n == 1 ? name : $"{name} {n}";
            // Precedence reads this as !taken || (!beside && SameSource). A name held by a family
            // is free only when that family came from the same source, and never when a beside
            // name is wanted.
            var free = !taken.TryGetValue(candidate, out var occupant) ||
                       !beside && SameSource(occupant, file, library);
            // A model recorded under the candidate name takes it too.
            var by = !models.TryGetValue(candidate, out var owners) ||
                     !beside && owners.Any(f => SameSource(f, file, library));
            if (free && by) return candidate;
        }
    }

    /// The converter's report beside its converted file cannot name the
    /// model it came from when a formatter wrote the model on the way.
    /// Remember the file the user chose, so the project can say.
    static void Original(ConvertedModel model, string work, string file)
    {
        model.Input = file;
        var report = Path.Combine(work, "report.json");
        var json = JsonNode.Parse(File.ReadAllText(report))!;
        json["Input"] = file;
        File.WriteAllText(report, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    static bool SameSource(Family family, string file, string? library)
    {
        var r = FamilyLayers.Read(family);
        if (r is null) return false;

        // A library model is the same model when its library id is.
        // Beyond that only the file's path decides, as read from the
        // converter report the family was built from.
        if (library is not null || r.Library is not null)
            return r.Library == library;

        try
        {
            // The recorded report must still exist and be a report. Any failure reading it counts
            // as a different source, never as the same one.
            var path = CacheFolders.IsReport(r.Source) && File.Exists(r.Source)
                ? ConvertedModel.Load(r.Source).Input : null;
            return path is not null &&
                   string.Equals(Path.GetFullPath(path), Path.GetFullPath(file),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// Gives each of the model's own materials a fresh appearance asset
    /// built from its look. The asset a material had before is deleted
    /// when no material uses it any more.
    public static void Renew(
        Document doc,
        Application app,
        List<ElementId> own,
        Dictionary<string, ModelFamilyBuilder.Look> looks)
    {
        foreach (var id in own)
        {
            if (doc.GetElement(id) is not Material material)
                continue;
            if (!looks.TryGetValue(material.Name, out var look))
                continue;

            var prior = material.AppearanceAssetId;
            material.AppearanceAssetId = Appearance.CreatePrism(
                doc, app, material.Name,
                look.Texture, look.Diffuse, look.Roughness, look.TileU, look.TileV, look.Cutout).Id;
            material.UseRenderAppearanceForShading = true;
            if (look.Diffuse is not null && look.Texture is null)
                material.Color = new Color(
                    (byte)(look.Diffuse[0] * 255), (byte)(look.Diffuse[1] * 255), (byte)(look.Diffuse[2] * 255));
            look.Slot.Write(material);

            // This is checked after the material has its new asset, so the material itself no
            // longer counts as a user of the old one.
            var stillUsed = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Any(other => other.AppearanceAssetId == prior);
            if (prior != ElementId.InvalidElementId && !stillUsed)
                doc.Delete(prior);
            Log.Info($"  {material.Name}: look renewed");
        }
    }

    /// Records the model on its family, with the project material each
    /// of its layers uses.
    public static void Record(
        Document doc, Family family, FamilyLayers record, Dictionary<string, string> materials)
    {
        var everything = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();

        record.Layers.Clear();
        // Layers are matched by exact material name, first match wins. A layer whose material is
        // not in the project is left out, and clearing first drops entries from an earlier record.
        foreach (var (general, name) in materials)
            if (everything.FirstOrDefault(m => m.Name == name) is { } hit)
                record.Layers[general] = hit.UniqueId;

        record.Write(family);
    }

    /// Names that say nothing about the model: ids, generic stems,
    /// format and export suffixes, and folders named after formats or
    /// the user's own places.
    static readonly Regex idLike = new(@"^[0-9A-Fa-f]{2,}(-[0-9A-Fa-f]{2,}){3,}$");
    static readonly Regex genericStem = new(@"^(model|scene|mesh|object|untitled|export|default|file)[ _\-]?\d*$", RegexOptions.IgnoreCase);
    static readonly Regex formatSuffix = new(@"[ _\-]+(fbx|obj|gltf|glb|dae|3ds|max|usdz?|usd[ac]|skp|sketchup|3dm|rhino|blend|blender|vray|corona)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Both parts are optional, so a stem without them is left unchanged; "tree.rpc_temp" becomes
    /// "tree".
    /// </summary>
    static readonly Regex rpcSuffix = new(@"(\.rpc)?([ _.\-]temp)?$", RegexOptions.IgnoreCase);
    static readonly Regex formatFolder = new(@"^(fbx|obj|gltf|glb|dae|usdz?|blend|blender|max|skp|models?|assets?|3d|meshes|mesh|source)$", RegexOptions.IgnoreCase);
    static readonly Regex userFolder = new(@"^(downloads?|desktop|documents|my documents|temp|tmp)$", RegexOptions.IgnoreCase);

    static string ModelName(string file, ConvertedModel model)
    {
        var raw = formatSuffix.Replace(RawName(file, model), "");
        return raw;
    }

    /// A model name is a file name: empty becomes "Unnamed", long names
    /// are cut, and a name Windows will not take gets " model" added.
    private static string FileSafe(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return "Unnamed";
        // A 200-character name is cut to 150 characters, then trimmed again.
        if (name.Length > 150) name = name.Substring(0, 150).Trim();
        if (!Naming.IsFileName(name)) name += " model";
        return name;
    }

    private static string RawName(string file, ConvertedModel model)
    {
        var stem = Path.GetFileNameWithoutExtension(file);

        // A stem is kept as written unless, without its RPC and temp ending, it looks like an id,
        // or unless it is a generic word.
        if (!idLike.IsMatch(rpcSuffix.Replace(stem, "")) && !genericStem.IsMatch(stem))
            return Naming.Clean(stem.Replace('_', ' '));

        stem = rpcSuffix.Replace(stem, "");

        // Converter and formatter leftovers keep the model's own writing
        // in the textures' names, which are the common start of these.
        var textures = model.Materials.Select(m => m.Name).ToList();
        if (textures.Count > 1)
        {
            // This is the common start of all texture names. "Oak_Bark" and "Oak_Leaves" give
            // "Oak_", which trims to "Oak". It needs at least two names and three characters left.
            var shared = textures.Aggregate(
                (a, b) => a.Substring(0, a.TakeWhile((ch, i) => i < b.Length && ch == b[i]).Count()))
                .TrimEnd('_', ' ', '-');
            if (shared.Length >= 3) return Naming.Clean(shared.Replace('_', ' '));
        }

        // A model under the handout's own formats and assets folders:
        // the folder above them names the model, unless it is one of
        // the user's own places.
        var folder = new FileInfo(file).Directory;
        while (folder is not null && formatFolder.IsMatch(folder.Name)) folder = folder.Parent;
        var candidate = folder?.Parent is not null && !userFolder.IsMatch(folder.Name)
            ? folder.Name : stem;

        return Naming.Clean(candidate.Replace('_', ' '));
    }

    /// The Entourage family template for this Revit. A template named
    /// for Entourage under Revit's template folders is preferred; only
    /// when there is none are the other templates opened to find one
    /// whose category is Entourage. That one is kept on disk for the
    /// next session and checked again before it is used.
    public static string EntourageTemplate(Application app)
    {
        if (entourage is not null && File.Exists(entourage)) return entourage;

        var where = new[]
        {
            app.FamilyTemplatePath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT " + app.VersionNumber, "Family Templates"),
        };

        // The search goes at most 5 folders deep and skips folders it cannot read.
        var order = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 5 };

        // Templates named for Entourage first; one with Metric in its
        // path comes last.
        foreach (var root in where)
        {
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                var found = NetFramework.EnumerateFiles(root, "*Entourage.rft", order)
                    .OrderBy(p => p.Contains("Metric") ? 1 : 0).FirstOrDefault();
                if (found is { } bundled)
                {
                    entourage = bundled;
                    return bundled;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"family templates not readable in {root}", ex);
            }
        }

        if (noTemplate)
            throw new ImportFailure("No Entourage family template was found for this Revit, so the model cannot be brought in.");

        // The template found by category is kept per Revit version, so the slow search runs once
        // across sessions.
        var kept = Path.Combine(Log.Dir, "entourage-template-" + app.VersionNumber + ".txt");
        // each template is opened at most once in this search
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (File.Exists(kept))
            {
                var saved = File.ReadAllText(kept).Trim();
                // The kept path is opened and checked again, so a moved or replaced template is
                // not used.
                if (saved is { Length: > 0 } && File.Exists(saved) && IsEntourage(app, saved))
                {
                    entourage = saved;
                    return saved;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("kept template not readable: " + Log.Private(ex));
        }

        foreach (var root in where)
        {
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                // Templates named for RPC come last.
                var candidate = NetFramework.EnumerateFiles(root, "*.rft", order)
                    .OrderBy(p => Path.GetFileName(p).IndexOf("RPC", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                    .Where(p => tried.Add(Path.GetFullPath(p)) && IsEntourage(app, p))
                    .FirstOrDefault();
                if (candidate is null) continue;

                Log.Info("Entourage template found by its category: " + candidate);
                try { File.WriteAllText(kept, candidate); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Info("template not kept: " + Log.Private(ex));
                }
                entourage = candidate;
                return candidate;
            }
            catch (Exception ex)
            {
                Log.Error($"family templates not readable in {root}", ex);
                continue;
            }
        }

        Log.Info("no Entourage template under " + string.Join(" or ", where));

        noTemplate = true;
        throw new ImportFailure("No Entourage family template was found for this Revit, so the model cannot be brought in.");
    }

    /// Whether a template makes a one-level-based Entourage family, as
    /// the family Revit creates from it says.
    private static bool IsEntourage(Application app, string template)
    {
        Document? document = null;
        try
        {
            // Opening a family document from the template is how its category and placement are
            // learned. Any failure counts as not Entourage, and the document is always closed
            // unsaved.
            document = app.NewFamilyDocument(template);
            var family = document?.OwnerFamily;
            return family?.FamilyCategory?.BuiltInCategory == BuiltInCategory.OST_Entourage &&
                   family.FamilyPlacementType == FamilyPlacementType.OneLevelBased;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            try { document?.Close(false); } catch (Exception) { }
        }
    }
}
