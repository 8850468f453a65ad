/*
 * Reads a 3ds Max scene into SceneObjects and returns only those with a mesh. Read resets the
 * shared ImportedScene and Materials state, loads the file's streams into MaxScene, builds one
 * object per node, then links parents, and releases MaxScene in a finally. Node follows the node's
 * references (0 transform controller, 1 object, 3 material) down through derived objects and turns
 * the base into an empty, a primitive or a mesh. EditableMesh and EditablePoly gather raw arrays
 * into a Mesh3d, which Build checks and turns into MeshData.
 */
using System.Buffers.Binary;

namespace Ralmetec.MaxReader;

/// <summary>
/// Walks a 3ds Max scene: every node becomes an object placed by its transform controller and
/// parented as in the scene; the node's object, followed through derived objects to its base,
/// gives the mesh (Editable Mesh, Editable Poly, the primitives) or an empty.
/// </summary>
internal static class Importer
{
    private const ulong NODE = 0x0001, PRS = 0x2005, EULER_XYZ = 0x2012, BOX = 0x10, SPHERE = 0x11, CYLINDER = 0x12, TORUS = 0x20;
    /// <summary>
    /// Object classes whose 0x08FE child is read as an Editable Mesh. A box, sphere or cylinder
    /// that has that child is taken from it and only reaches Primitives without one; TORUS is not
    /// listed, so a torus is always rebuilt.
    /// </summary>
    private static readonly HashSet<ulong> MeshHolders = [MaxScene.EDIT_MESH, BOX, SPHERE, CYLINDER, 0x16, 0x19, MaxScene.BOOLEAN];

    /// <summary>Reads the scene in the file and gives back its mesh objects.</summary>
    public static List<SceneObject> Read(byte[] file, Summary summary)
    {
        // These lists are static and shared, so they are emptied first; otherwise objects from an
        // earlier Read would come back in this result.
        ImportedScene.Clear();
        Materials.Produced.Clear();
        MaxScene.Load(MaxScene.ReadStreams(new OleFile(file)));
        try
        {
            // Keyed by chunk identity, so a parent is found only when GetNodeParent returns the
            // same chunk instance met here.
            var made = new Dictionary<Chunk, SceneObject>(ReferenceEqualityComparer.Instance);
            foreach (var node in MaxScene.SceneRoot!.Children)
            {
                if (MaxScene.GetGuid(node) != NODE || MaxScene.GetSuperId(node) != 1) continue;
                try
                {
                    // A PyError costs only that node, which is logged and left out; any other
                    // exception leaves Read, and MaxScene is still released.
                    if (Node(node, summary) is { } obj) made[node] = obj;
                }
                catch (PyError e) { Log.Warn($"{MaxScene.GetNodeName(node)} left out: {e.Message}"); }
            }
            // Parents are linked only after every node is built, since a child can come before its
            // parent. When the parent was left out, the child stays at the top.
            foreach (var (node, obj) in made)
                if (MaxScene.GetNodeParent(node) is { } parent && made.TryGetValue(parent, out var p)) obj.Parent = p;
            summary.Objects = ImportedScene.Objects.Count;
            return [.. ImportedScene.Objects.Where(o => o.Mesh != null)];
        }
        finally { MaxScene.Release(); }
    }

