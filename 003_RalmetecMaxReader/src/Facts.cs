using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Ralmetec.MaxReader;

/// <summary>
/// A dictionary read from a chunk's data, keeping the order in which its keys were first set.
/// It is read when the chunk is read, so a <see cref="PyError"/> thrown there fails the read.
/// </summary>
internal sealed partial class MetaDict
{
    public int Count => Map.Count;
    /// <summary>
    /// Order records a key only on first insertion, so overwriting a value keeps the key's original
    /// position.
    /// </summary>
    private void Set(uint key, List<(object Value, object Shape)> value)
    {
        if (!Map.ContainsKey(key)) Order.Add(key);
        Map[key] = value;
    }

    /// <summary>The bytes of <paramref name="s"/> with every zero byte left out.</summary>
    private static byte[] StripZeros(ReadOnlySpan<byte> s)
    {
        var r = new byte[s.Length];
        int n = 0;
        foreach (byte x in s)
            if (x != 0) r[n++] = x;
        Array.Resize(ref r, n);
        return r;
    }

    public readonly List<uint> Order = [];
    public readonly Dictionary<uint, List<(object Value, object Shape)>> Map = [];
}

/// <summary>
/// Chunk data in Python's shapes: strings, numbers, sequences, slices and paths.
/// </summary>
internal static class Py
{
    /// <summary>Python truthiness of a str or numeric result.</summary>
    public static bool PyTruthy(object? value) => value switch
    {
        null => false,
        string s => s.Length > 0,
        long n => n != 0,
        double d => d != 0,
        _ => value != NonStrFalsy, // the canonical falsy object
    };

    /// <summary>
    /// An empty replacement string drops undecodable units instead of inserting U+FFFD, matching
    /// Python's errors="ignore".
    /// </summary>
    private static readonly System.Text.Encoding Utf16LeIgnore = System.Text.Encoding.GetEncoding(
        1200, System.Text.EncoderFallback.ReplacementFallback,
        new System.Text.DecoderReplacementFallback(""));
    private static readonly System.Text.Encoding Utf16BeIgnore = System.Text.Encoding.GetEncoding(
        1201, System.Text.EncoderFallback.ReplacementFallback,
        new System.Text.DecoderReplacementFallback(""));
    private static readonly System.Text.Encoding Utf8IgnoreEnc = System.Text.Encoding.GetEncoding(
        65001, System.Text.EncoderFallback.ReplacementFallback,
        new System.Text.DecoderReplacementFallback(""));

    /// <summary><c>errors="ignore"</c>: undecodable units are DROPPED, not replaced.</summary>
    public static string Utf16Ignore(ReadOnlySpan<byte> b) => Utf16LeIgnore.GetString(b);
    public static string Utf8Ignore(ReadOnlySpan<byte> b) => Utf8IgnoreEnc.GetString(b);

