using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Ralmetec.MaxReader;

/// <summary>
/// One chunk together with the buffer it is defined in.
/// <c>Own</c> is the chunk's payload (empty for a container); <c>Parent</c> is the slice of
/// the buffer the chunk was read from.
/// </summary>
internal sealed class Chunk
{
    public ushort Type;
    public ChunkKind Kind;

    public byte[] Buf = null!;
    public int Off, Len;
    public int POff, PLen;

    /// <summary>
    /// The dictionary read from this chunk's data, or <c>null</c> when none applies.
    /// </summary>
    public MetaDict? Meta;

    public bool IsContainer => Kind == ChunkKind.Container;
    public ReadOnlySpan<byte> Own => Buf.AsSpan(Off, Len);
    public ReadOnlySpan<byte> Parent => Buf.AsSpan(POff, PLen);

    public Chunk[] Children = NoChildren;
    public static readonly Chunk[] NoChildren = [];

    public Chunk? GetFirst(int type)
    {
        foreach (var c in Children)
            if (c.Type == type) return c;
        return null;
    }

    // Type classification ---------------------------------------------------

    private static bool IsName(int t) => t is
        0x340 or 0x456 or 0x962 or
        0x1010 or 0x10a0 or 0x1230 or 0x4001;

    private static bool IsLink(int t) => t is
        0x1020 or 0x1030 or 0x1050 or
        0x1080 or 0x3002 or 0x4003;

    private static bool IsRefs(int t) => t is
        0x09 or 0x1040 or 0x2034 or 0x2035;

    private static bool IsShort(int t) => t is
        0x103 or 0x105 or 0x99c or 0x2500 or 0x3005;

    private static bool IsArray(int t) => t is
        0x102 or 0x96a or 0x96b or 0x96c or 0x9ed or 0x2501 or 0x2503 or 0x2504 or 0x2505 or 0x2511;

    /// <summary>
    /// What the chunk's data means, decided by its kind, its type and its size.
    /// </summary>
    public DataKind DataKind
    {
        get
        {
            // A parsed dictionary takes precedence over every kind and type rule below.
            if (Meta is not null) return DataKind.Dict;  // a dictionary was read from the data

            switch (Kind)
            {
                case ChunkKind.Container: return DataKind.ParentBytes;
                case ChunkKind.ClassId:
                    if (Type == 0x2042) return DataKind.Str;
                    if (Type == 0x2060)
                        return Len >= 16 ? DataKind.ClsTuple : DataKind.Bytes;
                    return DataKind.HexStr; // the str fallback
                case ChunkKind.Directory:
                    if (Type is 0x2037 or 0x2039) return DataKind.Str;
                    return DataKind.ParentBytes;
            }

            if (IsName(Type)) return DataKind.Str;
            if (IsLink(Type)) return Len == 4 ? DataKind.U32 : DataKind.Bytes;
            if (IsRefs(Type)) return Len % 4 == 0 ? DataKind.U32 : DataKind.Bytes;
            if (IsShort(Type)) return Len % 2 == 0 ? DataKind.U16 : DataKind.Bytes;
            if (IsArray(Type)) return Len % 4 == 0 ? DataKind.F32 : DataKind.Bytes;
            if (Type == 0x2510)
                return Len % 4 == 0 && Len >= 4 ? DataKind.F2510 : DataKind.Bytes;
            return DataKind.Bytes;
        }
    }
}

/// <summary>Recursive chunk reader over a whole file held in memory.</summary>
internal static class ChunkReader
{
    private const int MaxDepth = 256;

    /// <summary>
    /// Counts headers that were short or zero-sized across every call; nothing here resets it.
    /// </summary>
    public static int Truncated;

    /// <summary>The largest size a compressed file may unpack to.</summary>
    private const long MaxUnzipped = 512L << 20;