    private static SceneObject? Node(Chunk node, Summary summary)
    {
        var refs = Materials.References(node);
        Chunk? prs = Ref(refs, 0), mat = Ref(refs, 3);
        Chunk? obj = Base(Ref(refs, 1));
        string name = MaxScene.GetNodeName(node);
        ulong uid = obj == null ? 0 : MaxScene.GetGuid(obj);

        SceneObject made;
        // Tried in order: a missing or skippable object becomes a plain-axes empty, with each
        // skipped kind named once in the summary. Next come a stored Editable Mesh, then Editable
        // Poly, then the primitives rebuilt from their parameters.
        if (obj == null || MaxScene.Skippable.ContainsKey(uid))
        {
            if (obj != null && !summary.Skipped.Contains(MaxScene.Skippable[uid])) summary.Skipped.Add(MaxScene.Skippable[uid]);
            made = Empty(name, "PLAIN_AXES", prs);
        }
        else if (MeshHolders.Contains(uid) && obj.GetFirst(0x08FE) is { } mesh)
            made = Mesh(name, EditableMesh(mesh, uid == 0x19), mat, prs);
        else if (uid is MaxScene.EDIT_POLY or MaxScene.POLY_MESH && obj.GetFirst(0x08FE) is { } poly)
            made = Mesh(name, EditablePoly(poly), mat, prs);
        else
        {
            List<SceneObject>? primitive = uid switch
            {
                BOX => Primitives.CreateBox(node, obj, mat, prs),
                SPHERE => Primitives.CreateSphere(node, obj, mat, prs),
                CYLINDER => Primitives.CreateCylinder(node, obj, mat, prs),
                TORUS => Primitives.CreateTorus(node, obj, mat, prs),
                MaxScene.PLANE => Primitives.CreatePlane(node, obj, mat, prs),
                MaxScene.CONE => Primitives.CreateCone(node, obj, mat, prs),
                _ => null,
            };
            // Only the first object a primitive builder returns becomes made, so only it gets the
            // pivot and takes part in parenting.
            if (primitive != null) made = primitive[0];
            else
            {
                // Dummies become cube empties without a warning; any other unknown class is warned
                // about.
                if (uid != MaxScene.DUMMY) Log.Warn($"{name}: {MaxScene.GetClsName(obj)} is not a mesh the reader understands");
                made = Empty(name, "CUBE", prs);
            }
        }
        made.Pivot = Pivot(node);
        return made;
    }

    /// <summary>
    /// An index past the end reads as a missing reference, so short reference lists need no checks
    /// where Ref is called.
    /// </summary>
    private static Chunk? Ref(List<Chunk?> refs, int i) => i < refs.Count ? refs[i] : null;

    /// <summary>Derived objects (modifiers on top of an object) hold the base object last.</summary>
    private static Chunk? Base(Chunk? obj)
    {
        // A derived object points to what it modifies through its last reference. The walk stops
        // at another class or a null, or after 64 steps, so a looping chain still ends.
        for (int depth = 0; obj != null && MaxScene.GetGuid(obj) is 0x2032 or 0x2033 && depth < 64; depth++)
            obj = Materials.References(obj).LastOrDefault();
        return obj;
    }

    private static SceneObject Empty(string name, string display, Chunk? prs)
    {
        var obj = ImportedScene.Add(name, null);
        obj.EmptyDisplay = display;
        ImportedScene.SetWorld(obj, CreateMatrix(prs));
        return obj;
    }

    private static SceneObject Mesh(string name, MeshData mesh, Chunk? mat, Chunk? prs)
    {
        var obj = ImportedScene.Add(name, mesh);
        Materials.AdjustMaterial(obj, mat);
        // The controller matrix goes on the left of the world the object already holds, instead of
        // replacing it as Empty does.
        ImportedScene.SetWorld(obj, CreateMatrix(prs) * obj.World);
        return obj;
    }

    // ---- transforms ---------------------------------------------------------------------

    /// <summary>The node's transform controller as a matrix: position, then rotation, then scale
    /// (T * R * S); no controller, or one the reader does not know, gives the identity.</summary>
    public static Mat4 CreateMatrix(Chunk? prs)
    {
        if (prs == null || MaxScene.GetGuid(prs) != PRS) return Mat4.Identity();
        var refs = Materials.References(prs);
        var p = Position(Ref(refs, 0));
        var s = Scale(Ref(refs, 2));
        return Mat4.Translation(p[0], p[1], p[2]) * Rotation(Ref(refs, 1)) * Mat4.Scale(s[0], s[1], s[2]);
    }

    private static double[] Position(Chunk? ctrl)
    {
        if (ctrl == null) return [0, 0, 0];
        ulong uid = MaxScene.GetGuid(ctrl);
        // Split controllers hold one float controller per axis, and a missing axis reads 0. Any
        // other controller is searched for three floats of 0x2503, and the origin is used without
        // them.
        if (uid is MaxScene.MATRIX_POS or MaxScene.FLOAT_POINT) return Floats3(ctrl, 0);
        return Values(ctrl, 0x2503, 3) ?? [0, 0, 0];
    }

