using System.Buffers.Binary;

namespace Ralmetec.MaxReader;

/// <summary>
/// The asset metadata stream (FileAssetMetaData2/3): per asset a 16-byte id, then titles, each a
/// u32 character count, that many UTF-16 characters and a closing zero character. The first title
/// is the asset's type (Bitmap); the titles after it are its paths, the current one first. An asset
/// is keyed by the first u32 of its id, which is how the scene's bitmaps refer to it, and holds
/// one (character count, path) entry per path.
/// </summary>
internal sealed partial class MetaDict
{
    public static MetaDict Parse(byte[] data)
    {
        var meta = new MetaDict();
        int at = 0;
        try
        {
            while (at + 16 <= data.Length)
            {
                uint key = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
                at += 16;
                Title(data, ref at);
                var paths = new List<(object Value, object Shape)>();
                // The next asset's id starts where no title fits.
                while (Fits(data, at))
                {
                    long count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
                    paths.Add((count, Title(data, ref at)));
                }
                meta.Set(key, paths);
            }
        }
        // A damaged stream keeps the assets read before the damage.
        catch (PyError) { }
        return meta;
    }

    // A title is text closed by a zero character, and holds no zero character itself.
    private static bool Fits(byte[] data, int at)
    {
        if (at + 4 > data.Length) return false;
        long end = at + 4 + 2L * BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
        if (end + 2 > data.Length || data[end] != 0 || data[end + 1] != 0) return false;
        for (int i = at + 4; i < end; i += 2)
            if (data[i] == 0 && data[i + 1] == 0) return false;
        return true;
    }

    private static string Title(byte[] data, ref int at)
    {
        if (!Fits(data, at)) throw new PyError("struct.error: a title runs past the end of the metadata");
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
        string title = Py.Utf8Ignore(StripZeros(data.AsSpan(at + 4, 2 * count)));
        at += 4 + 2 * count + 2;
        return title;
    }
}