    /// <summary>
    /// Reads a whole file: a gzip stream with a known signature is unpacked first; under
    /// superid 10 or 11 a file without the gzip magic is one byte-array chunk; otherwise
    /// the chunk tree is parsed.
    /// </summary>
    public static List<Chunk> Read(byte[] data, int superid, ChunkKind primKind)
    {
        if (data.Length > 5)
        {
            ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(data);
            // 0x8b1f read little-endian is the gzip magic bytes 1f 8b; without one of the
            // signatures below, the data is parsed as a chunk tree unchanged.
            if (magic == 0x8b1f)
            {
                if (data.Length < 10) throw new PyError("struct.error: short gzip header");
                // The signature sits at bytes 6..9, so a header shorter than 10 bytes is rejected
                // before it is read.
                uint sig = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(6));
                bool gzipped = sig is 0x0a04_0000
                    or 0x0b00_0000
                    or 0x8000_001e;
                if (gzipped) data = Gunzip(data);
            }
            else
            {
                // Under superid 10 or 11 the whole file is one byte-array chunk whose type is its
                // first two bytes.
                if (superid is 10 or 11)
                {
                    var one = new Chunk
                    {
                        Type = magic,
                        Kind = ChunkKind.ByteArray,
                        Buf = data, Off = 0, Len = data.Length,
                        POff = 0, PLen = data.Length,
                        Meta = MetaDict.Parse(data),
                    };
                    return [one];
                }
            }
        }

        var list = new List<Chunk>();
        Parse(list, data, 0, data.Length, primKind, depth: 0);
        return list;
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var src = new MemoryStream(data, writable: false);
        using var gz = new GZipStream(src, CompressionMode.Decompress);
        // The initial capacity is four times the input, capped at 256 MB, so a small file does not
        // reserve a large buffer up front.
        using var dst = new MemoryStream((int)Math.Min(data.Length * 4L, 256L << 20));
        var block = new byte[64 << 10];
        int n;
        while ((n = gz.Read(block, 0, block.Length)) > 0)
        {
            // Checked before each write, so the output never grows past MaxUnzipped, even by one
            // block.
            if (dst.Length + n > MaxUnzipped)
                throw new InvalidDataException("a compressed stream unpacks to more than 512 MB");
            dst.Write(block, 0, n);
        }
        return dst.ToArray();
    }

    /// <summary>
    /// Reads the chunks of <c>buf[off..off+len]</c>: a 16-bit type, then a 32-bit size, or a zero
    /// followed by a 64-bit size. The size's top bit marks a container, whose payload is parsed
    /// in turn; a short or zero-sized header ends the list and is counted in <see cref="Truncated"/>.
    /// </summary>
    private static void Parse(List<Chunk> list, byte[] buf, int off, int len, ChunkKind primKind, int depth)
    {
        // The file format puts no bound on nesting, so too deep a nesting fails the read.
        if (depth > MaxDepth)
            throw new InvalidDataException("chunk nesting is too deep");

        long pos = 0;
        while (pos < len)
        {
            long left = len - pos;
            if (left < 6) { Truncated++; return; }

            int at = off + (int)pos;
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(at));

            // A negative value sets the top bit and marks a container; the 31 bits below it are
            // the size, which includes the header.
            int s32 = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(at + 2));
            long pre = 6;
            long size = s32 & 0x7fff_ffff;
            bool container = s32 < 0;
            // Zero size in the 32-bit field selects the 14-byte form: type, zero, then a 64-bit
            // size with its own container bit.
            if (s32 == 0)
            {
                if (left < 14) { Truncated++; return; }
                long s64 = BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(at + 6));
                pre = 14;
                size = s64 & long.MaxValue;
                container = s64 < 0;
            }
            // A zero size would never advance pos, so the list ends here instead of looping.
            if (size == 0) { Truncated++; return; }

            // The chunk is clamped to what is left of the parent's buffer.
            long end = Math.Min(size, left);
            // The header is clamped as well, so a size smaller than the header gives an empty
            // payload rather than a negative length. Example: size 4, pre 6 gives Len 0 and pos +=
            // 4.
            long clEnd = Math.Min(pre, end);

            var ch = new Chunk
            {
                Type = type,
                Buf = buf, Off = off + (int)(pos + clEnd), Len = (int)(end - clEnd),
                POff = off, PLen = len,
            };

            if (container)
            {
                ch.Kind = ChunkKind.Container;
                // Collect into a scratch list and store an exact array (or none at all for an empty one).
                var kids = new List<Chunk>();
                Parse(kids, buf, ch.Off, ch.Len, primKind, depth + 1);
                if (kids.Count > 0) ch.Children = kids.ToArray();
            }
            else
            {
                ch.Kind = primKind;
            }

            list.Add(ch);
            // Advancing by the clamped end keeps pos within len, so the loop ends when the buffer
            // is used up.
            pos += end;
        }
    }
}
