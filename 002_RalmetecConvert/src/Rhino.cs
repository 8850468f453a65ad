namespace Ralmetec.Convert;

using System.Drawing;
using System.Numerics;
using global::Rhino;
using global::Rhino.Collections;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using global::Rhino.Render;
using global::Rhino.FileIO;

/// <summary>Reads a Rhino .3dm model (rhino3dm gives version and archive level) and writes the standard temporary pair.</summary>
static class Rhino
{
    public static SourceModel ToObj(string input, string dir, long maxTriangles)
    {
        using var file = Open(input);
        var application = file.ApplicationName?.Trim();
        var model = new SourceModel
        {
            Up = "z",
            Reader = $"rhino3dm {typeof(File3dm).Assembly.GetName().Version?.ToString(3)}" + (string.IsNullOrEmpty(application) ? "" : $" ({application} file)"),
        };
        (model.Unit, var scale) = Unit(file.Settings.ModelUnitSystem);
        // With no unit, the scale stays 1 and the raw numbers pass through unchanged.
        if (model.Unit is null)
            model.Warnings.Add("The Rhino file has no length unit set, so its size was judged from its proportions.");

        // The reader is disposed before the file, because using declarations release in reverse
        // order.
        using var reader = new Reader(file, input, dir, scale, maxTriangles, model.Warnings);
        reader.Run();
        model.Obj = reader.ObjPath;
        return model;
    }

    /// <summary>
    /// rhino3dm throws a .NET exception for both a newer archive and a damaged file,
    /// so the archive version is as close as we get to naming the cause.
    /// </summary>
    static File3dm Open(string input)
    {
        if (!File.Exists(input))
            throw new FileNotFoundException("The Rhino file was not found.", input);

        File3dm? opened = null;
        Exception? reason = null;
        try { opened = File3dm.Read(input); }
        catch (Exception e) { reason = e; }
        if (opened is not null) return opened;

        var version = 0;
        // The read failure is kept as the cause, and a failure to read the version only fills in
        // when there was none.
        try { version = File3dm.ReadArchiveVersion(input); } catch (Exception e) { reason ??= e; }
        reason ??= new InvalidDataException($"rhino3dm read nothing from the file (archive version {version})");
        // Archive versions are ten times the major release, so 90 is reported as Rhino 9.
        if (version >= 90)
            throw new ConvertFailure($"This Rhino file was saved by Rhino {version / 10}, which this reader does not support yet, so save it from Rhino as a Rhino 8 file and try again.", reason);
        throw new ConvertFailure("This Rhino file could not be read and may be damaged or incomplete, so open it in Rhino, save it again and try once more.", reason);
    }

    /// <summary>Units the export can name are kept as they are; any other is converted to millimetres.</summary>
    static (string?, double) Unit(UnitSystem units) => units switch
    {
        UnitSystem.Millimeters => ("mm", 1),
        UnitSystem.Centimeters => ("cm", 1),
        UnitSystem.Meters => ("m", 1),
        UnitSystem.Inches => ("in", 1),
        UnitSystem.Feet => ("ft", 1),
        UnitSystem.Angstroms => ("mm", 0.0000001),
        UnitSystem.Nanometers => ("mm", 0.000001),
        UnitSystem.Microns => ("mm", 0.001),
        UnitSystem.Decimeters => ("mm", 100),
        UnitSystem.Dekameters => ("mm", 10000),
        UnitSystem.Hectometers => ("mm", 100000),
        UnitSystem.Kilometers => ("mm", 1000000),
        UnitSystem.Megameters => ("mm", 1e9),
        UnitSystem.Gigameters => ("mm", 1e12),
        UnitSystem.Microinches => ("mm", 0.0000254),
        UnitSystem.Mils => ("mm", 0.0254),
        UnitSystem.Yards => ("mm", 914.4),
        UnitSystem.Miles => ("mm", 1609344),
        UnitSystem.PrinterPoints => ("mm", 25.4 / 72),
        UnitSystem.PrinterPicas => ("mm", 25.4 / 6),
        UnitSystem.NauticalMiles => ("mm", 1852000),
        UnitSystem.AstronomicalUnits => ("mm", 1.495978707e14),
        UnitSystem.LightYears => ("mm", 9.4607304725808e18),
        UnitSystem.Parsecs => ("mm", 3.085677581491367e19),
        _ => (null, 1),
    };

    /// <summary>Counts the model against the triangle budget, then writes it.</summary>
    sealed class Reader : IDisposable
    {
        static readonly Guid PictureFrameData = new("3F460FF7-9289-4FC0-BF66-7D7B7DC658BF");

