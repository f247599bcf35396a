/*
 * Debounces file changes in the handlers folder. Every create, change, delete or rename resets a
 * one-shot timer to 500 ms, and only after the folder has been quiet for that long does the timer
 * raise Changed. The timer starts disabled, so nothing is raised before the first file event.
 */
using System;
using System.IO;
using System.Threading;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>
    /// Watches the handlers folder and raises <see cref="Changed"/> once after a burst of file
    /// events, on a pool thread.
    /// </summary>
    public sealed class HandlersWatcher : IDisposable
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(500);

        private readonly FileSystemWatcher watcher;
        private readonly Timer timer;

        public HandlersWatcher(string folder)
        {
            // Created with no due time and no period, so it fires only after OnEvent arms it, and
            // then just once.
            timer = new Timer(_ => Changed?.Invoke(), null, Timeout.Infinite, Timeout.Infinite);
            watcher = new FileSystemWatcher(folder);
            watcher.Changed += OnEvent;
            watcher.Created += OnEvent;
            watcher.Deleted += OnEvent;
            watcher.Renamed += OnEvent;
            watcher.EnableRaisingEvents = true;
        }

        public event Action Changed;

        private void OnEvent(object sender, FileSystemEventArgs e)
        {
            // Re-arming pushes the deadline back. For example, ten events 100 ms apart raise
            // Changed once, 500 ms after the last event.
            timer.Change(Quiet, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            // The watcher goes first so it stops arming the timer before the timer is disposed.
            watcher.Dispose();
            timer.Dispose();
        }
    }
}
