/*
 * Loads the Scene, class-directory and asset-metadata streams of an OLE compound file into static
 * state and answers lookups over that state. ReadStreams pulls the raw bytes, and Load parses them
 * into ClsDir, SceneRoot and MetaData. The node, class, reference and metadata lookups then read
 * those shared fields, so Load must run before any of them, and Release drops them again. A
 * chunk's Type indexes ClsDir to find its class entry, and the 0x2060 header of that entry
 * supplies the guid and super id. Malformed data is reported as PyError with Python-style
 * messages.
 */
namespace Ralmetec.MaxReader;

/// <summary>Reference-attribute storage — a sparse dict keyed by reference index (style == 1).</summary>
internal sealed class RefDict
{
    /// <summary>
    /// Keeps keys in first-insertion order, so Keys and Values follow the order in which each key
    /// was first set.
    /// </summary>
    private readonly List<long> _keys = new();
    private readonly Dictionary<long, Chunk> _map = new();
    public int Count => _map.Count;
    public IReadOnlyList<long> Keys => _keys;
    public void Set(long key, Chunk value)
    {
        // Setting an existing key again replaces its value but leaves the key at its original
        // position.
        if (!_map.ContainsKey(key)) _keys.Add(key);
        _map[key] = value;
    }
    /// <summary>
    /// Returns null both for an absent key and for a key stored with a null value.
    /// </summary>
    public Chunk? Get(long key) => _map.TryGetValue(key, out var c) ? c : null;
    public List<Chunk> Values() => _keys.Select(k => _map[k]).ToList();
}

/// <summary>
/// Class ids, the node table, references and the metadata lookup.
/// </summary>
internal static class MaxScene
{
    // Class ids the reader looks for
    public const ulong FLOAT_POINT = 8210367000183505639UL;
    public const ulong MATRIX_POS = 18441716600035835394UL;
    public const ulong MATRIX_ROT = 4219944762309351699UL;
    public const ulong MATRIX_SCL = 18369659010292874241UL;
    public const ulong BIPED_OBJ = 0x9125UL;
    public const ulong BIPED_ANIM = 543927484934288233UL;
    public const ulong EDIT_MESH = 0xE44F10B3UL;
    public const ulong EDIT_POLY = 1814775381274145677UL;
    public const ulong POLY_MESH = 0x5D21369AUL;

    public const ulong LAYER_MTL = 9522110782339835268UL;
    public const ulong COPHY_MTL = 9733711597600418697UL;
    public const ulong SURF_MTL = 7131251326875538975UL;
    public const ulong SKIN_MTL = 4958426449490222195UL;
    public const ulong HAIR_MTL = 14574199550727183830UL;
    public const ulong RAYT_MTL = 3646526388574949364UL;
    public const ulong PHYS_MTL = 16045692158948875500UL;
    public const ulong CORO_MTL = 4938533293537518854UL;
    public const ulong ARCH_MTL = 5338514144590059317UL;
    public const ulong VRAY_MTL = 8085203075830071087UL;
    public const ulong VTWO_MTL = 1257378731520321642UL;
    public const ulong SHEL_MTL = 0x46EE536AUL;
    public const ulong BOOLEAN = 124882940781005231UL;
    public const ulong DUMMY = 0x876234UL;
    public const ulong PLANE = 8599183018229177852UL;
    public const ulong CONE = 0xA86C23DDUL;

    public sealed class Streams
    {
        public byte[]? ClassDirectory3;
        public byte[]? ClassDirectory;
        public byte[]? Scene;
        public byte[]? Meta;
        /// <summary>
        /// Directory entry id whose stream was read into Meta; Load passes it on to the chunk
        /// reader.
        /// </summary>
        public int MetaSid;
    }

    public static Streams ReadStreams(OleFile ole)
    {
        var s = new Streams();
        // Both class-directory streams are optional; Load prefers ClassDirectory3 and uses
        // ClassDirectory only as a fallback.
        var cd3 = ole.FindStream("ClassDirectory3");
        var cd = ole.FindStream("ClassDirectory");
        s.ClassDirectory3 = cd3 != null ? ole.Open(cd3) : null;
        s.ClassDirectory = cd != null ? ole.Open(cd) : null;
        var scene = ole.FindStream("Scene") ?? throw new InvalidDataException("the file has no Scene stream");
        s.Scene = ole.Open(scene);
        // Takes the highest id among the non-null entries, capped at 11. For example, a highest id
        // of 14 gives 11, while a highest id of 7 gives 7 and no metadata is read, because of the
        // check below.
        s.MetaSid = Math.Min(ole.Entries.Where(e => e != null).Max(e => e!.Sid), 11);
        // Metadata is read only when that id is 10 or 11 and the entry exists; the stream is then
        // found again by the entry's name.
        if (s.MetaSid >= 10 && ole.Entries[s.MetaSid] != null)
        {
            var m = ole.FindStream(ole.Entries[s.MetaSid]!.Name);
            if (m != null) s.Meta = ole.Open(m);
        }
        return s;
    }