        readonly File3dm file;
        readonly string modelDir;
        /// <summary>Where files embedded in the Rhino file are written, kept separate from the user's own folder.</summary>
        readonly string embeddedDir;
        readonly string[] roots;
        readonly double scale;
        readonly long maxTriangles;
        readonly ObjSink sink;
        readonly List<string> warnings;
        readonly Dictionary<int, Layer> layers = [];
        readonly Dictionary<Guid, Layer> layersById = [];
        readonly Dictionary<int, bool> layerShown = [];
        readonly Dictionary<int, Material> materials = [];
        readonly Dictionary<Guid, InstanceDefinitionGeometry> blocks = [];
        readonly Dictionary<Guid, File3dmObject> blockObjects = [];
        readonly HashSet<Guid> expanding = [];
        readonly Dictionary<Guid, Mesh?> subdMeshes = [];
        readonly Dictionary<string, Slot> slots = [];
        readonly HashSet<string> slotNames = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string?> found = new(StringComparer.OrdinalIgnoreCase);
        readonly SortedSet<string> missing = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<Guid> unmeshed = [];
        readonly HashSet<Guid> emptyBlocks = [];
        readonly Dictionary<Guid, long> blockTriangles = [];
        readonly HashSet<Guid> counting = [];
        readonly HashSet<Guid> walked = [];
        readonly List<Vector3> points = [], normals = [];
        readonly List<Vector2> uvs = [];
        readonly List<int> corners = [];
        List<File3dmEmbeddedFile>? embedded;
        Dictionary<string, string>? nearby;
        bool anyUv, allNormals;

        public Reader(File3dm file, string input, string dir, double scale, long maxTriangles, List<string> warnings)
        {
            this.file = file;
            this.scale = scale;
            this.maxTriangles = maxTriangles;
            this.warnings = warnings;
            this.modelDir = Path.GetDirectoryName(Path.GetFullPath(input))!;
            this.roots = [modelDir];
            this.embeddedDir = Path.Combine(dir, "embedded");
            this.sink = new(dir, maxTriangles);
        }

        public string ObjPath => sink.ObjPath;

        public void Run()
        {
            foreach (var layer in file.AllLayers) { layers[layer.Index] = layer; layersById[layer.Id] = layer; }
            foreach (var m in file.AllMaterials) materials[m.Index] = m;
            foreach (var b in file.AllInstanceDefinitions) blocks[b.Id] = b;
            // Block contents are indexed only when the file defines blocks. They are skipped at
            // top level, where they are drawn only through references.
            if (blocks.Count > 0)
                foreach (var o in file.Objects)
                    if (o.Attributes.IsInstanceDefinitionObject)
                        blockObjects[o.Attributes.ObjectId] = o;

            var planned = Planned();
            // The budget is checked before any geometry is meshed or written, so an oversized
            // model fails early.
            if (planned > maxTriangles) throw Budget.TooLarge(planned, false);

            var at = new Placement(Transform.Identity, scale);
            foreach (var o in file.Objects)
                if (!o.Attributes.IsInstanceDefinitionObject)
                    Place(o, at, null, 0);

            if (unmeshed.Count > 0)
                warnings.Add(unmeshed.Count == 1
                    ? "1 object had no render mesh and was left out; open the file in Rhino, shade it and save it again to include it."
                    : $"{unmeshed.Count} objects had no render mesh and were left out; open the file in Rhino, shade it and save it again to include them.");
            if (emptyBlocks.Count > 0)
                warnings.Add((emptyBlocks.Count == 1 ? "1 block had" : $"{emptyBlocks.Count} blocks had")
                    + " no geometry stored in the file (blocks linked to other files are not included), so "
                    + (emptyBlocks.Count == 1 ? "its" : "their") + " instances were left out.");
            if (missing.Count > 0)
                warnings.Add((missing.Count == 1 ? "1 texture was not found: " : $"{missing.Count} textures were not found: ")
                    + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? " and more" : "")
                    + ". Put the images next to the Rhino file and convert again.");
            // This is checked after the warnings are added. An empty result is an error, worded by
            // whether meshes were missing.
            if (sink.Triangles == 0)
                throw new ConvertFailure(unmeshed.Count > 0
                    ? $"This Rhino file has nothing visible with a render mesh ({unmeshed.Count} objects had none), so open it in Rhino, shade it and save it again."
                    : "This Rhino file has no visible surfaces or meshes to convert.", null);
        }

        /// <summary>Everything that would be written, triangles only, worked out before anything is held in memory.</summary>
        long Planned()
        {
            var total = 0L;
            foreach (var o in file.Objects)
                if (!o.Attributes.IsInstanceDefinitionObject)
                    total = Budget.Sum(total, Count(o, 0));
            return total;
        }

