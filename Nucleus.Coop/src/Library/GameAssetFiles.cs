using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nucleus.Coop.Services.Startup;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Where a game's artwork lives and what is there for it right now.
    /// </summary>
    public static class GameAssetFiles
    {
        /// <summary>
        /// Entries keep the leading dot because Path.GetExtension returns it.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".jpeg", ".jpg", ".png", ".bmp", ".gif" };

        /// <summary>Where a game's cover is stored.</summary>
        public static string CoverPath(string gameId) => Path.Combine(NucleusPaths.Covers, gameId + ".jpeg");

        /// <summary>
        /// Where a game's screenshots live: one folder per game, named for the
        /// game, holding the indexed files.
        /// </summary>
        public static string ScreenshotsFolder(string gameId) => Path.Combine(NucleusPaths.Screenshots, gameId);

        /// <summary>Where screenshot <paramref name="index"/> is stored.</summary>
        public static string ScreenshotPath(string gameId, int index) => Path.Combine(ScreenshotsFolder(gameId), index + "_" + gameId + ".jpeg");

        /// <summary>The cover stored for a game, whatever its extension.</summary>
        public static string FindCover(string gameId)
        {
            var exact = CoverPath(gameId);
            // The exact .jpeg path written by the downloader is checked first and avoids listing
            // the folder.
            if (File.Exists(exact))
            {
                return exact;
            }

            try
            {
                if (!Directory.Exists(NucleusPaths.Covers))
                {
                    return null;
                }

                // Any image named for the id, ignoring case and extension, counts; a name that
                // merely contains the id can be another game's. When several match, the first in
                // enumeration order wins.
                return Directory.EnumerateFiles(NucleusPaths.Covers)
                    .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), gameId, StringComparison.OrdinalIgnoreCase)
                        && IsImage(f));
            }
            catch (Exception)
            {
                // I/O or access errors are treated as there being no cover.
                return null;
            }
        }

        /// <summary>A game's screenshots, ordered by file name.</summary>
        public static List<string> FindScreenshots(string gameId)
        {
            var folder = ScreenshotsFolder(gameId);
            try
            {
                // The order is by name as text, not by number: "10_x.jpeg" sorts before
                // "2_x.jpeg".
                return Directory.Exists(folder)
                    ? Directory.EnumerateFiles(folder).Where(IsImage).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Removes the cover and screenshots stored for a game.
        ///
        /// A file or folder that cannot be deleted is logged as a warning and
        /// makes the result false.
        /// </summary>
        public static bool Delete(string gameId)
        {
            bool ok = true;
            try
            {
                // Only the one file FindCover returns is deleted. The cover and screenshot steps
                // are tried independently, so one failing does not skip the other.
                var cover = FindCover(gameId);
                if (cover != null)
                {
                    File.Delete(cover);
                }
            }
            catch (Exception e)
            {
                ok = false;
                ServiceLog.Warn("cover of " + gameId + " could not be deleted", e);
            }

            try
            {
                var shots = ScreenshotsFolder(gameId);
                if (Directory.Exists(shots))
                {
                    // The delete is recursive and removes the whole folder, including files that
                    // are not images.
                    Directory.Delete(shots, true);
                }
            }
            catch (Exception e)
            {
                ok = false;
                ServiceLog.Warn("screenshots of " + gameId + " could not be deleted", e);
            }

            return ok;
        }

        private static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }
}