    public static List<Chunk> ClsDir = new();
    public static Chunk? SceneRoot;
    public static List<Chunk>? MetaData;

    public static void Load(Streams streams)
    {
        // Cleared first so that the ??= below falls back when ClassDirectory3 is absent or fails
        // to parse.
        ClsDir = null!;
        if (streams.ClassDirectory3 != null)
        {
            try { ClsDir = ChunkReader.Read(streams.ClassDirectory3, -1, ChunkKind.ClassId); }
            catch (Exception) { ClsDir = null!; }
        }
        // With neither directory present ClsDir is empty, so GetClass returns null for every chunk
        // and GetGuid falls back to the raw type.
        ClsDir ??= streams.ClassDirectory != null ? ChunkReader.Read(streams.ClassDirectory, -1, ChunkKind.ClassId) : new List<Chunk>();
        var topLevel = ChunkReader.Read(streams.Scene!, -1, ChunkKind.ByteArray);
        if (topLevel.Count == 0) throw new InvalidDataException("the Scene stream is empty");
        // Only the first top-level chunk is used; its children form the node table that GetNode
        // indexes.
        SceneRoot = topLevel[0];
        MetaData = new List<Chunk>();
        if (streams.Meta != null)
        {
            // If this read fails, MetaData stays the empty list set above and a warning is logged
            // instead.
            try { MetaData = ChunkReader.Read(streams.Meta, streams.MetaSid, ChunkKind.ByteArray); }
            catch (Exception e) { Log.Warn($"asset metadata unreadable ({e.Message}), bitmap names may be missing"); }
        }
    }

    public static void Release()
    {
        // drop the parsed scene so the GC can take it
        ClsDir = new List<Chunk>();
        SceneRoot = null;
        MetaData = null;
    }

    // ---- nodes / classes -------------------------------------------------------------
    public static Chunk? GetNode(long index)
    {
        var children = SceneRoot!.Children;
        // A node index is a position among the root's children; indices outside that range give
        // null rather than throwing.
        if (index < 0 || index >= children.Length) return null;
        return children[index];
    }

    public static Chunk? GetNodeParent(Chunk? node)
    {
        if (node == null) return null;
        var bytes = node.GetFirst(0x0960);
        // The parent's node index is read as a long from offset 0 of the first 0x0960 chunk, which
        // must have more than 3 items.
        if (bytes != null && Py.Len(bytes) > 3)
            return GetNode(Py.Long(Py.Bytes(bytes), 0L));
        return null;
    }

    /// <summary>Text of a name chunk up to the first NUL; empty for non-string data, null when the
    /// chunk is absent.</summary>
    public static string NameOf(Chunk? nameChunk)
    {
        if (nameChunk == null) return null!;   // attribute error — caller handles
        string s = nameChunk.DataKind == DataKind.Str ? Py.Str(nameChunk) : "";
        int i = s.IndexOf('\0');
        return i < 0 ? s : s[..i];
    }

    public static string GetNodeName(Chunk? node)
    {
        // When a node or its name is missing, Python-style type names are returned in place of a
        // real name.
        if (node == null) return "NoneType";
        string name = NameOf(node.GetFirst(0x0962));
        if (name == null)
            return node.IsContainer ? "SceneChunk" : "ByteArrayChunk";
        return name;
    }

    public static Chunk? GetClass(Chunk? chunk) =>
        chunk != null && chunk.Type < ClsDir.Count ? ClsDir[chunk.Type] : null;

    public static ulong GetGuid(Chunk? chunk) =>
        GetClass(chunk)?.GetFirst(0x2060) is { } hdr ? Py.ItemU64(hdr, 1) : (chunk != null ? chunk.Type : 0UL);

    public static ulong GetSuperId(Chunk? chunk) =>
        GetClass(chunk)?.GetFirst(0x2060) is { } hdr ? Py.ItemU64(hdr, 2) : 0UL;

