/*
 * Wires the app together at startup. The constructor builds the bridge host, the core and the
 * services in dependency order, then registers each service under its interface. It also starts
 * the hub monitor, handler hot reload and a one-time update check. Objects that must be disposed
 * pass through Own, which records them in creation order. Dispose cancels the token used by the
 * background check, then disposes the recorded objects in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Handlers;
using Nucleus.Coop.Services.Library;
using Nucleus.Coop.Services.Localization;
using Nucleus.Coop.Services.Notices;
using Nucleus.Coop.Services.Profiles;
using Nucleus.Coop.Services.Session;
using Nucleus.Coop.Services.Settings;
using Nucleus.Coop.Services.Setup;
using Nucleus.Gaming;
using Nucleus.Gaming.Forms;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>
    /// Creates the bridge host, the engine's game manager and the services once, on the window's
    /// thread, registers each service with the host and starts what runs in the background;
    /// disposes what it started when the window closes.
    /// </summary>
    public sealed class CompositionRoot : IDisposable
    {
        /// <summary>
        /// Holds disposables in creation order; Dispose walks the list backwards.
        /// </summary>
        private readonly List<IDisposable> owned = new List<IDisposable>();
        /// <summary>
        /// Cancelled first in Dispose, so a still-running update check is asked to stop before core
        /// is disposed.
        /// </summary>
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        /// <param name="shell">The window.</param>
        /// <param name="webViewVersion">The WebView2 runtime's version, null while the window has none.</param>
        public CompositionRoot(IHostShell shell, Func<string> webViewVersion)
        {
            Host = new BridgeHost(shell.UiContext, ServiceLog.Bridge);
            var manager = new GameManager();
            // Core is owned here. Of the services built on it, only I18nService and SetupSession
            // are owned as well.
            var core = Own(new NucleusCore(Host.Events, new UiDispatcher(shell.UiContext)));
            LibraryHooks.Attach(core.Notifier);
            // Receives a callback rather than the current value, so it can ask whether a session
            // is running each time it needs to.
            core.HubStatus.StartMonitoring(() => NucleusCore.SessionRunning);
            Own(new HandlerHotReload(core, manager)).Start();

            var board = new NoticeBoard(Host.Events);
            // The current UserPrompts.Handler is passed into the new web handler before being
            // replaced by it.
            UserPrompts.Handler = new WebUserPrompts(board, () => shell.PageState, UserPrompts.Handler);
            var handlers = new HandlersService(core);
            // This one SetupSession is shared by the setup, profiles and session services.
            var setup = Own(new SetupSession(Host.Events, shell.UiContext, handlers, new AudioOutputs()));

            Host.Register<IAppService>(new AppService(Host, core, webViewVersion));
            Host.Register<IHandlersService>(handlers);
            Host.Register<ILibraryService>(new LibraryService(core));
            Host.Register<ISettingsService>(new SettingsService(core));
            Host.Register<II18nService>(Own(new I18nService(Host.Events)));
            Host.Register<INoticesService>(board);
            Host.Register<ISetupService>(new SetupService(setup));
            Host.Register<IProfilesService>(new ProfilesService(setup));
            Host.Register<ISessionService>(new SessionService(setup, Host.Events, shell, board));

            // Not awaited: the constructor returns at once, and CheckUpdatesAsync catches its own
            // failures.
            _ = CheckUpdatesAsync(core, stopping.Token);
            ServiceLog.Info("services started");
        }

        public BridgeHost Host { get; }

        /// <summary>Asks the hub once at start whether the library's handlers have updates.</summary>
        private static async Task CheckUpdatesAsync(NucleusCore core, CancellationToken cancellationToken)
        {
            try
            {
                // With no targets, or a hub that does not come online, the check ends without
                // contacting the update service.
                var targets = HandlerUpdateChecker.LibraryTargets();
                if (targets.Count > 0 && await core.HubStatus.EnsureOnlineAsync(cancellationToken).ConfigureAwait(false))
                    await core.Updates.CheckAsync(targets, throwWhenOffline: false, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation at shutdown, is only logged, so the
                // unawaited task never faults.
                ServiceLog.Warn("update check at start failed", ex);
            }
        }

        /// <summary>
        /// Returns its argument so that an object can be created and recorded in one expression.
        /// </summary>
        private T Own<T>(T item) where T : IDisposable
        {
            owned.Add(item);
            return item;
        }

        public void Dispose()
        {
            stopping.Cancel();
            // Reverse order disposes later objects before the objects they were built from.
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                // A Dispose that throws is logged, and the remaining objects are still disposed.
                try
                {
                    owned[i].Dispose();
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn("shutdown: " + owned[i].GetType().Name + " could not be disposed", ex);
                }
            }
            // Clearing the list means a second Dispose disposes nothing again.
            owned.Clear();
        }
    }
}
