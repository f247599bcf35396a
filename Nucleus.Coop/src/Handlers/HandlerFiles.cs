using Nucleus.Coop.Services.Library;
using Nucleus.Gaming.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>
    /// Unzipping, installing and removing handler zips. The host never runs a handler script here;
    /// it just moves files around on the disk
    /// </summary>
    public static class HandlerFiles
    {
        /// <summary>
        /// Unzips a handler archive into a work folder, noting the top-level folders that hold assets
        /// and reading its script without running it.
        ///
        /// The script can sit at the root or be named after the archive. Nothing is installed here;
        /// an archive that turns out not to be a handler is rejected
        /// </summary>
        public static ExtractedHandler Extract(string archivePath, string workFolder, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Created first so GetFullPath gives the real root used by the prefix check.
            Directory.CreateDirectory(workFolder);
            // The trailing separator makes the prefix exact: with "C:\work\", the path
            // "C:\work2\x" fails, though it would pass "C:\work".
            var root = Path.GetFullPath(workFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var assetFolders = new List<string>();
            string scriptInFolder;
            HandlerScriptInfo script;
            string title;
            try
            {
                using (var archive = ZipFile.OpenRead(archivePath))
                {
                    var entries = archive.Entries.ToList();
                    // At least 1, so an empty archive doesn't divide by zero.
                    var total = Math.Max(1, entries.Count);
                    var done = 0;
                    var reportedPercent = -1;
                    foreach (var entry in entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Backslash separators are normalised so entries split the same whichever
                        // way the zip was written.
                        var name = entry.FullName.Replace('\\', '/');
                        var segments = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (segments.Length == 0) continue;

                        // An archive can name a path outside its own root
                        if (segments.Any(s => s == ".." || s.Contains(':')) || name.StartsWith("/", StringComparison.Ordinal))
                            throw new InvalidHandlerPackageException(I18n.T("host.handlers.package.unsafePath", new { path = entry.FullName }));

                        // Top-level folders hold the handler's assets
                        var isDirectory = name.EndsWith("/", StringComparison.Ordinal);
                        // The first-seen casing is kept, and names are compared
                        // case-insensitively, as Windows paths are.
                        if ((segments.Length > 1 || isDirectory) && !assetFolders.Contains(segments[0], StringComparer.OrdinalIgnoreCase))
                            assetFolders.Add(segments[0]);

                        // A second guard: the resolved path must stay under the work folder,
                        // catching what the segment check misses.
                        var target = Path.GetFullPath(Path.Combine(workFolder, Path.Combine(segments)));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidHandlerPackageException(I18n.T("host.handlers.package.unsafePath", new { path = entry.FullName }));
                        if (isDirectory)
                            Directory.CreateDirectory(target);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // A later entry with the same path replaces an earlier one.
                            entry.ExtractToFile(target, overwrite: true);
                        }

                        done++;
                        // Reported only when the value changes, so even 10,000 entries make at
                        // most 101 reports (0 to 100).
                        var percent = done * 100 / total;
                        if (percent != reportedPercent)
                        {
                            reportedPercent = percent;
                            progress?.Report(percent);
                        }
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // Only a corrupt or non-zip archive becomes a user-facing error. Cancellation and
                // IO errors pass through unchanged, and the work folder is left as it is.
                throw new InvalidHandlerPackageException(I18n.T("host.handlers.package.invalidArchive"), ex);
            }

            scriptInFolder = FindScript(workFolder, archivePath)
                ?? throw new InvalidHandlerPackageException(I18n.T("host.handlers.package.noScript"));
            script = HandlerScript.ParseFile(scriptInFolder);
            if (!script.IsHandler)
                throw new InvalidHandlerPackageException(I18n.T("host.handlers.package.notAHandler"));

            // A game name made only of forbidden characters falls back to the archive's name, then
            // to an error.
            title = HandlerScript.ToTitle(script.GameName)
                ?? HandlerScript.ToTitle(Path.GetFileNameWithoutExtension(archivePath))
                ?? throw new InvalidHandlerPackageException(I18n.T("host.handlers.package.noGameName"));
            // Asset folders become full paths under the work folder, keeping only those that exist
            // as directories.
            return new ExtractedHandler
            {
                ScriptPath = scriptInFolder,
                AssetFolders = assetFolders.Select(f => Path.Combine(workFolder, f)).Where(Directory.Exists).ToList(),
                Script = script,
                Title = title,
            };
        }

        /// <summary>
        /// Where an extracted handler's script will be installed
        /// </summary>
        public static string ScriptPathFor(string handlersFolder, string title)
            => Path.Combine(handlersFolder, title + ".js");

        /// <summary>
        /// Moves an extracted handler into the handlers folder under its own title, replacing a previous one
        /// </summary>
        public static InstalledHandlerFiles Install(ExtractedHandler extracted, string handlersFolder)
        {
            Directory.CreateDirectory(handlersFolder);
            var scriptPath = ScriptPathFor(handlersFolder, extracted.Title);
            var assetFolder = Path.Combine(handlersFolder, extracted.Title);

            // Assets are removed too, so a re-uploaded handler loses a file it no longer ships
            DeleteHandlerFiles(handlersFolder, extracted.Title);
            // The old script was removed above. File.Move fails when its destination exists.
            File.Move(extracted.ScriptPath, scriptPath);
            // A handler without assets gets no asset folder, and its previous one is already gone.
            if (extracted.AssetFolders.Count > 0)
            {
                Directory.CreateDirectory(assetFolder);
                foreach (var folder in extracted.AssetFolders)
                    MoveContents(folder, assetFolder);
            }

            return new InstalledHandlerFiles
            {
                Title = extracted.Title,
                ScriptPath = scriptPath,
                Script = extracted.Script,
            };
        }

        /// <summary>
        /// Installs a loose handler script, copied to the handlers folder with the title it already has
        /// </summary>
        public static InstalledHandlerFiles InstallScript(string scriptPath, string handlersFolder)
        {
            Directory.CreateDirectory(handlersFolder);
            // The file's own name is used as the title, without ToTitle cleaning.
            var title = Path.GetFileNameWithoutExtension(scriptPath);
            var installed = ScriptPathFor(handlersFolder, title);
            var script = HandlerScript.ParseFile(scriptPath);
            // A script chosen from the handlers folder itself would otherwise be recycled before
            // it could be copied.
            if (!string.Equals(Path.GetFullPath(scriptPath), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
            {
                // The script it replaces goes to the recycle bin, so it can be restored
                UserDataDeletion.Delete(installed, DeleteMode.RecycleBin);
                File.Copy(scriptPath, installed, overwrite: true);
            }
            return new InstalledHandlerFiles
            {
                Title = title,
                ScriptPath = installed,
                Script = script,
            };
        }

        /// <summary>
        /// Deletes a handler's installed files: its asset folder and its script
        /// </summary>
        public static void DeleteHandlerFiles(string handlersFolder, string title)
        {
            // Missing targets are skipped. If the first delete throws, the script is not
            // attempted.
            UserDataDeletion.Delete(Path.Combine(handlersFolder, title), DeleteMode.RecycleBin);
            UserDataDeletion.Delete(ScriptPathFor(handlersFolder, title), DeleteMode.RecycleBin);
        }

        /// <summary>
        /// Removes a scratch folder, ignoring any error
        /// </summary>
        public static void TryDeleteFolder(string folder)
        {
            // A permanent delete, not the Recycle Bin, and any failure leaves the folder in place.
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
            catch (Exception) { }
        }

        // The script is looked for at the top of the work folder only: handler.js, a script
        // named after the archive, or the single script there
        private static string FindScript(string workFolder, string archivePath)
        {
            // Lookup order: handler.js, then a script named after the archive, then a lone script.
            var atRoot = Path.Combine(workFolder, "handler.js");
            if (File.Exists(atRoot)) return atRoot;

            var named = Path.Combine(workFolder, Path.GetFileNameWithoutExtension(archivePath) + ".js");
            if (File.Exists(named)) return named;

            // Top level only, so a script inside a subfolder stays an asset.
            var scripts = Directory.GetFiles(workFolder, "*.js", SearchOption.TopDirectoryOnly);
            // One script is unambiguous; none or several give no script
            return scripts.Length == 1 ? scripts[0] : null;
        }

        /// <summary>
        /// source must have no trailing separator, because Substring(source.Length + 1) drops
        /// exactly one.
        /// </summary>
        private static void MoveContents(string source, string target)
        {
            // Folders are made first so empty ones survive. Emptied source folders stay behind.
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(target, directory.Substring(source.Length + 1)));

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(source.Length + 1);
                var destination = Path.Combine(target, relative);
                // A file already installed under the same path is replaced
                if (File.Exists(destination)) File.Delete(destination);
                // Files moved over an installed copy replace it permanently, without the Recycle
                // Bin.
                File.Move(file, destination);
            }
        }
    }
}