    /// <summary>A leading BOM selects the byte order, and the codec consumes it rather than
    /// keeping the character.</summary>
    public static string Utf16BomIgnore(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 2 && b[0] == 0xff && b[1] == 0xfe) return Utf16LeIgnore.GetString(b[2..]);
        if (b.Length >= 2 && b[0] == 0xfe && b[1] == 0xff) return Utf16BeIgnore.GetString(b[2..]);
        // Without a BOM the text is read as little-endian.
        return Utf16LeIgnore.GetString(b);
    }

    /// <summary>A chunk's <c>data</c>, for the branches that read it as a str.</summary>
    public static string Str(Chunk c) => c.DataKind switch
    {
        DataKind.Str => Utf16Ignore(c.Own),
        DataKind.HexStr => string.Join(":", c.Own.ToArray().Select(x => x.ToString("x2"))),
        _ => throw new PyError("TypeError: not a str"),
    };

    /// <summary>
    /// A chunk's <c>data</c> as a str, or <see cref="NonStrFalsy"/> / <see cref="NonStrTruthy"/>
    /// where the data is not a str and only its truthiness matters.
    /// </summary>
    public static object? DataObject(Chunk c)
    {
        if (c.DataKind is DataKind.Str or DataKind.HexStr) return Str(c);
        // Non-str data is reduced to one of two marker objects, and only its truthiness is kept.
        return Truthy(c) ? NonStrTruthy : NonStrFalsy;
    }

    /// <summary>The byte sequence of a chunk whose data is raw bytes.</summary>
    public static ReadOnlySpan<byte> Bytes(Chunk c) => c.DataKind switch
    {
        DataKind.Bytes => c.Own,
        DataKind.ParentBytes => c.Parent,
        _ => throw new PyError("TypeError: a bytes-like object is required"),
    };

    /// <summary>
    /// Compared by reference in PyTruthy; any other object counts as truthy.
    /// </summary>
    public static readonly object NonStrTruthy = new();
    public static readonly object NonStrFalsy = new();

    // --- data, in Python's shapes --------------------------------------

    public static bool IsTuple(Chunk c) => c.DataKind is
        DataKind.U32 or DataKind.U16 or DataKind.F32 or DataKind.F2510 or DataKind.ClsTuple;

    /// <summary>
    /// Python's <c>len(chunk.data)</c>: characters for a str, raw bytes for bytes, elements
    /// everywhere else; and 3 for the class chunk's tuple.
    /// </summary>
    public static int Len(Chunk c) => c.DataKind switch
    {
        DataKind.Bytes => c.Len,
        DataKind.ParentBytes => c.PLen,
        DataKind.Str => CodePoints(Str(c)),
        DataKind.U32 or DataKind.F32 or DataKind.F2510 => c.Len / 4,
        DataKind.U16 => c.Len / 2,
        DataKind.ClsTuple => 3,
        DataKind.HexStr => c.Len == 0 ? 0 : 3 * c.Len - 1, // ':'.join(hex bytes)
        _ => c.Meta!.Count, // a dictionary
    };
    public static bool Truthy(Chunk c) => Len(c) > 0;

    /// <summary>
    /// A valid surrogate pair counts as one code point, as Python's len does; a lone surrogate
    /// counts as one.
    /// </summary>
    private static int CodePoints(string s)
    {
        int n = 0;
        for (int i = 0; i < s.Length; i++, n++)
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
        return n;
    }

    /// <summary>
    /// One item of the data as a double.
    /// </summary>
    public static double Item(Chunk c, int i)
    {
        int count = Len(c);
        if (i < 0 || i >= count) throw new PyError("IndexError: data index out of range");
        var s = c.Own;
        switch (c.DataKind)
        {
            case DataKind.Bytes: return s[i];
            case DataKind.ParentBytes: return c.Parent[i];
            case DataKind.U32: return BinaryPrimitives.ReadUInt32LittleEndian(s[(4 * i)..]);
            case DataKind.U16: return BinaryPrimitives.ReadUInt16LittleEndian(s[(2 * i)..]);
            case DataKind.F32: return BinaryPrimitives.ReadSingleLittleEndian(s[(4 * i)..]);
            case DataKind.F2510:
                // The last item is read as an integer, the others as floats.
                return i == count - 1
                    ? BinaryPrimitives.ReadUInt32LittleEndian(s[(4 * i)..])
                    : BinaryPrimitives.ReadSingleLittleEndian(s[(4 * i)..]);
            case DataKind.ClsTuple: return ItemU64(c, i);
            default: throw new PyError("TypeError: not a number");
        }
    }

    /// <summary>
    /// The class chunk's tuple: a 32-bit value at 0, a 64-bit value at 4 and a 32-bit value
    /// at 12, with any tail ignored. An index past them is Python's
    /// <c>IndexError: tuple index out of range</c>. Other data goes through <see cref="Item"/>.
    /// </summary>
    public static ulong ItemU64(Chunk c, int i)
    {
        if (c.DataKind == DataKind.ClsTuple)
        {
            var s = c.Own;
            return i switch
            {
                0 => BinaryPrimitives.ReadUInt32LittleEndian(s),
                1 => BinaryPrimitives.ReadUInt64LittleEndian(s[4..]),
                2 => BinaryPrimitives.ReadUInt32LittleEndian(s[12..]),
                _ => throw new PyError("IndexError: tuple index out of range"),
            };
        }
        double d = Item(c, i);
        // A negative value goes through long, so it wraps to its two's-complement ulong form
        // instead of being clamped to zero.
        return d >= 0 ? (ulong)d : (ulong)(long)d;
    }

    /// <summary>
    /// A whole numeric sequence; str and dictionary data have none.
    /// </summary>
    public static double[] Items(Chunk c)
    {
        if (c.DataKind is DataKind.Str or DataKind.HexStr or DataKind.Dict)
            throw new PyError("TypeError: not a numeric sequence");
        var a = new double[Len(c)];
        for (int i = 0; i < a.Length; i++) a[i] = Item(c, i);
        return a;
    }

    // --- slices, as Python's sequences take them ------------------------

    /// <summary>
    /// <c>s[a:b]</c> with out-of-range indices clamped rather than raised.
    /// </summary>
    public static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> d, long a, long b)
    {
        long n = d.Length;
        // Python's clamping: a negative index counts from the end and floors at 0, and a large
        // index caps at n. Example: n=10, a=-3 gives 7.
        if (a < 0) { a += n; if (a < 0) a = 0; } else if (a > n) a = n;
        if (b < 0) { b += n; if (b < 0) b = 0; } else if (b > n) b = n;
        return b > a ? d.Slice((int)a, (int)(b - a)) : ReadOnlySpan<byte>.Empty;
    }

    /// <summary><c>struct.unpack('I', d[off:off+4])[0]</c>, struct.error when short.</summary>
    public static uint Long(ReadOnlySpan<byte> d, long off)
    {
        var s = Slice(d, off, off + 4);
        if (s.Length != 4) throw new PyError("struct.error: unpack requires 4 bytes");
        return BinaryPrimitives.ReadUInt32LittleEndian(s);
    }

    /// <summary><c>struct.unpack('H', d[off:off+2])[0]</c>.</summary>
    public static ushort Short(ReadOnlySpan<byte> d, long off)
    {
        var s = Slice(d, off, off + 2);
        if (s.Length != 2) throw new PyError("struct.error: unpack requires 2 bytes");
        return BinaryPrimitives.ReadUInt16LittleEndian(s);
    }

    /// <summary><c>struct.unpack('f', d[off:off+4])[0]</c>.</summary>
    public static float Float(ReadOnlySpan<byte> d, long off)
    {
        var s = Slice(d, off, off + 4);
        if (s.Length != 4) throw new PyError("struct.error: unpack requires 4 bytes");
        return BinaryPrimitives.ReadSingleLittleEndian(s);
    }

    /// <summary><c>struct.unpack(f"{n}f", data[off:off+4n])</c>.</summary>
    public static double[] Floats(ReadOnlySpan<byte> d, long off, int count)
    {
        var s = Slice(d, off, off + 4L * count);
        // A slice cut short by the end of the data leaves fewer than 4*count bytes, and that
        // raises.
        if (s.Length != 4 * count) throw new PyError("struct.error: unpack size mismatch");
        var r = new double[count];
        for (int i = 0; i < count; i++) r[i] = BinaryPrimitives.ReadSingleLittleEndian(s[(4 * i)..]);
        return r;
    }

    // --- paths ----------------------------------------------------------

    /// <summary>
    /// The last component of a path, after any drive letter; a value that is not a str is a
    /// <c>TypeError</c>.
    /// </summary>
    public static string PathName(object? value)
    {
        if (value is not string s)
            throw new PyError("TypeError: expected str, bytes or os.PathLike object");
        // Only a letter followed by a colon is treated as a drive prefix, so "C:x" becomes "x".
        if (s.Length >= 2 && s[1] == ':' && char.IsAsciiLetter(s[0])) s = s[2..]; // splitdrive
        string last = "";
        foreach (var seg in s.Split('/', '\\'))
            if (seg.Length > 0 && seg != ".") last = seg; // the last path component
        return last;
    }

    public static string Stem(string name)
    {
        // the last extension is cut; a leading dot is kept for hidden files
        int d = name.LastIndexOf('.');
        // d > 0 keeps ".bashrc" whole, and the second test keeps "a." whole; "a.b.c" becomes
        // "a.b".
        return d > 0 && d < name.Length - 1 ? name[..d] : name;
    }
}
