using System;
using Nucleus.Bridge;
using Nucleus.Coop.Services.Handlers;
using Nucleus.Coop.Services.Library;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>
    /// What the library, handler and settings services share: the event sender, the hub client and
    /// its status, the update checks, the icon cache, artwork, folder search and the user profile.
    /// Built once by the composition root.
    /// </summary>
    public sealed class NucleusCore : IDisposable
    {
        public NucleusCore(IBridgeEvents events, UiDispatcher ui)
        {
            Events = events;
            Ui = ui;
            Notifier = new LibraryNotifier(events);
            Hub = new HubClient();
            HubStatus = new HubStatus(Hub, events);
            Updates = new HandlerUpdateChecker(Hub, HubStatus, ui, Notifier);
            Icons = new GameIconCache(Notifier);
            Artwork = new ArtworkDownloader(Hub);
            AutoSearch = new GameAutoSearch();
            UserProfile = new UserProfileStore();
        }

        /// <summary>Whether a game session is running; services refuse changes to the library meanwhile.</summary>
        public static bool SessionRunning => Setup.SetupSession.SessionRunning;

        public IBridgeEvents Events { get; }
        public UiDispatcher Ui { get; }
        public LibraryNotifier Notifier { get; }
        public HubClient Hub { get; }
        public HubStatus HubStatus { get; }
        public HandlerUpdateChecker Updates { get; }
        public GameIconCache Icons { get; }
        public ArtworkDownloader Artwork { get; }
        public GameAutoSearch AutoSearch { get; }
        public UserProfileStore UserProfile { get; }

        public void Dispose()
        {
            HubStatus.Dispose();
            Notifier.Flush();
            Notifier.Dispose();
            Hub.Dispose();
        }
    }
}
