using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Finds the game's executable by searching its install folder.
    ///
    /// The search is breadth-first and bounded, so the shallowest match wins and helpers
    /// buried deep in tool folders are not reached first.
    /// </summary>
    public static class ExecutableFinder
    {
        /// <summary>
        /// How deep the search descends below the install folder.
        /// </summary>
        public const int MaxDepth = 6;

        /// <summary>
        /// Caps the folders taken from the queue, the install folder included. When the cap is
        /// reached, the result is null even if the file lies deeper.
        /// </summary>
        public const int MaxFolders = 20000;

        /// <summary>
        /// Returns the full path of the shallowest match, or null. Cancellation throws
        /// OperationCanceledException.
        /// </summary>
        public static string Find(string folder, string executableName, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // A queue is what makes the search breadth-first, so a shallow exe always wins.
            Queue<(string Path, int Depth)> queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((folder, 0));
            int visited = 0;

            while (queue.Count > 0 && visited < MaxFolders)
            {
                // Checked once per folder, so a cancel takes effect before the next folder is
                // read.
                cancellationToken.ThrowIfCancellationRequested();

                (string Path, int Depth) entry = queue.Dequeue();
                // Counted before the folder is read, so unreadable folders also use up the cap.
                visited++;

                // An error in one folder abandons only that folder. The queue carries on.
                try
                {
                    string candidate = Path.Combine(entry.Path, executableName);
                    if (File.Exists(candidate))
                    {
                        // Prefer the name as it is actually cased on disk.
                        string[] matches = Directory.GetFiles(entry.Path, executableName);
                        // Falls back to the combined path if the listing finds nothing.
                        return matches.Length > 0 ? matches[0] : candidate;
                    }

                    // Folders at MaxDepth are searched but not expanded, so levels 0 to 6 are
                    // examined.
                    if (entry.Depth >= MaxDepth)
                    {
                        continue;
                    }

                    foreach (string directory in Directory.EnumerateDirectories(entry.Path))
                    {
                        DirectoryInfo info = new DirectoryInfo(directory);
                        if (SkippedFolders.Contains(info.Name))
                        {
                            continue;
                        }
                        // Skipping junctions and symbolic links also keeps a link loop from being
                        // walked.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            // Never follow a link out of the game's folder.
                            continue;
                        }
                        queue.Enqueue((directory, entry.Depth + 1));
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // A folder that cannot be read is skipped.
                }
                catch (IOException)
                {
                }
                catch (SecurityException)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Folders of redistributables, installers and engine internals never hold what is being
        /// launched.
        /// </summary>
        private static readonly HashSet<string> SkippedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "_CommonRedist", "CommonRedist", "Redist", "Redistributables", "__Installer",
            "Installer", "Installers", "DirectX", "DotNetFX", "vcredist",
            "$RECYCLE.BIN", "System Volume Information", ".git", "node_modules",
            "ShaderCache", "shadercache", "Logs"
        };
    }
}