    private static Mat4 Rotation(Chunk? ctrl)
    {
        if (ctrl == null) return Mat4.Identity();
        ulong uid = MaxScene.GetGuid(ctrl);
        if (uid is EULER_XYZ or MaxScene.MATRIX_ROT)
        {
            var a = Floats3(ctrl, 0);
            return Mat4.Euler(a[0], a[1], a[2]);
        }
        // Any other rotation controller is read as four floats of 0x2504 in the file's reversed
        // order; without them there is no rotation.
        return Values(ctrl, 0x2504, 4) is { } q ? Quaternion(q) : Mat4.Identity();
    }

    private static double[] Scale(Chunk? ctrl)
    {
        if (ctrl == null) return [1, 1, 1];
        if (MaxScene.GetGuid(ctrl) == MaxScene.MATRIX_SCL) return Floats3(ctrl, 1);
        // Split scale controllers default a missing axis to 1. Otherwise 0x2501 is tried, then
        // 0x2505, then unit scale.
        return Values(ctrl, 0x2501, 3) ?? Values(ctrl, 0x2505, 3) ?? [1, 1, 1];
    }

    /// <summary>A quaternion as the file keeps it, in reverse: w = q[3], x = q[2], y = q[1], z = q[0].</summary>
    private static Mat4 Quaternion(double[] q) => Mat4.Rotation(q[3], q[2], q[1], q[0]);

    /// <summary>Three float controllers (X, Y, Z); a missing one gives the fallback.</summary>
    private static double[] Floats3(Chunk ctrl, double fallback)
    {
        var refs = Materials.References(ctrl);
        var v = new double[3];
        for (int i = 0; i < 3; i++) v[i] = Ref(refs, i) is { } c && Values(c, 0x2501, 1) is { } f ? f[0] : fallback;
        return v;
    }

    /// <summary>The first <paramref name="count"/> floats of the chunk of that type, directly in the
    /// controller or in its key container (0x7127).</summary>
    private static double[]? Values(Chunk ctrl, int type, int count)
    {
        // The chunk sits either in the controller or one level down in its key container. A data
        // kind other than F32, or fewer than count floats, gives null so the caller's default
        // applies; asking three of four floats gives the first three.
        var c = ctrl.GetFirst(type) ?? ctrl.GetFirst(0x7127)?.GetFirst(type);
        if (c == null || c.DataKind != DataKind.F32 || Py.Len(c) < count) return null;
        return Py.Items(c)[..count];
    }

    /// <summary>The object's offset from its node: position 0x096A, rotation 0x096B, scale 0x096C.</summary>
    private static Mat4? Pivot(Chunk node)
    {
        double[]? Read(int type, int count) =>
            node.GetFirst(type) is { } c && c.DataKind == DataKind.F32 && Py.Len(c) >= count ? Py.Items(c)[..count] : null;
        var p = Read(0x096A, 3);
        var q = Read(0x096B, 4);
        var s = Read(0x096C, 3);
        // Null when the node has none of the three chunks, so an absent pivot differs from an
        // identity one. Any part that is missing defaults on its own.
        if (p == null && q == null && s == null) return null;
        p ??= [0, 0, 0];
        s ??= [1, 1, 1];
        return Mat4.Translation(p[0], p[1], p[2]) * (q == null ? Mat4.Identity() : Quaternion(q)) * Mat4.Scale(s[0], s[1], s[2]);
    }

    // ---- meshes -------------------------------------------------------------------------

