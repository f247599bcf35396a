// Stand-in for the game engine's setup state: GameProfile (the game being set up, its devices,
// players, option values, audio routing and loaded profile, and the launch), PlayerInfo (one
// device or player slot) and the small types beside them (ProcessData, UserScreenType, and the
// device API kind InputType, which the engine declares outside its namespaces). The state is
// kept in memory; the saved profiles are files <game profiles>/<GUID>/Profile<N>.json:
//   { "Title": "", "Notes": "", "AutoPlay": { "Enabled": false },
//     "AudioSettings": { "Custom": false, "Instances": { "AudioInstance1": "<output>" } },
//     ...the other profile-wide settings (ProfileSettings.cs reads and writes these keys),
//     "Options": { "<option key>": <value> },
//     "Data": [ { "PlayerID": 0, "Nickname": "", "SteamID": 0, "ScreenIndex": 0,
//                 "MonitorBounds": { "X": 0, "Y": 0, "Width": 0, "Height": 0 }, "GamepadGuid": "",
//                 "IsXInput": false, "IsDInput": false, "IsSDL2": false, "IsSDL3": false,
//                 "IsRawKeyboard": false, "IsRawMouse": false, "HIDDeviceID": [],
//                 "Guests": { "GUIDS": "<guest gamepad GUIDs, comma-separated>" } } ] }
// A launch starts no game: it saves the setup as a profile when the game asks for it, and its
// handler runs until it is ended.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nucleus.Gaming.App.Settings;
using Nucleus.Gaming.Cache;
using Nucleus.Gaming.Managers;
using SharpDX.XInput;

namespace Nucleus.Gaming.Coop
{
    public partial class GameProfile
    {
        /// <summary>The setup being edited.</summary>
        public static GameProfile Instance { get; set; } = new GameProfile();

        /// <summary>The handler of the game being set up.</summary>
        public static GenericGameInfo Game { get; set; }

        /// <summary>The library entry of the game being set up.</summary>
        public static UserGameInfo GameInfo { get; set; }

        /// <summary>The running session's handler, or null.</summary>
        public static IGameHandler I_GameHandler { get; set; }

        // players and screens
        public static List<PlayerInfo> AssignedDevices { get; set; } = new List<PlayerInfo>();
        public static List<PlayerInfo> DevicesToMerge { get; set; } = new List<PlayerInfo>();
        public static int TotalAssignedPlayers { get; set; }
        public static int CustomLayout_Hor { get; set; }
        public static int CustomLayout_Ver { get; set; }
        public static bool UseXinputIndex { get; set; }
        public static bool Ready { get; set; }

        // audio routing
        public static bool AudioCustomSettings { get; set; }
        public static bool AudioDefaultSettings { get; set; }

        /// <summary>The output device of each instance, keyed AudioInstance1, AudioInstance2...</summary>
        public static IDictionary<string, string> AudioInstances { get; set; } = new Dictionary<string, string>();

        // the loaded profile
        public static bool Loaded { get; set; }
        public static bool Saved { get; set; }
        public static int CurrentProfileId { get; set; } = -1;
        public static bool AutoPlay { get; set; }
        public static bool OptionsOutdated { get; set; }
        public static int TotalProfilePlayers { get; set; }

        /// <summary>The players the loaded profile expects, in order.</summary>
        public static List<PlayerInfo> ProfilePlayersList { get; set; } = new List<PlayerInfo>();

        /// <summary>Where the loaded profile places players not yet assigned, with the player
        /// expected there.</summary>
        public static List<(Rectangle, PlayerInfo)> GhostBounds { get; set; } = new List<(Rectangle, PlayerInfo)>();

        /// <summary>The input devices of the setup screen.</summary>
        public List<PlayerInfo> DevicesList { get; set; } = new List<PlayerInfo>();

        /// <summary>The chosen option values by option key.</summary>
        public Dictionary<string, object> Options { get; set; } = new Dictionary<string, object>();

        /// <summary>The folder of the saved profiles of the game being set up.</summary>
        private static string ProfilesFolder => Path.Combine(Globals.GameProfilesFolder, Game?.GUID ?? "");

        private static string ProfilePath(int profileId) => Path.Combine(ProfilesFolder, "Profile" + profileId + ".json");