        /// <summary>The triangles this object would produce, without building anything.</summary>
        long Count(File3dmObject o, int depth)
        {
            if (!Shown(o.Attributes)) return 0;
            try
            {
                switch (o.Geometry)
                {
                    case InstanceReferenceGeometry instance:
                        return BlockTriangles(instance.ParentIdefId, depth);
                    case Mesh mesh:
                        return Triangles(mesh);
                    case Brep brep:
                        // Faces are counted the same way Place picks them, render mesh first, then
                        // default.
                        return brep.Faces.Aggregate(0L, (n, f) => Budget.Sum(n, Triangles(f.GetMesh(MeshType.Render) ?? f.GetMesh(MeshType.Default))));
                    case Extrusion ext:
                        return Triangles(ext.GetMesh(MeshType.Render) ?? ext.GetMesh(MeshType.Default));
                    case SubD subd:
                    {
                        // Counted at the subdivision level the mesh will be built at, two triangles to a quad.
                        var faces = subd.Faces.Count;
                        var level = 3;
                        while (level > 1 && faces * Math.Pow(4, level) > 250000) level--;
                        return 2L * faces * (long)Math.Pow(4, level);
                    }
                }
            }
            catch (Exception) { }
            return 0;
        }

        long BlockTriangles(Guid id, int depth)
        {
            if (blockTriangles.TryGetValue(id, out var known)) return known;
            // A block already on the counting path, one nested deeper than 32, or one with no
            // definition counts as zero. This stops a self-containing block from recursing
            // forever.
            if (depth > 32 || !blocks.TryGetValue(id, out var block) || !counting.Add(id)) return 0;
            var total = 0L;
            foreach (var child in block.GetObjectIds())
                if (blockObjects.TryGetValue(child, out var o)) total = Budget.Sum(total, Count(o, depth + 1));
            counting.Remove(id);
            // Cached even when zero, so Expand can tell that an empty block need not be walked
            // again.
            return blockTriangles[id] = total;
        }

        /// <summary>Quads count as two, the same as when they are written as triangle pairs.</summary>
        static long Triangles(Mesh? m) => m is null ? 0 : m.Faces.TriangleCount + 2L * m.Faces.QuadCount;

