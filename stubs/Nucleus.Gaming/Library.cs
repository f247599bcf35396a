// Stand-in for the game engine's library and handler options: the user's games (UserProfile,
// UserGameInfo) with each game's user preferences (GameMetaInfo), a handler's link to the hub
// (Hub), its options (GameOption) and extra setup steps (CustomStep). Plain holders: values are
// kept in memory and read back; a game's user preferences are also kept with its library entry in
// the library file, written at each change.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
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

        /// <summary>The user's preferences for the game, saved with the entry; the handler takes them when bound.</summary>
        public GameMetaInfo MetaInfo { get; set; }

        public void InitializeDefault(GenericGameInfo game, string exePath)
        {
            Game = game;
            MetaInfo = game?.MetaInfo;
            GameGuid = game?.GUID;
            ExePath = exePath;
        }
    }

    /// <summary>The user's preferences and statistics for one game; each change is written to
    /// the library file at once.</summary>
    public class GameMetaInfo
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private bool reading;

        public bool Favorite { get => Get<bool>(); set => Set(value); }
        public bool FirstLaunch { get => Get<bool>(); set => Set(value); }
        public bool CheckUpdate { get => Get(true); set => Set(value); }
        public bool DisableProfiles { get => Get<bool>(); set => Set(value); }
        public bool SaveProfile { get => Get<bool>(); set => Set(value); }
        public bool KeepSymLink { get => Get<bool>(); set => Set(value); }
        public bool UseApiIndex { get => Get<bool>(); set => Set(value); }
        public bool UseApiIndexForGuests { get => Get<bool>(); set => Set(value); }
        public bool ProfileAssignGamepadByButonPress { get => Get<bool>(); set => Set(value); }
        public string SteamLanguage { get => Get<string>(); set => Set(value); }
        public string IconPath { get => Get<string>(); set => Set(value); }
        public string TotalPlayTimeRaw { get => Get<string>(); set => Set(value); }
        public string LastPlayedAtRaw { get => Get<string>(); set => Set(value); }

        private T Get<T>(T unset = default(T), [CallerMemberName] string name = null)
        {
            return values.TryGetValue(name, out object value) ? (T)value : unset;
        }

        /// <summary>Keeps a value and writes the library, except while the library file is read.</summary>
        private void Set(object value, [CallerMemberName] string name = null)
        {
            values[name] = value;
            if (!reading)
            {
                GameManager.Instance?.SaveUserProfile();
            }
        }

        [OnDeserializing]
        private void OnReading(StreamingContext context) => reading = true;

        [OnDeserialized]
        private void OnRead(StreamingContext context) => reading = false;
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