        /// <summary>The game's saved profiles by id, in id order; a null value is a file that cannot be read.</summary>
        public static Dictionary<int, JObject> ReadProfiles()
        {
            var profiles = new SortedDictionary<int, JObject>();
            if (Game != null && Directory.Exists(ProfilesFolder))
            {
                foreach (string file in Directory.GetFiles(ProfilesFolder, "Profile*.json"))
                {
                    if (int.TryParse(Path.GetFileNameWithoutExtension(file).Substring("Profile".Length), out int id))
                    {
                        try
                        {
                            profiles[id] = JObject.Parse(File.ReadAllText(file));
                        }
                        catch (JsonException)
                        {
                            profiles[id] = null;
                        }
                    }
                }
            }

            return profiles.ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>Deletes a saved profile, unloading it when it is the loaded one; false when
        /// there is no such profile.</summary>
        public static bool DeleteProfile(int profileId)
        {
            if (Game == null || !File.Exists(ProfilePath(profileId)))
            {
                return false;
            }

            File.Delete(ProfilePath(profileId));
            if (Loaded && CurrentProfileId == profileId)
            {
                Instance.Reset();
            }

            return true;
        }

        /// <summary>Loads a saved profile into the setup: its option values, the players it
        /// expects and its profile-wide settings; false when it cannot be loaded.</summary>
        public bool LoadGameProfile(int profileId)
        {
            if (!ReadProfiles().TryGetValue(profileId, out JObject json) || json == null)
            {
                return false;
            }

            Reset();
            var saved = json["Options"] as JObject ?? new JObject();
            foreach (var option in saved.Properties())
            {
                Options[option.Name] = Plain(option.Value);
            }

            OptionsOutdated = Game.Options.Concat(Game.CustomSteps.Where(s => s.Option != null).Select(s => s.Option))
                .Any(o => saved[o.Key] == null);
            ProfilePlayersList = (json["Data"] as JArray ?? new JArray()).Select(Template).ToList();
            TotalProfilePlayers = ProfilePlayersList.Count;
            ReadProfileSettings(json);
            GhostBounds = ProfilePlayersList.Where(p => p.ScreenIndex >= 0).Select(p => (p.MonitorBounds, p)).ToList();
            Loaded = true;
            CurrentProfileId = profileId;
            return true;
        }

        /// <summary>Unloads the profile and its settings; the devices stay.</summary>
        public void Reset()
        {
            Loaded = false;
            CurrentProfileId = -1;
            AutoPlay = false;
            OptionsOutdated = false;
            TotalProfilePlayers = 0;
            ProfilePlayersList.Clear();
            GhostBounds.Clear();
            ResetProfileSettings();
        }

        /// <summary>Enumerates the raw keyboards and mice again.</summary>
        public void RefreshKeyboardAndMouse()
        {
        }

        /// <summary>Starts the session: <see cref="I_GameHandler"/> becomes its handler, and
        /// <paramref name="onEnded"/> is called once it has ended. The stand-in launches no game.</summary>
        public static void InitializeHandlerStartup(Action onEnded)
        {
            Saved = false;
            // The session's profile holds its players: the devices given a place, in order. With
            // no profile loaded, each takes the identity of its place.
            for (int i = 0; i < AssignedDevices.Count; i++)
            {
                AssignedDevices[i].PlayerID = i;
                if (!Loaded) AssignedDevices[i].TakeIdentityOf(i);
            }

            if (Game.MetaInfo.SaveProfile && !Game.MetaInfo.DisableProfiles && !App_Misc.DisableGameProfiles)
            {
                SaveProfile();
            }

            // The handler runs only once the launch got past what can fail.
            I_GameHandler = new GenericGameHandler(Game, new GameProfile { DevicesList = AssignedDevices.ToList(), Options = Instance.Options }, onEnded);
            Saved = true;
        }

        /// <summary>Writes the setup as a profile, with the profile-wide settings: over the loaded
        /// one, or else as the next one.</summary>
        private static void SaveProfile()
        {
            int id = Loaded ? CurrentProfileId : ReadProfiles().Keys.DefaultIfEmpty(0).Max() + 1;
            JObject json = Loaded && File.Exists(ProfilePath(id)) ? JObject.Parse(File.ReadAllText(ProfilePath(id))) : new JObject();
            json["Options"] = JObject.FromObject(Instance.Options);
            json["Data"] = new JArray(AssignedDevices.Select((p, i) => new JObject
            {
                ["PlayerID"] = i,
                ["Nickname"] = p.Nickname,
                ["SteamID"] = p.SteamID,
                ["ScreenIndex"] = p.ScreenIndex,
                ["MonitorBounds"] = new JObject { ["X"] = p.MonitorBounds.X, ["Y"] = p.MonitorBounds.Y, ["Width"] = p.MonitorBounds.Width, ["Height"] = p.MonitorBounds.Height },
                ["GamepadGuid"] = p.GamepadGuid.ToString(),
                ["IsXInput"] = p.IsXInput,
                ["IsDInput"] = p.IsDInput,
                ["IsSDL2"] = p.IsSDL2,
                ["IsSDL3"] = p.IsSDL3,
                ["IsRawKeyboard"] = p.IsRawKeyboard,
                ["IsRawMouse"] = p.IsRawMouse,
                ["HIDDeviceID"] = new JArray(p.HIDDeviceID ?? new string[0]),
                ["Guests"] = new JObject { ["GUIDS"] = string.Join(",", p.InstanceGuests.Select(g => g.GamepadGuid.ToString())) }
            }));
            WriteProfileSettings(json);
            Directory.CreateDirectory(ProfilesFolder);
            File.WriteAllText(ProfilePath(id), json.ToString());
        }

        /// <summary>A player a saved profile expects (its identity is read with the settings).</summary>
        private static PlayerInfo Template(JToken data)
        {
            JToken bounds = data["MonitorBounds"];
            return new PlayerInfo
            {
                PlayerID = (int?)data["PlayerID"] ?? 0,
                ScreenIndex = (int?)data["ScreenIndex"] ?? -1,
                MonitorBounds = bounds == null ? Rectangle.Empty
                    : new Rectangle((int)bounds["X"], (int)bounds["Y"], (int)bounds["Width"], (int)bounds["Height"]),
                GamepadGuid = Guid.TryParse((string)data["GamepadGuid"], out Guid guid) ? guid : Guid.Empty,
                IsXInput = (bool?)data["IsXInput"] == true,
                IsDInput = (bool?)data["IsDInput"] == true,
                IsSDL2 = (bool?)data["IsSDL2"] == true,
                IsSDL3 = (bool?)data["IsSDL3"] == true,
                IsRawKeyboard = (bool?)data["IsRawKeyboard"] == true,
                IsRawMouse = (bool?)data["IsRawMouse"] == true,
                HIDDeviceID = data["HIDDeviceID"]?.ToObject<string[]>() ?? new string[0]
            };
        }

        /// <summary>A saved value as the script gave it: objects as dictionaries, arrays as lists.</summary>
        private static object Plain(JToken token)
        {
            switch (token)
            {
                case JObject json:
                    return json.Properties().ToDictionary(p => p.Name, p => Plain(p.Value));
                case JArray array:
                    return array.Select(Plain).ToList();
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    /// <summary>One input device, and the player slot it fills once assigned.</summary>
    public partial class PlayerInfo
    {
        public int PlayerID { get; set; }
        public string Nickname { get; set; }
        public long SteamID { get; set; }

        // the device
        public InputType InputType { get; set; }
        public string DeviceKey { get; set; }
        public Guid GamepadGuid { get; set; }
        public int GamepadId { get; set; }
        public string GamepadName { get; set; }
        public string[] HIDDeviceID { get; set; } = new string[0];
        public bool IsController { get; set; }
        public bool IsXInput { get; set; }
        public bool IsDInput { get; set; }
        public bool IsSDL2 { get; set; }
        public bool IsSDL3 { get; set; }
        public bool IsRawKeyboard { get; set; }
        public bool IsRawMouse { get; set; }
        public bool IsFake { get; set; }
        public bool IsInputUsed { get; set; }
        public DateTime IdentificationFailedUtc { get; set; }
        public Controller XInputJoystick { get; set; }
        public object SDL2Joystick { get; set; }

        // placement; -1 is no screen
        public int ScreenIndex { get; set; } = -1;
        public Rectangle MonitorBounds { get; set; }

        // guests sharing this player's instance
        public List<PlayerInfo> InstanceGuests { get; set; } = new List<PlayerInfo>();
        public int CurrentMaxGuests { get; set; }
        public bool WaitGuests { get; set; }

        // the running instance
        public ProcessData ProcessData { get; set; }
        public int ProcessID { get; set; }

        /// <summary>Takes the nickname and Steam ID kept for the player of that place (0 is the
        /// first); one not kept leaves the player's own.</summary>
        internal void TakeIdentityOf(int place)
        {
            Nickname = PlayersIdentityCache.GetNicknameAt(place) ?? Nickname;
            SteamID = long.TryParse(PlayersIdentityCache.GetSteamIdAt(place), out long id) ? id : SteamID;
        }
    }

    /// <summary>The process and window state of one running instance.</summary>
    public class ProcessData
    {
        public Process Process { get; set; }

        /// <summary>The instance's window is in place.</summary>
        public bool Setted { get; set; }

        public bool Finished { get; set; }
    }

    /// <summary>How a screen is divided; the names match the contract's ScreenLayout, and
    /// Grid and everything after it are grids.</summary>
    public enum UserScreenType
    {
        Horizontal,
        Vertical,
        Grid,
        Grid6,
        Grid8,
        Grid16,
        CustomLayout,
        FreeRatio
    }
}

/// <summary>The API a device is read through.</summary>
public enum InputType
{
    XInput,
    DInput,
    SDL2,
    SDL3,
    Keyboard,
    RawMouse,
    RawCombo
}
