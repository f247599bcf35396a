using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Coop.Services.Handlers;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Fetches a game's artwork from the hub: the cover, and up to
    /// <see cref="MaxScreenshots"/> screenshots.
    ///
    /// Files already on disk are kept.
    /// </summary>
    public sealed class ArtworkDownloader
    {
        /// <summary>The most screenshots downloaded for one game.</summary>
        public const int MaxScreenshots = 5;

        private readonly HubClient hub;

        public ArtworkDownloader(HubClient hub)
        {
            this.hub = hub;
        }

        /// <summary>
        /// Fills a game's cover and screenshots in, keeping what is already
        /// there. Returns whether anything was written.
        /// </summary>
        public async Task<bool> DownloadAsync(string gameId, string handlerId, CancellationToken cancellationToken)
        {
            bool wrote = false;
            // With no handler, nothing is fetched or written and the result is false.
            var handler = await hub.GetHandlerAsync(handlerId, cancellationToken).ConfigureAwait(false);
            if (handler == null)
            {
                return false;
            }

            // FindCover matches any image extension, so a cover stored under another extension
            // also stops the download.
            if (!string.IsNullOrEmpty(handler.CoverImageId) && GameAssetFiles.FindCover(gameId) == null)
            {
                var bytes = await hub.GetBytesAsync(HubClient.CoverUrl(handler.CoverImageId), cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(GameAssetFiles.CoverPath(gameId)));
                SaveAsJpeg(bytes, GameAssetFiles.CoverPath(gameId));
                wrote = true;
            }

            var screenshots = handler.ScreenshotIds;
            // At most MaxScreenshots are fetched: with 8 ids, only indexes 0 to 4. A file already
            // at index i counts as hub screenshot i.
            for (int i = 0; i < Math.Min(MaxScreenshots, screenshots.Count); i++)
            {
                // On cancellation, files written earlier in the loop stay on disk.
                cancellationToken.ThrowIfCancellationRequested();

                var target = GameAssetFiles.ScreenshotPath(gameId, i);
                if (File.Exists(target))
                {
                    continue;
                }

                var bytes = await hub.GetBytesAsync(HubClient.IgdbImageUrl(screenshots[i], "t_original"), cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(GameAssetFiles.ScreenshotsFolder(gameId));
                SaveAsJpeg(bytes, target);
                wrote = true;
            }

            return wrote;
        }

        /// <summary>
        /// Bytes out of the hub are not necessarily a JPEG, so anything else
        /// is converted. Each file is written to a scratch name and only then
        /// moved over the real one, so a reader never sees a half-written
        /// file.
        /// </summary>
        public static void SaveAsJpeg(byte[] bytes, string path)
        {
            // The scratch file sits beside the target, so the final Move or Replace stays within
            // one folder.
            var scratch = path + ".tmp";
            using (var source = new MemoryStream(bytes))
            using (var image = Image.FromStream(source))
            {
                // JPEG bytes are written as they are, not re-encoded. Image.FromStream throws on
                // bytes that are not an image, before any file is written.
                if (image.RawFormat.Guid == ImageFormat.Jpeg.Guid)
                {
                    File.WriteAllBytes(scratch, bytes);
                }
                else
                {
                    image.Save(scratch, ImageFormat.Jpeg);
                }
            }

            // File.Replace needs an existing destination and File.Move fails on one, hence the
            // branch.
            if (File.Exists(path))
            {
                File.Replace(scratch, path, null);
            }
            else
            {
                File.Move(scratch, path);
            }
        }
    }
}
