using System;
using System.IO;
using System.Threading;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>
    /// Watches the handlers folder and raises <see cref="Changed"/> once after a burst of file
    /// events, on a pool thread. The ".install-*" work folders of an install in progress are ignored.
    /// </summary>
    public sealed class HandlersWatcher : IDisposable
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

        private readonly FileSystemWatcher watcher;
        private readonly Timer timer;

        public HandlersWatcher(string folder)
        {
            timer = new Timer(_ => Changed?.Invoke(), null, Timeout.Infinite, Timeout.Infinite);
            watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
            watcher.Changed += OnEvent;
            watcher.Created += OnEvent;
            watcher.Deleted += OnEvent;
            watcher.Renamed += OnEvent;
            watcher.EnableRaisingEvents = true;
        }

        public event Action Changed;

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            string relative = e.FullPath.Substring(watcher.Path.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (relative.StartsWith(".install-", StringComparison.OrdinalIgnoreCase))
                return;
            timer.Change(Quiet, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            watcher.Dispose();
            timer.Dispose();
        }
    }
}
