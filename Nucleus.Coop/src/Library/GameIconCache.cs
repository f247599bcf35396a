using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Gaming;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// One 128px PNG per game the card and the nav can point at. Extraction can take
    /// seconds, so a request serves the last good file at once and queues the refresh; nothing
    /// here ever makes a page or an API response wait on it.
    /// </summary>
    public sealed class GameIconCache
    {
        /// <summary>Largest edge of a cached icon.</summary>
        private const int MaxSize = 128;

        private readonly LibraryNotifier notifier;
        /// <summary>
        /// Game id to the source description last confirmed to match the PNG on disk; ids compare
        /// case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> fresh = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used as a set: an id is present while a render for that game is waiting or running.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> queued = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The number of extractions in flight stays at two however deep the queue gets.
        /// </summary>
        private readonly SemaphoreSlim renderSlots = new SemaphoreSlim(2, 2);

        public GameIconCache(LibraryNotifier notifier)
        {
            this.notifier = notifier;
        }

        /// <summary>
        /// The URL the card should show right now. A missing or stale file is tolerated and a
        /// refresh queued; without any icon source the default icon is returned.
        /// </summary>
        public string GetUrl(string gameId, string exePath, string customIconPath)
        {
            string source = Describe(exePath, customIconPath);
            if (source == null)
                return DefaultIconUrl();

            string png = PngPath(gameId);
            // The memo skips the disk check; only when it is missing or names another source are
            // the PNG and record read.
            if (!fresh.TryGetValue(gameId, out string known) || known != source)
            {
                if (!IsFresh(gameId, source))
                    Queue(gameId, source);
            }
            // The PNG URL is returned even before the first render finishes; GamesChanged tells
            // clients to fetch it again once it exists.
            return NucleusPaths.AssetUrl(png) ?? DefaultIconUrl();
        }

        /// <summary>Re-renders the game's icon now, after the executable or the custom icon on disk changed.</summary>
        public void Refresh(string gameId, string exePath, string customIconPath)
        {
            // Skips the freshness check and always queues, but a render already queued for this
            // game absorbs the request.
            fresh.TryRemove(gameId, out _);
            string source = Describe(exePath, customIconPath);
            if (source != null)
                Queue(gameId, source);
        }

        /// <summary>A deleted game takes its cached pixels with it so a re-added shortcut cannot show the last icon.</summary>
        public void Delete(string gameId)
        {
            fresh.TryRemove(gameId, out _);
            TryDelete(PngPath(gameId));
            TryDelete(SourcePath(gameId));
        }

        public static string DefaultIconUrl()
        {
            return NucleusPaths.AssetUrl(Path.Combine(NucleusPaths.Icons, "default.png"));
        }

        /// <summary>Renders a described icon source to a bitmap no larger than the cache size.</summary>
        public static Bitmap Render(string source)
        {
            // Expects the kind:path form Describe builds. The first colon splits it, so in
            // "exe:C:\g.exe" the drive letter's colon stays in the path.
            int pivot = source.IndexOf(':');
            string kind = source.Substring(0, pivot);
            string path = source.Substring(pivot + 1);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // A custom icon that is itself an executable is extracted like one.
            if (kind == "exe" || extension == ".exe")
                return ExtractExecutableIcon(path);

            if (extension == ".ico")
            {
                // The 256px frame is requested, and Fit then scales it down to the cache size.
                using (Icon icon = new Icon(path, 256, 256))
                using (Bitmap frame = icon.ToBitmap())
                    return Fit(frame);
            }
            // Reading the bytes first leaves the source file closed while the image is decoded.
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image image = Image.FromStream(stream))
                return Fit(image);
        }

        internal static string Describe(string exePath, string customIconPath)
        {
            // An existing custom icon wins. A custom path whose file is gone falls back to the
            // executable.
            if (!string.IsNullOrEmpty(customIconPath) && File.Exists(customIconPath))
                return "custom:" + customIconPath;
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return null;
            return "exe:" + exePath;
        }

        private static string PngPath(string gameId) => Path.Combine(NucleusPaths.IconCache, gameId + ".png");

        private static string SourcePath(string gameId) => Path.Combine(NucleusPaths.IconCache, gameId + ".src");

        private bool IsFresh(string gameId, string source)
        {
            try
            {
                string png = PngPath(gameId);
                string record = SourcePath(gameId);
                // The record must equal the source exactly, so switching between exe and custom,
                // or changing a path, forces a re-render.
                if (!File.Exists(png) || !File.Exists(record) || File.ReadAllText(record) != source)
                    return false;
                string sourcePath = source.Substring(source.IndexOf(':') + 1);
                // A PNG older than its source means the source changed after the last render.
                if (File.GetLastWriteTimeUtc(png) < File.GetLastWriteTimeUtc(sourcePath))
                    return false;
                // The memo is set only after the disk agrees.
                fresh[gameId] = source;
                return true;
            }
            catch (Exception)
            {
                // Any IO error counts as stale, so the outcome is a re-render rather than a failed
                // request.
                return false;
            }
        }

        private void Queue(string gameId, string source)
        {
            // At most one pending render per game.
            if (!queued.TryAdd(gameId, 0))
                return;
            Task.Run(async () =>
            {
                // Each task waits for a slot inside the background task, so callers never block
                // here.
                await renderSlots.WaitAsync().ConfigureAwait(false);
                try
                {
                    RenderToCache(gameId, source);
                    // The memo is updated before the notification, so a client reacting to it
                    // finds the game fresh.
                    fresh[gameId] = source;
                    notifier.GamesChanged(new[] { gameId });
                }
                catch (Exception ex)
                {
                    // The memo stays untouched, so a later GetUrl checks the disk again and may
                    // queue another attempt.
                    ServiceLog.Warn($"icon of {gameId} could not be rendered from {source}", ex);
                }
                finally
                {
                    renderSlots.Release();
                    // Removed only after the render ends, so a new request for the same game can
                    // queue only once this one is done.
                    queued.TryRemove(gameId, out _);
                }
            });
        }

        private static void RenderToCache(string gameId, string source)
        {
            Directory.CreateDirectory(NucleusPaths.IconCache);
            using (Bitmap bitmap = Render(source))
            {
                if (bitmap == null)
                    throw new InvalidOperationException("no icon");
                string png = PngPath(gameId);
                string staging = png + ".tmp";
                // Written to a staging file first so the swap below never exposes a half-written
                // PNG.
                bitmap.Save(staging, ImageFormat.Png);
                // The icon is the only thing a request can see, so the switch is atomic: the card
                // keeps serving the previous complete PNG until this line runs.
                if (File.Exists(png))
                    File.Replace(staging, png, null);
                else
                    File.Move(staging, png);
                // The record is written after the PNG. If that step is lost, the record is stale
                // or missing and IsFresh forces a re-render.
                File.WriteAllText(SourcePath(gameId), source);
            }
        }

        /// <summary>
        /// The executable's own icon resources come first; the shell's association icon remains
        /// the fallback for executables that carry no icon resources at all.
        /// </summary>
        private static Bitmap ExtractExecutableIcon(string path)
        {
            IntPtr[] hIcons = new IntPtr[1];
            uint[] ids = new uint[1];
            try
            {
                // Asks for the first icon at 128×128; both 0 and uint.MaxValue are treated as no
                // icon.
                uint extracted = PrivateExtractIcons(path, 0, MaxSize, MaxSize, hIcons, ids, 1, 0);
                if (extracted != 0 && extracted != uint.MaxValue && hIcons[0] != IntPtr.Zero)
                {
                    using (Icon icon = Icon.FromHandle(hIcons[0]))
                    using (Bitmap frame = icon.ToBitmap())
                        return Fit(frame);
                }
            }
            finally
            {
                // Runs even when Fit throws, so the handle is destroyed on every path.
                if (hIcons[0] != IntPtr.Zero)
                    DestroyIcon(hIcons[0]);
            }

            // A null here reaches RenderToCache, which logs it as "no icon".
            using (Icon icon = Shell32.GetIcon(path, false))
            {
                if (icon == null)
                    return null;
                using (Bitmap frame = icon.ToBitmap())
                    return Fit(frame);
            }
        }

        /// <summary>Never upscales; larger art is scaled down to fit the cache size.</summary>
        private static Bitmap Fit(Image image)
        {
            // 256×128 gives a ratio of 0.5 and a 128×64 result, while 64×64 gives a ratio of 1 and
            // stays 64×64.
            double ratio = Math.Min(1d, Math.Min((double)MaxSize / image.Width, (double)MaxSize / image.Height));
            // The floor of 1 keeps extreme shapes valid: 1000×1 scales to 128×0.128, which would
            // round to 0.
            int width = Math.Max(1, (int)Math.Round(image.Width * ratio));
            int height = Math.Max(1, (int)Math.Round(image.Height * ratio));
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                // Clearing to transparent keeps the alpha of icons that do not cover the whole
                // bitmap.
                graphics.Clear(Color.Transparent);
                graphics.DrawImage(image, 0, 0, width, height);
                return bitmap;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // A leftover file is harmless.
            }
        }

        /// <summary>
        /// One requested icon out of user32's PrivateExtractIcons; the handle must be destroyed
        /// or every refresh leaks a GDI resource.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint PrivateExtractIcons(string szFileName, int nIconIndex, int cxIcon, int cyIcon,
            IntPtr[] phicon, uint[] piconid, uint nIcons, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