        public void Dispose()
        {
            sink.Dispose();
            // The sink is disposed first. The extracted images are removed afterwards, and a
            // folder that cannot be deleted is left rather than failing the conversion.
            try { if (Directory.Exists(embeddedDir)) Directory.Delete(embeddedDir, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        void Place(File3dmObject o, Placement at, Parent? parent, int depth)
        {
            var a = o.Attributes;
            if (!Shown(a)) return;
            if (IsPictureFrame(a, o.Geometry, parent)) return;

            switch (o.Geometry)
            {
                case InstanceReferenceGeometry instance:
                    Expand(a, instance, at, parent, depth);
                    break;
                case Mesh mesh:
                    Write(o, a, parent, at, [mesh]);
                    break;
                case Brep brep:
                    Write(o, a, parent, at, brep.Faces.Select(f => f.GetMesh(MeshType.Render) ?? f.GetMesh(MeshType.Default)));
                    break;
                case Extrusion e:
                    var em = e.GetMesh(MeshType.Render) ?? e.GetMesh(MeshType.Default);
                    // An extrusion with no stored mesh tries the meshes on its Brep faces.
                    Write(o, a, parent, at, em is null ? (e.ToBrep(false)?.Faces.Select(f => f.GetMesh(MeshType.Render) ?? f.GetMesh(MeshType.Default))) ?? [] : [em]);
                    break;
                case SubD subd:
                    // SubD meshes are cached by object id, so a SubD placed by many block
                    // references is subdivided once.
                    if (!subdMeshes.TryGetValue(a.ObjectId, out var sm)) subdMeshes[a.ObjectId] = sm = SubDMesh(subd);
                    Write(o, a, parent, at, [sm]);
                    break;
                case Surface:
                    unmeshed.Add(a.ObjectId);
                    break;
            }
        }

        /// <summary>Hidden objects, objects on layout pages and objects on hidden layers are left out.</summary>
        bool Shown(ObjectAttributes a) => a.Visible && a.Mode != ObjectMode.Hidden && a.Space != ActiveSpace.PageSpace && LayerShown(a.LayerIndex);

        /// <summary>
        /// True for a picture frame: a single flat face carrying the picture frame user data, with a bitmap on its material.
        /// On a PBR material the map is on <c>Material.PhysicallyBased</c>, which <c>Material.GetBitmapTexture</c> does not see, so
        /// both paths are checked.
        /// </summary>
        bool IsPictureFrame(ObjectAttributes a, GeometryBase g, Parent? parent)
        {
            try
            {
                if (!a.UserData.Contains(PictureFrameData)) return false;
                var planar = g is Brep brep
                    ? brep.Faces.Count == 1 && brep.Faces[0].IsPlanar()
                    : g is Mesh mesh && Flat(mesh);
                return planar && materials.TryGetValue(MaterialIndex(a, parent), out var m)
                    && (Usable(m.GetBitmapTexture()) is not null
                        || IsPhysicallyBased(m) && Usable(m.PhysicallyBased.GetTexture(TextureType.Bitmap)) is not null);
            }
            catch (Exception) { return false; }
        }

        static bool Flat(Mesh m)
        {
            // Vertices come as x, y, z floats, so vertex i starts at 3 * i.
            var v = m.Vertices.ToFloatArray();
            Vector3 At(int i) => new(v[3 * i], v[3 * i + 1], v[3 * i + 2]);
            var f = m.Faces.ToIntArray(true);
            if (f.Length < 3) return false;
            var origin = At(f[0]);
            var n = Vector3.Cross(At(f[1]) - origin, At(f[2]) - origin);
            // A degenerate first triangle gives no plane, so the mesh is not treated as flat.
            if (n.Length() == 0) return false;
            n = Vector3.Normalize(n);
            var reach = 0f;
            var off = 0f;
            for (var i = 0; i < v.Length / 3; i++)
            {
                reach = Math.Max(reach, (At(i) - origin).Length());
                off = Math.Max(off, Math.Abs(Vector3.Dot(At(i) - origin, n)));
            }
            // Flat means every vertex lies within 0.01% of the span from the first vertex off the
            // first face's plane. For example, a 1,000 mm wide face may deviate by at most 0.1 mm.
            return off <= 0.0001f * reach;
        }

        bool LayerShown(int index)
        {
            if (layerShown.TryGetValue(index, out var known)) return known;
            layerShown[index] = true; // breaks a cycle before the answer is known
            return layerShown[index] = !layers.TryGetValue(index, out var layer)
                || (layer.IsVisible && (layer.ParentLayerId == Guid.Empty || !layersById.TryGetValue(layer.ParentLayerId, out var parent) || LayerShown(parent.Index)));
        }

        /// <summary>A block's objects are drawn in its own space, then carried by each instance's placement.</summary>
        void Expand(ObjectAttributes a, InstanceReferenceGeometry instance, Placement at, Parent? parent, int depth)
        {
            if (!blocks.TryGetValue(instance.ParentIdefId, out var block)) { emptyBlocks.Add(instance.ParentIdefId); return; }
            // A block already walked and known to hold nothing is not walked again.
            if (!walked.Add(block.Id) && blockTriangles.GetValueOrDefault(block.Id, -1) == 0) return;
            // The set holds the blocks on the current nesting path, and is cleared on the way out
            // so the same block can appear again in sibling references.
            if (depth > 32 || !expanding.Add(block.Id)) return; // contained in itself at some level; the cycle adds nothing
            // Contents set to ByParent take the reference's material and display colour.
            var p = new Parent(MaterialIndex(a, parent), DisplayColor(a, parent));
            // The instance transform is applied first, then the enclosing placement, so nested
            // blocks compose from the inside out.
            var placed = new Placement(at.Transform * instance.Xform, scale);
            var drawn = false;
            foreach (var id in block.GetObjectIds())
                if (blockObjects.TryGetValue(id, out var child)) { drawn = true; Place(child, placed, p, depth + 1); }

            if (!drawn) emptyBlocks.Add(block.Id);
            expanding.Remove(block.Id);
        }

        void Write(File3dmObject o, ObjectAttributes a, Parent? parent, Placement at, IEnumerable<Mesh?> meshes)
        {
            // Null and empty meshes are dropped here. An object left with none is counted as
            // unmeshed rather than written.
            var valid = meshes.Where(m => m is not null && m.Vertices.Count > 0 && m.Faces.Count > 0).ToList();
            if (valid.Count == 0) { unmeshed.Add(a.ObjectId); return; }
            var slot = SlotFor(a, parent);
            var (mapping, xform) = Mapping(o, a, slot);
            // These buffers are reused object to object, and each Write sends one object's meshes
            // as one mesh.
            points.Clear(); uvs.Clear(); normals.Clear(); corners.Clear();
            anyUv = false; allNormals = true;
            foreach (var m in valid) Add(Mapped(m!, mapping, xform), at, slot.Uvw);
            // UVs are written when any part has them, but normals only when every part has them.
            // Parts without normals would otherwise carry zero vectors.
            sink.Mesh(slot.Index, points, anyUv ? uvs : null, allNormals ? normals : null, corners);
        }

        void Add(Mesh mesh, Placement at, Matrix3x2? uvw)
        {
            var n = mesh.Vertices.Count;
            var offset = points.Count;
            var p = mesh.Vertices.ToFloatArray();
            var u = mesh.TextureCoordinates.Count == n ? mesh.TextureCoordinates.ToFloatArray() : null;
            var nf = mesh.Normals.Count == n ? mesh.Normals.ToFloatArray() : null;
            // A non-finite value is a malformed model, and would poison the box and everything compared against it.
            if (u is not null && !u.All(float.IsFinite)) u = null;
            if (nf is not null && !nf.All(float.IsFinite)) nf = null;
            var f = mesh.Faces.ToIntArray(true);
            for (var i = 0; i < n; i++)
            {
                points.Add(at.Point(p[3 * i], p[3 * i + 1], p[3 * i + 2]));
                var t = u is not null ? new Vector2(u[2 * i], u[2 * i + 1]) : Vector2.Zero;
                // The tiling is applied even to zero UVs, which keeps every vertex in one UV
                // space.
                uvs.Add(uvw is { } m ? Vector2.Transform(t, m) : t);
                normals.Add(nf is not null ? at.Normal(nf[3 * i], nf[3 * i + 1], nf[3 * i + 2]) : Vector3.Zero);
            }
            anyUv |= u is not null;
            allNormals &= nf is not null;
            // The faces are already triangulated, and the i + 2 guard ignores a trailing partial
            // triple.
            for (var i = 0; i + 2 < f.Length; i += 3)
            {
                corners.Add(offset + f[i]);
                // A mirrored transform turns its parts inside out, so their winding turns with them.
                corners.Add(offset + f[i + (at.Mirrored ? 2 : 1)]);
                corners.Add(offset + f[i + (at.Mirrored ? 1 : 2)]);
            }
        }

        /// <summary>
        /// Subdivides a copy of the SubD, staying under about 250,000 faces, and moves the refined control net onto the limit surface.
        /// </summary>
        static Mesh? SubDMesh(SubD subd)
        {
            try
            {
                var work = (SubD)subd.Duplicate();
                var level = 3;
                while (level > 1 && work.Faces.Count * Math.Pow(4, level) > 250000) level--;
                if (!work.Subdivide(level)) return null;

                // A point shared by several faces arrives once per face, so the limit position is kept per control point and reused.
                var limit = new Dictionary<(float, float, float), Point3d>();
                // Keys are rounded to float so the doubles read back from the mesh match the net
                // points they came from.
                for (var v = work.Vertices.First; v is not null; v = v.Next) limit[Key(v.ControlNetPoint)] = v.SurfacePoint();

                var mesh = Mesh.CreateFromSubDControlNetWithTextureCoordinates(work) ?? Mesh.CreateFromSubDControlNet(work);
                if (mesh is null) return null;
                var keys = new (float, float, float)[mesh.Vertices.Count];
                for (var i = 0; i < keys.Length; i++)
                {
                    keys[i] = Key(mesh.Vertices.Point3dAt(i));
                    // A vertex with no matching control point keeps its control-net position.
                    if (limit.TryGetValue(keys[i], out var q)) mesh.Vertices.SetVertex(i, q);
                }

                // The points have moved, so the normals are rebuilt from the faces, area weighted.
                var area = new Dictionary<(float, float, float), Vector3d>();
                var faces = mesh.Faces.ToIntArray(true);
                for (var i = 0; i + 2 < faces.Length; i += 3)
                {
                    var a = mesh.Vertices.Point3dAt(faces[i]);
                    var b = mesh.Vertices.Point3dAt(faces[i + 1]);
                    var c = mesh.Vertices.Point3dAt(faces[i + 2]);
                    var n = Vector3d.CrossProduct(b - a, c - a);
                    // Sums are keyed by position rather than by index. Vertices split at a texture
                    // seam then get the same normal, which hides the seam in shading. Larger faces
                    // weigh more because the cross product grows with area.
                    for (var j = 0; j < 3; j++) area[keys[faces[i + j]]] = area.GetValueOrDefault(keys[faces[i + j]]) + n;
                }
                var normals = new Vector3f[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                {
                    var v = area.GetValueOrDefault(keys[i]);
                    var length = v.Length;
                    // A point with no non-zero face area still needs a unit normal, so +Z stands
                    // in.
                    normals[i] = length > 0 ? new Vector3f((float)(v.X / length), (float)(v.Y / length), (float)(v.Z / length)) : new Vector3f(0, 0, 1);
                }
                mesh.Normals.SetNormals(normals);
                return mesh;
            }
            catch (Exception) { return null; }
        }

        static (float, float, float) Key(Point3d p) => ((float)p.X, (float)p.Y, (float)p.Z);

        /// <summary>Where the object's material lives: its own, its layer's, or, with ByParent, the block reference's.</summary>
        int MaterialIndex(ObjectAttributes a, Parent? parent) => a.MaterialSource switch
        {
            ObjectMaterialSource.MaterialFromObject => a.MaterialIndex,
            ObjectMaterialSource.MaterialFromParent when parent is { } p => p.Material,
            _ => layers.TryGetValue(a.LayerIndex, out var layer) ? layer.RenderMaterialIndex : -1,
        };

        Color DisplayColor(ObjectAttributes a, Parent? parent) => a.ColorSource switch
        {
            ObjectColorSource.ColorFromObject => a.ObjectColor,
            ObjectColorSource.ColorFromParent when parent is { } p => p.Color,
            ObjectColorSource.ColorFromMaterial when materials.TryGetValue(MaterialIndex(a, parent), out var m) => m.DiffuseColor,
            _ => layers.TryGetValue(a.LayerIndex, out var layer) ? layer.Color : Color.White,
        };

        /// <summary>What a block reference hands on to contents set to ByParent.</summary>
        readonly record struct Parent(int Material, Color Color);

        /// <summary>A written material and how the surfaces using it take their texture.</summary>
        sealed record Slot(int Index, bool Textured, int Channel, Matrix3x2? Uvw);

        /// <summary>With no render material, the object's display colour becomes its material, black standing for the default grey.</summary>
        Slot SlotFor(ObjectAttributes a, Parent? parent)
        {
            if (materials.TryGetValue(MaterialIndex(a, parent), out var m)) return MaterialSlot(m);

            var c = DisplayColor(a, parent);
            // Black display colour stands for Rhino's default, so it is written as 0.8 grey and
            // named "Default" rather than as black.
            var black = c.R == 0 && c.G == 0 && c.B == 0;
            // A colour that comes from the object's layer is named after the layer path, so
            // objects on one layer share a material.
            var name = layers.TryGetValue(a.LayerIndex, out var layer) && layer.Color.ToArgb() == c.ToArgb()
                // Rhino's layer paths carry "::" as their separator and it would read as nested material paths downstream.
                ? layer.FullPath.Replace("::", " ")
                : black ? "Default" : $"Color {c.R:X2}{c.G:X2}{c.B:X2}";
            // The ARGB is part of the key, so two colours that happen to get the same name still
            // get separate materials.
            var key = $"color|{name}|{c.ToArgb()}";
            return slots.TryGetValue(key, out var s) ? s
                : slots[key] = new Slot(NewMaterial(name, black ? new Vector3(0.8f) : Rgb(c), 1, null), false, 1, null);
        }

        Slot MaterialSlot(Material m)
        {
            var key = "material|" + m.Index;
            if (slots.TryGetValue(key, out var s)) return s;

            // A physically based material keeps its colour and map on the PBR profile, so both are taken from there
            // before falling back to the legacy fields.
            var color = Rgb(m.DiffuseColor);
            // Legacy transparency 0 is fully opaque, 1 fully clear.
            var opacity = 1 - m.Transparency;
            Texture? tex = null;
            if (IsPhysicallyBased(m))
            {
                var pbr = m.PhysicallyBased;
                color = new(pbr.BaseColor.R, pbr.BaseColor.G, pbr.BaseColor.B);
                // Both factors are clamped so their product stays between 0 and 1.
                opacity = Math.Clamp(pbr.Opacity, 0, 1) * Math.Clamp(pbr.Alpha, 0, 1);
                tex = Usable(pbr.GetTexture(TextureType.Bitmap));
            }
            tex ??= Usable(m.GetBitmapTexture());
            var path = tex is null ? null : Find(tex);
            var uvw = path is null ? null : Uvw(tex!);
            // A channel id of zero or less falls back to channel 1.
            var channel = tex?.MappingChannelId > 0 ? tex.MappingChannelId : 1;
            // Materials alike in name, colour, opacity, map, tiling and channel share one slot. The tiling is part of it
            // because it is baked into the UVs of the surfaces that use the slot.
            var contentKey = $"content|{m.Name}|{color}|{opacity:0.####}|{path}|{uvw}|{channel}";
            if (!slots.TryGetValue(contentKey, out s))
                slots[contentKey] = s = new(NewMaterial(m.Name, color, opacity, path), path is not null, channel, uvw);
            // The slot is stored under the index key as well, so later lookups of this material
            // return before any texture search.
            return slots[key] = s;
        }

        int NewMaterial(string name, Vector3 color, double opacity, string? texture)
        {
            var clean = ObjSink.Clean(string.IsNullOrWhiteSpace(name) ? "Material" : name);
            var unique = clean;
            var n = 2;
            while (!slotNames.Add(unique)) unique = clean + "_" + n++;
            return sink.Material(unique, color, opacity, texture);
        }

        /// <summary>Whether the material's map lives on its physically based profile, which <c>GetBitmapTexture</c> does not read.</summary>
        static bool IsPhysicallyBased(Material m)
        {
            try { return m.IsPhysicallyBased; } catch (Exception) { return false; }
        }

        static Texture? Usable(Texture? t) => t is { Enabled: true } ? t : null;

        static Vector3 Rgb(Color c) => new(c.R / 255f, c.G / 255f, c.B / 255f);

        /// <summary>The map's own scale, offset and rotation, so a tiled map covers the surface it is draped over as Rhino draws it.</summary>
        static Matrix3x2? Uvw(Texture t)
        {
            try
            {
                var m = t.UvwTransform;
                // Only the 2D part is kept: the x and y rows give scale and rotation, and M03 and
                // M13 give the offset. The identity gives null, so untiled slots leave UVs
                // untouched.
                return t.ApplyUvwTransform && m != Transform.Identity
                    ? new((float)m.M00, (float)m.M10, (float)m.M01, (float)m.M11, (float)m.M03, (float)m.M13)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The object's own texture mapping on the material's channel, left out when there is none
        /// or when it only uses the surface parameters the mesh already carries.
        /// </summary>
        static (TextureMapping?, Transform) Mapping(File3dmObject o, ObjectAttributes a, Slot slot)
        {
            try
            {
                // Untextured slots skip mappings, because the UVs would not be used.
                if (!slot.Textured || !a.HasMapping) return (null, Transform.Identity);
                var mapping = o.GetTextureMapping(slot.Channel, out var transform);
                return mapping is null || mapping.MappingType is TextureMappingType.None or TextureMappingType.SurfaceParameters
                    ? (null, Transform.Identity)
                    : (mapping, transform);
            }
            catch (Exception) { return (null, Transform.Identity); }
        }

        static Mesh Mapped(Mesh mesh, TextureMapping? mapping, Transform xform)
        {
            if (mapping is null) return mesh;
            try
            {
                var m = mesh.DuplicateMesh();
                m.SetTextureCoordinates(mapping, xform, false);
                // A mapping that does not give every vertex a coordinate is dropped, and the mesh
                // keeps its own UVs.
                return m.TextureCoordinates.Count == m.Vertices.Count ? m : mesh;
            }
            catch (Exception) { return mesh; }
        }

        /// <summary>The on-disk position of a map's file, looking beside the model, then under the roots, recording it missing if it is nowhere.</summary>
        string? Find(Texture t)
        {
            string? full = null, relative = null;
            try { using var reference = t.FileReference; full = reference?.FullPath; relative = reference?.RelativePath; }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(full)) full = t.FileName;
            if (string.IsNullOrWhiteSpace(full)) return null;
            // Results are cached, misses included, so each map path is searched once per
            // conversion.
            if (found.TryGetValue(full, out var known)) return known;
            try { found[full] = Locate(full.Trim(), relative?.Trim()); } catch (Exception) { found[full] = null; }

            if (found[full] is null && TexturePaths.FileName(full) is { } name)
            {
                missing.Add(name);
                // A missing image still gets a path beside the model.
                if (TexturePaths.IsImage(name)) found[full] = Path.Combine(modelDir, name);
            }
            return found[full];
        }

        string? Locate(string raw, string? relative)
        {
            var name = TexturePaths.FileName(raw);
            // Only image files are textures.
            if (name is null || !TexturePaths.IsImage(name)) return null;

            // Search order: the stored full path, then the relative path, then an embedded copy,
            // then the bare name beside the model, then a scan of nearby folders.
            if ((TexturePaths.Inside(raw, modelDir, roots) ?? (string.IsNullOrEmpty(relative) ? null : TexturePaths.Inside(relative!, modelDir, roots)))
                is { } local) return local;

            // Then an image embedded in the Rhino file.
            if (Extract(raw, name) is { } embedded) return embedded;

            return TexturePaths.Inside(name, modelDir, roots) ?? Nearby(name);
        }

        string? Extract(string raw, string name)
        {
            // Embedded files without a name cannot be matched, so they are skipped.
            if (embedded is null)
            {
                try
                {
                    embedded = file.EmbeddedFiles
                        .Where(e => !string.IsNullOrEmpty(e.Filename)).ToList();
                }
                catch (Exception) { embedded = []; }
            }
            // An exact path match, with either slash, wins over a match on the file name alone.
            var item = embedded.FirstOrDefault(e => e.Filename.Replace('/', '\\').Equals(raw.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))
                ?? embedded.FirstOrDefault(e => string.Equals(TexturePaths.FileName(e.Filename), name, StringComparison.OrdinalIgnoreCase));
            if (item is null) return null;

            Directory.CreateDirectory(embeddedDir);
            var basename = ObjSink.Clean(Path.GetFileNameWithoutExtension(name));
            var ext = Path.GetExtension(name).ToLowerInvariant();
            var path = Path.Combine(embeddedDir, basename + ext);
            // An existing file of the same name is never overwritten; the copy becomes name_2,
            // name_3 and so on.
            for (var n = 2; File.Exists(path); n++) path = Path.Combine(embeddedDir, $"{basename}_{n}{ext}");

            return item.SaveToFile(path) && File.Exists(path) ? path : null;
        }

        string? Nearby(string name)
        {
            if (nearby is null)
            {
                nearby = new(StringComparer.OrdinalIgnoreCase);
                // The scan goes three folders deep and reads at most 20,000 files. The first image
                // found under a name is kept.
                try { foreach (var p in TexturePaths.Files(modelDir, 3).Take(20000)) if (TexturePaths.IsImage(p)) nearby.TryAdd(Path.GetFileName(p), p); }
                catch (Exception) { }
            }
            return nearby.GetValueOrDefault(name);
        }

        /// <summary>Where an instance lands and what shading side its geometry ends up on.</summary>
        sealed class Placement
        {
            public readonly Transform Transform;
            public readonly bool Mirrored;
            readonly bool plain;
            readonly double scale;
            // Cofactors of the upper 3x3 of the point matrix, which carry the normals.
            readonly double[] n = new double[9];

            public Placement(Transform transform, double scale)
            {
                Transform = transform;
                this.scale = scale;
                // With the identity transform, Point only applies the unit scale and Normal
                // returns its input unchanged.
                plain = transform == Transform.Identity;
                var m = transform;
                // Adjoint(M)[j][i] is the cofactor C[i][j], so transforming normals by it is transforming them by the inverse transpose.
                n[0] = m.M11 * m.M22 - m.M12 * m.M21; n[1] = m.M12 * m.M20 - m.M10 * m.M22; n[2] = m.M10 * m.M21 - m.M11 * m.M20;
                n[3] = m.M02 * m.M21 - m.M01 * m.M22; n[4] = m.M00 * m.M22 - m.M02 * m.M20; n[5] = m.M01 * m.M20 - m.M00 * m.M21;
                n[6] = m.M01 * m.M12 - m.M02 * m.M11; n[7] = m.M02 * m.M10 - m.M00 * m.M12; n[8] = m.M00 * m.M11 - m.M01 * m.M10;
                // A negative determinant is a reflection, which also flips the cofactors' direction.
                var det = m.M00 * n[0] + m.M01 * n[1] + m.M02 * n[2];
                Mirrored = det < 0;
                // Negating keeps normals pointing outward after a reflection. Corner order in Add
                // is swapped for the same case.
                if (Mirrored) for (var i = 0; i < 9; i++) n[i] = -n[i];
            }

            public Vector3 Point(float px, float py, float pz)
            {
                // The unit scale is applied after the transform, so block translations are scaled
                // too. For example, a 2 yd offset becomes 1,828.8 mm.
                if (plain) return new((float)(px * scale), (float)(py * scale), (float)(pz * scale));
                var t = Transform;
                var w = t.M30 * px + t.M31 * py + t.M32 * pz + t.M33;
                var k = scale / (w != 0 ? w : 1); // an affine matrix keeps w at 1, which a view/camera transform does not
                return new((float)((t.M00 * px + t.M01 * py + t.M02 * pz + t.M03) * k),
                           (float)((t.M10 * px + t.M11 * py + t.M12 * pz + t.M13) * k),
                           (float)((t.M20 * px + t.M21 * py + t.M22 * pz + t.M23) * k));
            }

            public Vector3 Normal(float nx, float ny, float nz)
            {
                if (plain) return new(nx, ny, nz);
                var v = new Vector3((float)(n[0] * nx + n[1] * ny + n[2] * nz),
                                    (float)(n[3] * nx + n[4] * ny + n[5] * nz),
                                    (float)(n[6] * nx + n[7] * ny + n[8] * nz));
                var length = v.Length();
                // A singular transform has all-zero cofactors, so the untransformed normal is kept
                // rather than dividing by zero.
                return length > 0 ? v / length : new(nx, ny, nz);
            }
        }
    }
}
