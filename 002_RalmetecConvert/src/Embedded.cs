/*
 * Turns an Assimp scene's metadata into a dictionary of invariant text and finds its embedded
 * textures. A texture is found either by a "*N" index or by matching its file name,
 * case-insensitively. Found textures are written as files in the output folder. Compressed data is
 * copied byte for byte, and raw texels are encoded as a PNG built here from zlib data and
 * CRC-checked chunks.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using Silk.NET.Assimp;

namespace Ralmetec.Convert;

// The scene's metadata and its embedded textures.
public static partial class Converter
{
    // The scene's metadata as invariant text. Floats are formatted as floats, so an FBX
    // UnitScaleFactor of 2.54 stays "2.54" rather than its double's 2.5399999618530273.
    private static unsafe Dictionary<string, string> ReadMetadata(Metadata* meta)
    {
        var result = new Dictionary<string, string>();
        // Missing metadata or missing key or value arrays give an empty dictionary, not an error.
        if (meta == null || meta->MKeys == null || meta->MValues == null) return result;
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < meta->MNumProperties; i++)
        {
            MetadataEntry entry = meta->MValues[i];
            // Entries without data are skipped. So are types not handled below, whose value is
            // null.
            if (entry.MData == null) continue;
            string value = entry.MType switch
            {
                MetadataType.Bool => *(byte*)entry.MData != 0 ? "true" : "false",
                MetadataType.Int32 => (*(int*)entry.MData).ToString(inv),
                MetadataType.Uint64 => (*(ulong*)entry.MData).ToString(inv),
                MetadataType.Float => (*(float*)entry.MData).ToString(inv),
                MetadataType.Double => (*(double*)entry.MData).ToString(inv),
                MetadataType.Aistring => ((AssimpString*)entry.MData)->AsString,
                MetadataType.Aivector3D => string.Join(" ", new ReadOnlySpan<float>(entry.MData, 3).ToArray().Select(f => f.ToString(inv))),
                _ => null,
            };
            // A repeated key keeps its last value.
            if (value != null) result[meta->MKeys[i].AsString] = value;
        }
        return result;
    }

    // "*N" names embedded texture N; any other path matches an embedded texture by file name.
    private static unsafe Silk.NET.Assimp.Texture* FindEmbedded(Scene* scene, string raw)
    {
        // A scene without embedded textures matches nothing.
        if (scene->MTextures == null) return null;
        // NumberStyles.None allows no sign. With 5 textures, "*3" gives texture 3, while "*7" and
        // "*-1" give null.
        if (raw.StartsWith('*'))
            return int.TryParse(raw.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n < scene->MNumTextures
                ? scene->MTextures[n] : null;
        string name = TexturePaths.FileName(raw);
        if (name == null) return null;
        // The first texture whose file name matches wins.
        for (int i = 0; i < scene->MNumTextures; i++)
            if (string.Equals(TexturePaths.FileName(scene->MTextures[i]->MFilename.AsString), name, StringComparison.OrdinalIgnoreCase))
                return scene->MTextures[i];
        return null;
    }

    // Compressed data is written as it is, with the extension the format hint gives; raw texels are
    // written as a PNG. Returns the file name beside the OBJ.
    private static unsafe string WriteEmbedded(Silk.NET.Assimp.Texture* texture, string raw, string outDir, IEnumerable<string> taken)
    {
        // The hint is 9 ASCII bytes, with trailing NULs cut and lower-cased, for example "png".
        string hint = Encoding.ASCII.GetString(texture->AchFormatHint, 9).TrimEnd('\0').ToLowerInvariant();
        string name = TexturePaths.FileName(texture->MFilename.AsString) ?? TexturePaths.FileName(raw.TrimStart('*')) ?? "texture";
        // In Assimp, a height of 0 marks compressed data whose byte size is held in MWidth.
        bool compressed = texture->MHeight == 0;
        // A non-empty, alphanumeric hint such as "jpg" gives ".jpg". Any other hint falls back to
        // the extension of the name, which may be empty.
        string ext = compressed ? (hint.Length > 0 && hint.All(char.IsAsciiLetterOrDigit) ? "." + hint : Path.GetExtension(name)) : ".png";
        string file = UniqueFile(outDir, Path.GetFileNameWithoutExtension(name) + ext, taken);

        // Raw texels are 4 bytes each, so a 2×3 texture reads 24 bytes.
        byte[] bytes = compressed
            ? new ReadOnlySpan<byte>(texture->PcData, (int)texture->MWidth).ToArray()
            : Png((int)texture->MWidth, (int)texture->MHeight, new ReadOnlySpan<byte>(texture->PcData, (int)(texture->MWidth * texture->MHeight * 4)));
        File.WriteAllBytes(Path.Combine(outDir, file), bytes);
        return file;
    }

    // An 8-bit RGBA PNG of texels stored as b, g, r, a.
    private static byte[] Png(int width, int height, ReadOnlySpan<byte> bgra)
    {
        // Each scanline starts with filter byte 0, meaning no filtering.
        var rows = new MemoryStream();
        for (int y = 0; y < height; y++)
        {
            rows.WriteByte(0);
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // Reorders b, g, r, a into the r, g, b, a that PNG colour type 6 expects.
                rows.Write([bgra[i + 2], bgra[i + 1], bgra[i], bgra[i + 3]]);
            }
        }
        var packed = new MemoryStream();
        // leaveOpen keeps packed readable after disposing z, which flushes the last compressed
        // bytes.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) rows.WriteTo(z);

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8 and colour type 6 (RGBA). The compression, filter and interlace bytes stay
        // 0.
        header[8] = 8; header[9] = 6;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();

        // The length counts the data only, while the CRC covers the type and the data. IEND, for
        // example, is a zero length, "IEND", and the CRC of those four letters.
        static void Chunk(Stream s, string type, byte[] data)
        {
            var word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            s.Write(word);
            byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
            s.Write(typed);
            BinaryPrimitives.WriteUInt32BigEndian(word, Crc32.HashToUInt32(typed));
            s.Write(word);
        }
    }
}
