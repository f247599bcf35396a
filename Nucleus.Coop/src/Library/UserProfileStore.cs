using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;

namespace Nucleus.Coop.Services.Library
{
    // The one writer of userprofile.json, holding the whole game list now, so every write-back
    // goes through it: writes coalesce so the bursts never pile up, and a torn file can't ship
    public sealed class UserProfileStore
    {
        /// <summary>
        /// One write at a time. Two writers would clash on the same .tmp file.
        /// </summary>
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        // The newest json of each file, keyed by the path captured with it: a write made while
        // another was in flight replaces the one for the same file, so a burst is one write rather
        // than a queue, and each file's last value always reaches the disk. The queue never
        // re-reads anything a next user could already have changed
        private readonly ConcurrentDictionary<string, string> pending = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Writes the profile to disk. Returns without waiting: a burst of writes becomes one,
        /// and the disk never holds up the moment that triggered it
        /// </summary>
        public Task SaveAsync()
        {
            var profile = GameManager.Instance;
            lock (profile.User.Games)
            {
                // Sorted by game name so the saved order is stable. A null game or name sorts
                // first.
                profile.User.Games = profile.User.Games.OrderBy(g => g?.Game?.GameName).ToList();
            }

            // Captured now, with the path: both follow the profile, and it could be swapped
            // for another by the time the queue reaches them
            var json = JsonConvert.SerializeObject(profile.User, Formatting.Indented);
            // The json and its path are published as one, so a writer never pairs a json with
            // another profile's path.
            pending[profile.GetUserProfilePath()] = json;
            // Each call queues a writer. A writer that finds the json already taken writes
            // nothing, so its task can finish before the newest value is on disk.
            return Task.Run(WritePendingAsync);
        }

        private async Task WritePendingAsync()
        {
            await writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Taking each json out means later writers skip a value already written.
                foreach (var path in pending.Keys)
                {
                    if (pending.TryRemove(path, out var json)) WriteAtomically(path, json);
                }
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown, so the returned task never faults. The lost
                // value is not retried.
                ServiceLog.Error("userprofile.json could not be saved", e);
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// The content is written next to the target first, then swapped in, so an interrupted
        /// write leaves the previous file whole.
        /// </summary>
        internal static void WriteAtomically(string path, string content)
        {
            var temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, content);

            // Five retries 100 ms apart. The sixth IOException propagates to the caller.
            int attempt = 0;
            while (true)
            {
                try
                {
                    if (System.IO.File.Exists(path))
                        System.IO.File.Replace(temp, path, null);
                    else
                        System.IO.File.Move(temp, path);
                    break;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    // The file may still be held open; retry shortly
                    Thread.Sleep(100);
                }
                attempt++;
            }
        }
    }
}
