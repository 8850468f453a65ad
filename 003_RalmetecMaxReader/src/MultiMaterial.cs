namespace Ralmetec.MaxReader;

using System.Buffers.Binary;

/// <summary>
/// Multi/Sub-object material. PBLOCK2 carries the id numbers; each reference is either a concrete
/// material or a nested Multi/Sub-object material whose own lookup gets the unmodified id.
/// </summary>
internal sealed class MultiMaterial
{
    /// <summary>
    /// Cap on nested Multi/Sub-object builds across one top-level Build call; stops reference
    /// cycles or huge trees from recursing without end.
    /// </summary>
    private const int MaxNested = 4096;
    private static int _nested;
    private sealed class Slot
    {
        public SceneMaterial? Material;
        public MultiMaterial? Nested;
        public string? OwnName;
    }

    private string _baseName = "";
    private int[] _ids = Array.Empty<int>();
    private Slot?[] _slots = Array.Empty<Slot?>();

    /// <summary>Build the id→material map. <paramref name="mat"/> is the raw Multi_Sub_Obj chunk
    /// (style 0 refs carry a PBLOCK2 of ids first). Reference read errors are swallowed.</summary>
    public static MultiMaterial Build(Chunk mat, Dictionary<Chunk, SceneMaterial> produced, string baseName, int depth)
    {
        // The nested counter is static, so it restarts only at the top-level call; recursive calls
        // pass depth ≥ 1 and share the count.
        if (depth == 0)
        {
            _nested = 0;
        }
        var refs = new List<Chunk?>();
        Chunk? idChunk = null;
        try
        {
            var list = MaxScene.GetReferences(mat);
            if (list.Count > 0)
            {
                int start = 0;
                // A first reference whose super id is 130 is taken as the PBLOCK2 id list, not as
                // a material slot, so slots start at index 1.
                if (list[0] != null && MaxScene.GetSuperId(list[0]!) == 130)
                {
                    idChunk = list[0];
                    start = 1;
                }
                refs.AddRange(list.Skip(start));
            }
            else
            {
                // style==1 — sparse reference dictionary; assumes contiguous 1..max
                var rd = MaxScene.GetReference(mat);
                var head = rd.Get(0);
                if (head != null && MaxScene.GetSuperId(head) == 130) idChunk = head;
                // Keys 1..max become slots in order, with null for gaps; the 100000 bound keeps a
                // corrupt high key from allocating without limit.
                long top = rd.Keys.Count > 0 ? rd.Keys.Max() : 0;
                for (long n = 1; n <= top && n < 100000; n++) refs.Add(rd.Get(n));
            }
        }
        catch (Exception) { }

        var m = new MultiMaterial
        {
            _baseName = baseName,
            _ids = ReadIdList(idChunk, refs.Count) ?? Enumerable.Range(0, refs.Count).ToArray(),
            _slots = new Slot?[refs.Count],
        };
        for (int i = 0; i < refs.Count; i++)
        {
            var r = refs[i];
            if (r == null) { m._slots[i] = null; continue; }
            var slot = new Slot { OwnName = Materials.OwnName(r) };
            // Class id 0x0200 marks a nested Multi/Sub-object; depth stops at 8 and the shared
            // counter at MaxNested, after which it is looked up as a plain material.
            if (MaxScene.GetGuid(r) == 0x0200
                && depth < 8 && ++_nested <= MaxNested)
            {
                slot.Nested = Build(r, produced, slot.OwnName ?? baseName, depth + 1);
            }
            else
            {
                // A reference not in the produced map leaves Material null, and Resolve then falls
                // back to the neutral placeholder.
                produced.TryGetValue(r, out slot.Material);
            }
            m._slots[i] = slot;
        }
        return m;
    }

    /// <summary>The PBLOCK2 id list: Float_Tab items carrying int32 ids. null when absent or when the
    /// count doesn't match the slot count — the caller then falls back to 0..slots-1.</summary>
    private static int[]? ReadIdList(Chunk? pblock, int slots)
    {
        if (pblock == null) return null;
        foreach (var ch in pblock.Children)
        {
            if (ch.Type is not (0x000E or 0x100E)
                || ch.DataKind != DataKind.Code) continue;
            var d = ch.Own;
            // 19-byte header, item count at offset 15, then 5 bytes per id
            if (d.Length < 19 || BinaryPrimitives.ReadUInt16LittleEndian(d) != 3
                || BinaryPrimitives.ReadUInt16LittleEndian(d[2..]) != 0x801) continue;
            // Layout: 19 header bytes, then 5 bytes per item with the int32 id after one leading
            // byte; three ids need 19 + 15 = 34 bytes.
            long count = BinaryPrimitives.ReadUInt32LittleEndian(d[15..]);
            // A count that disagrees with the slot count or the data length rejects the whole list
            // rather than mapping ids to the wrong slots.
            if (count != slots || 19 + 5L * count != d.Length) return null;
            var ids = new int[count];
            for (int i = 0; i < count; i++)
                ids[i] = BinaryPrimitives.ReadInt32LittleEndian(d[(19 + 5 * i + 1)..]);
            return ids;
        }
        return null;
    }

    private int Find(int id)
    {
        for (int i = 0; i < _ids.Length; i++)
            if (_ids[i] == id) return i;
        return -1;
    }

    /// <summary>Submaterial id → SceneMaterial (exact id, then modulo; unresolved/empty slots → neutral
    /// placeholder).</summary>
    public SceneMaterial Resolve(int id)
    {
        int index = Find(id);
        if (index < 0 && _ids.Length != 0)
        {
            int top = _ids.Max();
            // Unknown ids wrap by the largest id plus one: with ids 0..3, id 6 looks up 6 % 4 = 2.
            // Negative ids stay negative and miss.
            if (top >= 0) index = Find(id % (top + 1));
        }
        var slot = index >= 0 && index < _slots.Length ? _slots[index] : null;
        if (slot?.Nested != null)
            return slot.Nested.Resolve(id);
        if (slot?.Material != null)
            return slot.Material;
        // The placeholder name is 1-based, so id 0 in material "Body" becomes "Body_1".
        return ImportedScene.NeutralMaterial(slot?.OwnName ?? $"{_baseName}_{id + 1}");
    }
}
