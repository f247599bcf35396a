/*
 * Tracks hub reachability in the shared Hub.Connected and Hub.Checked flags, updated by ping
 * probes or by Report from hub exchanges already under way. Probes run directly through
 * ProbeAsync, rate-limited through EnsureOnlineAsync, on request through CheckNowAsync, or from a
 * timer that ticks every 30 seconds but only probes when due: every 30 seconds while offline,
 * every 5 minutes while online. Timer and requested checks go through SharedProbeAsync, so
 * concurrent callers share one running probe. SetConnected logs and notifies bridge events and
 * Changed listeners only for the first result or a changed value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming.Coop.Generic;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>Whether the hub is reachable over the network.</summary>
    public sealed class HubStatus : IDisposable
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan OnlineCheckInterval = TimeSpan.FromMinutes(5);

        private readonly HubClient client;
        private readonly IBridgeEvents events;
        private readonly object gate = new object();
        private readonly object probeGate = new object();
        private Task<bool> probe;
        private Timer monitor;
        private Func<bool> paused;
        /// <summary>
        /// MinValue makes the first interval check due at once.
        /// </summary>
        private DateTime lastProbeUtc = DateTime.MinValue;

        public HubStatus(HubClient client, IBridgeEvents events = null)
        {
            this.client = client;
            this.events = events;
        }

        /// <summary>Raised when the value changes; may arrive on a thread-pool thread.</summary>
        public event Action<bool> Changed;

        /// <summary>The last known answer.</summary>
        public bool IsOnline => Hub.Connected;

        /// <summary>Asks the hub again, without limiting the number of hub queries.</summary>
        public async Task<bool> ProbeAsync(CancellationToken cancellationToken)
        {
            lastProbeUtc = DateTime.UtcNow;
            var reachable = await client.PingAsync(cancellationToken).ConfigureAwait(false);
            SetConnected(reachable);
            return reachable;
        }

        /// <summary>Offline answers are rate-limited so a slow network is not hammered.</summary>
        public async Task<bool> EnsureOnlineAsync(CancellationToken cancellationToken)
        {
            if (Hub.Connected)
                return true;
            // Example: offline with a probe 10 seconds ago returns false without touching the
            // network.
            if (DateTime.UtcNow - lastProbeUtc < RetryInterval)
                return false;
            return await ProbeAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Explicit retry; unless forced, skipped while paused or when the last check is recent.</summary>
        public Task<bool> CheckNowAsync(bool force)
        {
            // Comparing with true treats a missing pause callback as not paused.
            if (!force && (paused?.Invoke() == true || !RequestedCheckDue(lastProbeUtc, DateTime.UtcNow)))
                return Task.FromResult(Hub.Connected);
            return SharedProbeAsync();
        }

        internal static bool RequestedCheckDue(DateTime lastProbeUtc, DateTime nowUtc)
        {
            return nowUtc - lastProbeUtc >= RetryInterval;
        }

        /// <summary>Periodic re-check of the hub.</summary>
        public void StartMonitoring(Func<bool> pause = null)
        {
            paused = pause;
            if (monitor == null)
                monitor = new Timer(_ => MonitorTickAsync(), null, RetryInterval, RetryInterval);
        }

        // watch while offline, rarely re-check while online
        internal static bool ProbeDue(bool online, DateTime lastProbeUtc, DateTime nowUtc)
        {
            return nowUtc - lastProbeUtc >= (online ? OnlineCheckInterval : RetryInterval);
        }

        private Task MonitorTickAsync()
        {
            if (paused?.Invoke() == true ||
                !ProbeDue(Hub.Connected, lastProbeUtc, DateTime.UtcNow))
                return Task.CompletedTask;
            return SharedProbeAsync();
        }

        private Task<bool> SharedProbeAsync()
        {
            Task<bool> running;
            lock (probeGate)
            {
                // A probe already running is returned to every caller; otherwise a new one starts
                // and is stored.
                running = probe ?? (probe = RunProbeAsync());
            }
            return running;
        }

        private async Task<bool> RunProbeAsync()
        {
            try
            {
                // Yielding returns control to SharedProbeAsync before the probe can finish, so the
                // finally cannot clear probe before it is assigned, which would leave a completed
                // task stored for good.
                await Task.Yield();
                return await ProbeAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ServiceLog.Warn("hub check failed", e);
                // On failure the last known state is returned instead of throwing.
                return Hub.Connected;
            }
            finally
            {
                lock (probeGate)
                {
                    // Clearing the field lets the next caller start a fresh probe.
                    probe = null;
                }
            }
        }

        public void Dispose()
        {
            monitor?.Dispose();
            monitor = null;
        }

        /// <summary>Records reachability learned as a side effect of a hub exchange already in flight.</summary>
        public void Report(bool reachable)
        {
            lastProbeUtc = DateTime.UtcNow;
            SetConnected(reachable);
        }

        private void SetConnected(bool online)
        {
            lock (gate)
            {
                // The first recorded result always notifies, even when it matches the default
                // Connected value.
                var first = !Hub.Checked;
                Hub.Checked = true;
                if (!first && Hub.Connected == online)
                    return;
                Hub.Connected = online;
            }

            // Logging and notifications run outside the lock.
            ServiceLog.Info(client.DisplayName + " is " + (online ? "online" : "offline"));
            try
            {
                // Each notification is guarded separately, so a failing bridge emit does not stop
                // Changed listeners.
                events?.Emit(new HubStatusChanged { Online = online });
            }
            catch (Exception e)
            {
                ServiceLog.Warn("app.hubStatusChanged could not be sent", e);
            }

            try
            {
                Changed?.Invoke(online);
            }
            catch (Exception e)
            {
                ServiceLog.Warn("hub status listener failed", e);
            }
        }
    }
}