    /// <summary>
    /// Keyed by class id, each value is a display name.
    /// </summary>
    public static readonly Dictionary<ulong, string> Skippable = new()
    {
        [0x1002UL] = "Camera", [0x1011UL] = "Omni", [0x1013UL] = "Free Direct",
        [0x1020UL] = "Camera Target", [0x1040UL] = "Line", [0x1065UL] = "Rectangle",
        [0x1097UL] = "Ellipse", [0x1999UL] = "Circle", [0x2013UL] = "Point",
        [387919854503534210UL] = "Compass", [1344362952192497222UL] = "CV Surface", [2212185511210597127UL] = "Particle View",
        [3372255214508666509UL] = "Bone", [4313056514492416246UL] = "VRayPlane", [5664219432564233455UL] = "Slider",
        [5921748648918914168UL] = "Sky", [6905710236432430497UL] = "VRayLight",
    };

    public static string GetClsName(Chunk? chunk)
    {
        if (chunk == null) throw new PyError("AttributeError: 'NoneType' object has no attribute 'types'");
        // Returns the quoted class name; without one, returns the type as at least 4 hex digits,
        // for example type 0x1A gives 001A.
        return GetClass(chunk)?.GetFirst(0x2042) is { } cn ? "'" + Py.Str(cn) + "'" : chunk.Type.ToString("X4");
    }

    private static List<Chunk?> NodesFrom(Chunk refs)
    {
        var result = new List<Chunk?>();
        // Data kinds that cannot hold indices are accepted only when empty, which yields no
        // references.
        if (refs.DataKind is DataKind.Str or DataKind.F32 or DataKind.F2510 or DataKind.HexStr or DataKind.Dict)
        {
            if (Py.Len(refs) == 0) return result;
            throw new PyError("TypeError: reference indices are not integers");
        }
        for (int i = 0, n = Py.Len(refs); i < n; i++)
            result.Add(GetNode((long)Py.Item(refs, i)));
        return result;
    }

    public static List<Chunk?> GetReferences(Chunk? chunk) =>
        chunk?.GetFirst(0x2034) is { } refs ? NodesFrom(refs) : new List<Chunk?>();

    public static RefDict GetReference(Chunk? chunk)
    {
        if (chunk == null) throw new PyError("AttributeError: 'NoneType' object has no attribute 'get_first'");
        var result = new RefDict();
        var chunkref = chunk.GetFirst(0x2035);
        if (chunkref != null)
        {
            // Non-integer data with at most one item counts as having no references.
            if (chunkref.DataKind is DataKind.Str or DataKind.F32 or DataKind.F2510 or DataKind.HexStr or DataKind.Dict)
            {
                if (Py.Len(chunkref) > 1) throw new PyError("TypeError: reference indices are not integers");
                return result;
            }
            int count = Py.Len(chunkref);
            // Item 0 is skipped, and after it the items alternate between key and node index. For
            // example, items [x, 0, 12, 3, 40] give key 0 mapped to node 12 and key 3 mapped to
            // node 40.
            for (int i = 1; i < count; i += 2)
            {
                long key = (long)Py.Item(chunkref, i);
                long nodeidx = (long)Py.Item(chunkref, i + 1);
                result.Set(key, GetNode(nodeidx));
            }
        }
        return result;
    }

    public static object? GetMetadata(uint index)
    {
        if (MetaData == null || MetaData.Count == 0) return null;
        // Only the first metadata chunk's Meta map is consulted.
        var m = MetaData[0].Meta;
        // A chunk without a map raises an error if it is truthy, and otherwise yields the falsy
        // marker.
        if (m == null) return Py.Truthy(MetaData[0]) ? throw new PyError("AttributeError: metadata has no attribute 'get'") : Py.NonStrFalsy;
        if (m.Count == 0) return Py.NonStrFalsy;
        // A direct key hit returns the second component of the group's first entry.
        if (m.Map.TryGetValue(index, out var group)) return group[0].Item2;
        // Otherwise the groups are scanned in their stored order, and a group matches when either
        // component of its third entry equals the index.
        foreach (var key in m.Order)
        {
            var g = m.Map[key];
            if (g.Count < 3) throw new PyError("IndexError: list index out of range");
            var id = g[2];
            if ((id.Item1 is long a && a == index) || (id.Item2 is long b && b == index))
                return g[0].Item2;
        }
        // No match yields the truthy marker, which differs from the falsy one returned for an
        // empty map.
        return Py.NonStrTruthy;
    }
}
