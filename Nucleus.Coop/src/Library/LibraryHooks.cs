using System;
using System.Collections.Generic;
using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// The seams between Nucleus's library and its game handlers, as the service sees them.
    ///
    /// This class carries nothing about any particular game: it only raises events and forwards
    /// change notices to the attached notifier.
    /// </summary>
    public static class LibraryHooks
    {
        /// <summary>
        /// Raised when a game's installation on disk changes. Anything that keeps what it found
        /// about an installation subscribes here and drops what it has about that game.
        /// </summary>
        public static event Action<string> SetupInvalidated;

        /// <summary>
        /// Raised when Nucleus's handler list is replaced wholesale, with the ids of the games
        /// concerned.
        /// </summary>
        public static event Action<IReadOnlyList<string>> HandlersReplaced;

        /// <summary>
        /// Raised when the setting that disables game profiles is changed, with the new value.
        /// </summary>
        public static event Action<bool> GameProfilesSettingChanged;

        /// <summary>
        /// Asks Nucleus to refresh its copy of one game. Does nothing until a notifier is attached.
        /// </summary>
        public static void NotifyGameChanged(string gameId)
        {
            // Before Attach, a change is dropped, not queued.
            if (notifier != null)
            {
                notifier.GamesChanged(gameId);
            }
        }

        private static LibraryNotifier notifier;

        /// <summary>
        /// A later Attach replaces the earlier notifier.
        /// </summary>
        internal static void Attach(LibraryNotifier libraryNotifier)
        {
            notifier = libraryNotifier;
        }

        internal static void RaiseSetupInvalidated(string gameId)
        {
            // The copy to a local means a subscriber leaving between the check and the call cannot
            // cause a call on null. Subscribers run on the caller's thread, and an exception from
            // one stops the rest and reaches the caller.
            Action<string> handler = SetupInvalidated;
            if (handler != null)
            {
                handler(gameId);
            }
        }

        internal static void RaiseHandlersReplaced(IReadOnlyList<string> gameIds)
        {
            Action<IReadOnlyList<string>> handler = HandlersReplaced;
            if (handler != null)
            {
                handler(gameIds);
            }
        }

        internal static void RaiseGameProfilesSettingChanged(bool disabled)
        {
            Action<bool> handler = GameProfilesSettingChanged;
            if (handler != null)
            {
                handler(disabled);
            }
        }
    }
}