    /// <summary>An Editable Mesh's 0x08FE: points, triangles with their material ids, map channels.</summary>
    private static MeshData EditableMesh(Chunk data, bool class19)
    {
        var m = new Mesh3d();
        long channel = 0;
        foreach (var c in data.Children)
        {
            var d = c.Own;
            switch (c.Type)
            {
                // A u32 count, then 12-byte records of three floats. Count caps the header at what
                // the data holds, e.g. 40 bytes give at most (40 - 4) / 12 = 3 points.
                case 0x0914: m.Verts = Floats(d, Count(d, 12) * 3); break;
                case 0x0912:
                    for (int f = 0, n = Count(d, 20); f < n; f++)
                    {
                        // Each 20-byte face record starts with 12 bytes holding three u32 point
                        // indices; its u16 material id is at byte 18.
                        var face = d.Slice(4 + 20 * f, 20);
                        m.Faces.Add(face[..12]);
                        m.Mats.Add(BinaryPrimitives.ReadUInt16LittleEndian(face[18..]));
                    }
                    break;
                // The channel number holds until the next one and is paired with every coordinate
                // block after it.
                case 0x0959 or 0x0924 when d.Length >= 4: channel = BinaryPrimitives.ReadUInt32LittleEndian(d); break;
                // Class 0x19 keeps map coordinates and map faces in 0x0916 and 0x0918, and other
                // classes keep them in 0x2394 and 0x2396. The paired case labels share one body.
                case 0x2394 when !class19:
                case 0x0916 when class19:
                    m.Maps.Add(channel);
                    m.Coords.Add(Floats(d, Count(d, 12) * 3));
                    break;
                case 0x2396 when !class19:
                case 0x0918 when class19:
                    var uv = new IndexLists();
                    for (int f = 0, n = Count(d, 12); f < n; f++) uv.Add(d.Slice(4 + 12 * f, 12));
                    m.UvIds.Add(uv);
                    break;
            }
        }
        return Build(m);
    }

    /// <summary>An Editable Poly's 0x08FE: points, polygons (or the older per-polygon containers),
    /// map channels.</summary>
    private static MeshData EditablePoly(Chunk data)
    {
        var m = new Mesh3d { Points = new IndexLists(), PointGroups = new IntList() };
        long channel = 0;
        foreach (var c in data.Children)
        {
            var d = c.Own;
            switch (c.Type)
            {
                case 0x0100:
                    int n = Count(d, 16);
                    m.Verts = new float[3 * n];
                    for (int i = 0; i < n; i++)
                        for (int k = 0; k < 3; k++) m.Verts[3 * i + k] = BinaryPrimitives.ReadSingleLittleEndian(d[(4 + 16 * i + 4 + 4 * k)..]);
                    break;
                case 0x011A: Polygons(d, m); break;
                case 0x0118:
                    // The older layout has one container per polygon: point indices in 0x0110
                    // after a u32 count, and a material group from 0x0130, 0 when that is absent.
                    if (c.GetFirst(0x0110) is { } points && points.Len >= 4)
                    {
                        m.Points.Add(points.Own.Slice(4, 4 * Count(points.Own, 4)));
                        m.PointGroups.Add(c.GetFirst(0x0130) is { Len: >= 2 } group ? BinaryPrimitives.ReadUInt16LittleEndian(group.Own) : 0);
                    }
                    break;
                case 0x0124 when d.Length >= 4: channel = BinaryPrimitives.ReadUInt32LittleEndian(d); break;
                case 0x0128:
                    m.Maps.Add(channel);
                    m.Coords.Add(Floats(d, Count(d, 12) * 3));
                    break;
                case 0x012B:
                    var uv = new IndexLists();
                    for (int at = 0; at + 4 <= d.Length;)
                    {
                        // Each map face is a u32 count k followed by k indices. A face that runs
                        // past the data ends the list there.
                        long k = BinaryPrimitives.ReadUInt32LittleEndian(d[at..]);
                        if (at + 4 + 4 * k > d.Length) break;
                        uv.Add(d.Slice(at + 4, (int)(4 * k)));
                        at += 4 + (int)(4 * k);
                    }
                    m.UvIds.Add(uv);
                    break;
            }
        }
        if (m.Points.Count > 0) m.SetPoints();
        return Build(m);
    }

    // Per polygon: u32 n, n vertex indices, u16 flags, then what the flags announce.
    private static void Polygons(ReadOnlySpan<byte> d, Mesh3d m)
    {
        if (d.Length < 4) return;
        long count = BinaryPrimitives.ReadUInt32LittleEndian(d);
        int at = 4;
        for (long p = 0; p < count && at + 4 <= d.Length; p++)
        {
            long n = BinaryPrimitives.ReadUInt32LittleEndian(d[at..]);
            if (at + 4 + 4 * n + 2 > d.Length) break;
            var corners = d.Slice(at + 4, (int)(4 * n));
            at += 4 + (int)(4 * n);
            int flags = BinaryPrimitives.ReadUInt16LittleEndian(d[at..]);
            at += 2;
            int mat = 0;
            // Each flag bit announces a field to step over: 0x01 four bytes, 0x08 the u16 material
            // id that is kept, 0x10 four bytes, 0x20 eight bytes per corner past the third. A
            // pentagon with flags 0x28 steps 2 + 8 * 2 = 18 bytes.
            if ((flags & 0x01) != 0) at += 4;
            if ((flags & 0x08) != 0) { if (at + 2 > d.Length) break; mat = BinaryPrimitives.ReadUInt16LittleEndian(d[at..]); at += 2; }
            if ((flags & 0x10) != 0) at += 4;
            if ((flags & 0x20) != 0) at += 8 * (int)Math.Max(0, n - 3);
            if (n == 0) continue;
            m.Faces.Add(corners);
            m.Mats.Add(mat);
        }
    }

