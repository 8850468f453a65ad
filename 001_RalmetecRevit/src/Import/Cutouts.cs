using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Opacity masks for imported layers. A layer that brings its own cutout has
    /// it copied beside the textures. Otherwise one is made from the texture's
    /// alpha channel, when enough of it is see-through. JPEG textures cannot hold
    /// an alpha channel and get none.
    /// </summary>
    internal static class Cutouts
    {
        /// <summary>Fewer see-through pixels than this and the layer is treated
        /// as solid.</summary>
        private const double Share = 0.01;
        /// <summary>
        /// Alpha below this counts as see-through: 127 does, 128 does not.
        /// </summary>
        private const byte SeeThrough = 128;

        /// <returns>the mask written beside the texture, or null - the material is then left alone</returns>
        public static string For(ConvertedLayer layer, string objDir, string texture, string textureDir)
        {
            try
            {
                // A cutout the layer brings takes precedence over the texture's alpha, and its
                // copy overwrites one left by an earlier import.
                if (layer.Cutout != null)
                {
                    var copy = Path.Combine(textureDir, layer.Cutout);
                    File.Copy(Path.Combine(objDir, layer.Cutout), copy, true);
                    return copy;
                }

                if (texture == null) return null;
                var extension = Path.GetExtension(texture).ToLowerInvariant();
                if (extension == ".jpg" || extension == ".jpeg") return null;

                var cutout = Path.Combine(textureDir,
                    Path.GetFileNameWithoutExtension(texture) + " cutout.png");
                // A mask is reused only while it is no older than its texture, so an edited
                // texture gets a fresh mask.
                if (File.Exists(cutout) && File.GetLastWriteTimeUtc(cutout) >= File.GetLastWriteTimeUtc(texture))
                    return cutout;
                return FromAlpha(texture, cutout) ? cutout : null;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file or an undecodable image, is logged and
                // leaves the material without a mask, so the import carries on.
                Log.Error("cutout of layer '" + layer.Name + "'", e);
                return null;
            }
        }

        private static bool FromAlpha(string texture, string cutout)
        {
            BitmapFrame original;
            // OnLoad decodes all pixels before the stream closes, so the texture file is not held
            // open.
            using (var file = File.OpenRead(texture))
                original = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.OnLoad).Frames[0];

            // Only the formats listed in HasAlpha get a mask; every other format returns false.
            if (!HasAlpha(original.Format)) return false;

            var width = original.PixelWidth;
            var height = original.PixelHeight;
            var pixels = new byte[width * height * 4];
            // After conversion to Bgra32 every pixel is 4 bytes with alpha last, hence the width *
            // 4 stride and index i * 4 + 3.
            new FormatConvertedBitmap(original, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, width * 4, 0);

            // The mask keeps each pixel's alpha as its grey level.
            var mask = new byte[width * height];
            var hidden = 0L;
            for (var i = 0; i < mask.Length; i++)
            {
                mask[i] = pixels[i * 4 + 3];
                if (mask[i] < SeeThrough) hidden++;
            }
            // For example, a 1000 x 1000 texture needs at least 10,000 see-through pixels to get a
            // mask.
            if (hidden < mask.Length * Share) return false;

            var grey = new PngBitmapEncoder();
            // Gray8 is one byte per pixel, so the stride is the width.
            grey.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8,
                null, mask, width)));
            using (var file = File.Create(cutout)) grey.Save(file);
            return true;
        }

        private static bool HasAlpha(PixelFormat format)
        {
            return new[]
            {
                PixelFormats.Bgra32, PixelFormats.Pbgra32,
                PixelFormats.Rgba64, PixelFormats.Prgba64,
                PixelFormats.Rgba128Float, PixelFormats.Prgba128Float,
                // A palette may hold see-through entries; an opaque one gives no see-through pixel
                // and so no mask.
                PixelFormats.Indexed1, PixelFormats.Indexed2, PixelFormats.Indexed4, PixelFormats.Indexed8
            }.Contains(format);
        }
    }
}
