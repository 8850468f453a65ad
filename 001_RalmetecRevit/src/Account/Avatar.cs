using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralmetec.Revit.Account
{
    /// <summary>
    /// The profile picture the account page shows, fetched from the HTTPS address the server
    /// named. A picture that cannot be fetched or decoded is simply not shown.
    /// </summary>
    internal static class Avatar
    {
        /// <summary>The largest picture that is accepted.</summary>
        private const int MaxBytes = 4 * 1024 * 1024;

        /// <summary>The widest or tallest picture that is decoded.</summary>
        private const int MaxSide = 6000;

        /// <summary>
        /// Shared by every fetch. Fifteen seconds is enough for a small picture.
        /// </summary>
        private static readonly HttpClient http = Client();

        private static HttpClient Client()
        {
            var client = Web.Client(TimeSpan.FromSeconds(15));

            // A larger reply fails instead of being buffered whole.
            client.MaxResponseContentBufferSize = MaxBytes;
            return client;
        }

        private static string? address;

        /// <summary>
        /// The address that the task in loading was started for.
        /// </summary>
        private static string? loadedFrom;

        private static Task<ImageSource?>? loading;

        /// <summary>Take note of the address the server named. The file behind it is fetched when
        /// something asks for it.</summary>
        public static void Heard(string? url)
        {
            // Anything but an absolute HTTPS address clears the address, so Load then returns
            // null.
            address = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                    ? url
                    : null;
        }

        /// <summary>
        /// Forget the address and any picture fetched from it.
        /// </summary>
        public static void Forget()
        {
            loadedFrom = null;
            address = null;
            loading = null;
        }

        /// <summary>The picture, fetched once per address and shared by every caller; <c>null</c>
        /// when there is none.</summary>
        public static Task<ImageSource?> Load()
        {
            var from = address;
            if (from is null)
            {
                return Task.FromResult<ImageSource?>(null);
            }

            // A new address, or nothing loaded since Forget, starts a fetch. Every other caller
            // gets the same task.
            if (from != loadedFrom || loading is null)
            {
                loadedFrom = from;
                loading = Fetch(from);
            }

            return loading;
        }

        private static async Task<ImageSource?> Fetch(string from)
        {
            try
            {
                // GetAsync reads the whole body by default, so the buffer limit set in Client
                // applies here.
                using var response = await http.GetAsync(from);
                response.EnsureSuccessStatusCode();

                // A redirect may have left HTTPS.
                if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                {
                    return null;
                }

                var bytes = await response.Content.ReadAsByteArrayAsync();
                if (bytes.Length == 0 || bytes.Length > MaxBytes)
                {
                    return null;
                }

                // Only the size is read here, so an oversized picture is refused before it is decoded.
                var first
                    = BitmapDecoder.Create(
                        new MemoryStream(bytes),
                        BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.None).Frames[0];

                if (first.PixelWidth <= 0 || first.PixelHeight <= 0
                    || first.PixelWidth > MaxSide || first.PixelHeight > MaxSide)
                {
                    return null;
                }

                // Decoded at the size the page shows it.
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the stream during EndInit, so the picture does not depend on it
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // Only the width is set, so the height keeps the picture's proportions.
                image.DecodePixelWidth = 144;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception error)
            {
                Log.Info("account: picture not shown: " + Log.Private(error));
                // Only a thrown error is retried. A reply refused above stays cached as null for
                // its address. The check leaves alone a newer address that took over in the
                // meantime.
                if (loadedFrom == from)
                {
                    // Not cached as a failure: a later load tries again.
                    loadedFrom = null;
                }
                return null;
            }
        }
    }
}