    /// <summary>The leading u32 count, cut to the records of that size the data holds.</summary>
    private static int Count(ReadOnlySpan<byte> d, int record) =>
        d.Length < 4 ? 0 : (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d), (d.Length - 4) / record);

    private static float[] Floats(ReadOnlySpan<byte> d, int count)
    {
        var f = new float[count];
        // Values start after the 4-byte count. Callers size count with Count, so every read stays
        // inside the data.
        for (int i = 0; i < count; i++) f[i] = BinaryPrimitives.ReadSingleLittleEndian(d[(4 + 4 * i)..]);
        return f;
    }

    /// <summary>
    /// The mesh as written: faces with fewer than three corners or an index outside the points are
    /// dropped; UVs come from map channel 1 (else the first channel) and are kept only when every
    /// kept face has a UV face of its size whose indices are in range.
    /// </summary>
    private static MeshData Build(Mesh3d m)
    {
        int nv = m.Verts.Length / 3;
        // Maps, Coords and UvIds grow together as chunks are read, so one position picks a
        // channel's number, coordinates and faces at once.
        int channel = m.Maps.IndexOf(1);
        if (channel < 0) channel = 0;
        float[]? coords = channel < m.Coords.Count ? m.Coords[channel] : null;
        IndexLists? uvFaces = channel < m.UvIds.Count ? m.UvIds[channel] : null;
        bool uv = coords != null && uvFaces != null;

        var start = new List<int> { 0 };
        var corners = new List<int>();
        var cornerUv = new List<int>();
        var mats = new List<int>();
        for (int f = 0; f < m.Faces.Count; f++)
        {
            var (from, to) = Span(m.Faces, f);
            // Faces with under three corners, or with an index outside the points, are dropped.
            // The uint casts send negative indices out of range too.
            if (to - from < 3 || Enumerable.Range(from, to - from).Any(i => (uint)m.Faces.Idx.A[i] >= (uint)nv)) continue;
            for (int i = from; i < to; i++) corners.Add(m.Faces.Idx.A[i]);
            start.Add(corners.Count);
            mats.Add(f < m.Mats.Count ? m.Mats.A[f] : 0);
            if (!uv) continue;
            // UV faces are matched by the original index f, so dropped faces do not shift them. A
            // single missing or mismatched UV face turns UVs off for the whole mesh, e.g. a quad
            // paired with a three-index UV face.
            if (f >= uvFaces!.Count) { uv = false; continue; }
            var (u0, u1) = Span(uvFaces, f);
            if (u1 - u0 != to - from || Enumerable.Range(u0, u1 - u0).Any(i => (uint)uvFaces.Idx.A[i] >= (uint)(coords!.Length / 3))) { uv = false; continue; }
            for (int i = u0; i < u1; i++) cornerUv.Add(uvFaces.Idx.A[i]);
        }

        var mesh = new MeshData { Positions = m.Verts, FaceStart = [.. start], Corners = [.. corners], FaceMat = [.. mats] };
        if (uv)
        {
            // Map coordinates come in threes, and only the first two of each are kept, as u and v.
            mesh.Uv = new float[coords!.Length / 3 * 2];
            for (int i = 0; i < coords.Length / 3; i++) { mesh.Uv[2 * i] = coords[3 * i]; mesh.Uv[2 * i + 1] = coords[3 * i + 1]; }
            mesh.CornerUv = [.. cornerUv];
        }
        return mesh;
    }

    private static (int From, int To) Span(IndexLists lists, int i) =>
        (lists.Start.A[i], i + 1 < lists.Count ? lists.Start.A[i + 1] : lists.Idx.Count);
}
