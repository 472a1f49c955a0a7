using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Media.Imaging;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info
{
    /// <summary>
    /// Loads and caches the illustration images the Info popup shows, from the add-in assembly's own
    /// <c>&lt;AssemblyName&gt;.g</c> resources, under <c>presentation/dialogs/info/assets/</c>, so
    /// nothing has to be copied to the output folder.
    /// </summary>
    internal static class InfoAssets
    {
        /// <summary>The components-versus-groups illustration.</summary>
        public const string ComponentsIllustration = "illustrations/components-vs-groups.png";

        private const string Folder = "presentation/dialogs/info/assets/";

        /// <summary>
        /// The ".g" resource set holds the files that WPF compiles as Resource items, keyed by
        /// lowercase relative path.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager(
            typeof(InfoAssets).Assembly.GetName().Name + ".g",
            typeof(InfoAssets).Assembly);

        private static readonly ConcurrentDictionary<string, BitmapSource?> Cache =
            new ConcurrentDictionary<string, BitmapSource?>(StringComparer.Ordinal);

        /// <summary>
        /// The image embedded at <paramref name="name"/> (relative to the assets folder), or
        /// <c>null</c> when it cannot be loaded -- a popup whose diagram is missing is still useful, so
        /// a bad resource must not be able to fail the popup.
        /// </summary>
        public static BitmapSource? TryGet(string name)
        {
            // Failures are cached too, as null, so an image that is missing is tried and logged
            // only once per name; concurrent first calls may run Load more than once.
            return Cache.GetOrAdd(name, Load);
        }

        private static BitmapSource? Load(string name)
        {
            try
            {
                using UnmanagedMemoryStream stream = Resources.GetStream(Folder + name, CultureInfo.InvariantCulture)
                    ?? throw new MissingManifestResourceException("The image is not embedded in the assembly.");

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using scope ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();
                // Freezing makes the bitmap usable from threads other than the one that loaded it,
                // which matters because the cache is shared.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Warning("[INFO] Could not load the image '" + name + "': " + ex.Message);
                return null;
            }
        }
    }
}
