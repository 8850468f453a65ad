namespace Ralmetec.MaxReader;

using System.Buffers.Text;
using System.Globalization;
using System.Text;

/// <summary>
/// Buffered UTF-8 file writer. The .NET text writers pay per Write through encoder/Stream state machines —
/// for thousands of short lines that dominates the run. We buffer ourselves and format floats
/// round-trip (shortest digits that parse back to the exact value; exports remain deterministic).
/// </summary>
internal sealed class Utf8Out : IDisposable
{
    private readonly Stream _stream;
    private readonly byte[] _buf = new byte[1 << 20];
    private int _n;

    // 64 KB FileStream buffer.
    public Utf8Out(string path) => _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);

    private void Ensure(int k) { if (_n + k > _buf.Length) Flush(); }

    private void Flush() { _stream.Write(_buf, 0, _n); _n = 0; }

    public void Byte(byte b) { Ensure(1); _buf[_n++] = b; }

    public void Text(string s)
    {
        int max = Encoding.UTF8.GetMaxByteCount(s.Length);
        // Strings that could exceed the whole buffer skip it and go straight to the stream after a
        // flush to keep output order.
        if (max > _buf.Length) { Flush(); var big = Encoding.UTF8.GetBytes(s); _stream.Write(big, 0, big.Length); return; }
        Ensure(max);
        _n += Encoding.UTF8.GetBytes(s.AsSpan(), _buf.AsSpan(_n));
    }

    // Invariant-culture round-trip formatting, no intermediate string
    public void Float(float v)
    {
        // 32 bytes covers any round-trip float text, so TryFormat never runs out of room.
        Ensure(32);
        // Comparing -0 to 0 is true, so this rewrites negative zero as positive zero.
        if (v == 0f) v = 0f;  // "-0" looks like a sentinel in the exporter format
        v.TryFormat(_buf.AsSpan(_n), out int w, default, CultureInfo.InvariantCulture);
        _n += w;
    }

    public void Int(int v)
    {
        // 12 bytes holds int.MinValue, eleven characters.
        Ensure(12);
        Utf8Formatter.TryFormat(v, _buf.AsSpan(_n), out int w);
        _n += w;
    }

    public void Dispose() { Flush(); _stream.Dispose(); }
}
