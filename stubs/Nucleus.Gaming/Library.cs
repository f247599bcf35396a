// Stand-in for the game engine's library and handler options: the user's games (UserProfile,
// UserGameInfo) with each game's user preferences (GameMetaInfo), a handler's link to the hub
// (Hub), its options (GameOption) and extra setup steps (CustomStep). Plain holders: values are
// kept in memory and read back.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;
using Nucleus.Gaming.Coop.Generic;

namespace Nucleus.Gaming.Coop
{
    /// <summary>The user's game library.</summary>
    public class UserProfile
    {
        public List<UserGameInfo> Games { get; set; } = new List<UserGameInfo>();
    }

    /// <summary>One library entry: which handler plays which executable.</summary>
    public class UserGameInfo
    {
        public string GameGuid { get; set; }

        public string ExePath { get; set; }

        /// <summary>The loaded handler of <see cref="GameGuid"/>; bound again on load, not saved.</summary>
        [JsonIgnore]
        public GenericGameInfo Game { get; set; }

        /// <summary>The game's icon once drawn; not saved.</summary>
        [JsonIgnore]
        public Image Icon { get; set; }

        public void InitializeDefault(GenericGameInfo game, string exePath)
        {
            Game = game;
            GameGuid = game?.GUID;
            ExePath = exePath;
        }
    }

    /// <summary>The user's preferences and statistics for one game.</summary>
    public class GameMetaInfo
    {
        public bool Favorite { get; set; }
        public bool FirstLaunch { get; set; }
        public bool CheckUpdate { get; set; } = true;
        public bool DisableProfiles { get; set; }
        public bool SaveProfile { get; set; }
        public bool KeepSymLink { get; set; }
        public bool UseApiIndex { get; set; }
        public bool UseApiIndexForGuests { get; set; }
        public bool ProfileAssignGamepadByButonPress { get; set; }
        public string SteamLanguage { get; set; }
        public string IconPath { get; set; }
        public string TotalPlayTimeRaw { get; set; }
        public string LastPlayedAtRaw { get; set; }
    }

    /// <summary>An option a handler declares for the setup screen.</summary>
    public class GameOption
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>The default value; an enum value makes the option a choice of its members.</summary>
        public object Value { get; set; }

        /// <summary>The values to choose from, when the option is a list.</summary>
        public IList List { get; set; }

        public bool Hidden { get; set; }
    }
}

namespace Nucleus.Gaming.Coop.Generic
{
    /// <summary>A handler's page on the handler hub, and whether the hub answers.</summary>
    public class Hub
    {
        /// <summary>Whether the hub was reachable at the last probe.</summary>
        public static bool Connected { get; set; }

        /// <summary>Whether a probe has happened yet.</summary>
        public static bool Checked { get; set; }

        public HubHandler Handler { get; set; } = new HubHandler();

        public HubMaintainer Maintainer { get; set; } = new HubMaintainer();
    }

    /// <summary>The handler's id and version on the hub.</summary>
    public class HubHandler
    {
        public string Id { get; set; }

        /// <summary>A negative version means the handler is not on the hub.</summary>
        public int Version { get; set; } = -1;
    }

    public class HubMaintainer
    {
        public string Name { get; set; }
    }
}

namespace Nucleus.Gaming.Generic.Step
{
    /// <summary>An extra setup step a handler declares.</summary>
    public class CustomStep
    {
        public string Title { get; set; }

        public Nucleus.Gaming.Coop.GameOption Option { get; set; }
    }
}
