// Stand-in for the game engine's profile-wide settings of GameProfile (title, notes, layout,
// timings, network, cutscenes, merger) and the per-player launch values of PlayerInfo (ideal
// processor, affinity, priority class). Plain: the values are kept in memory; UpdateGameProfile
// writes them into the loaded profile's file, keeping every other key of it. In that file they
// sit beside the keys GameProfile.cs describes: "Title", "Notes", "AutoPlay", "AudioSettings",
// the settings under their own names, and in each "Data" entry "IdealProcessor", "Affinity" and
// "PriorityClass". ReadProfileSettings, WriteProfileSettings and ResetProfileSettings are the
// same values for loading a profile, saving a new one and unloading.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Nucleus.Gaming.Coop
{
    public partial class GameProfile
    {
        public static string Title { get; set; } = "";
        public static string Notes { get; set; } = "";
        public static bool UseNicknames { get; set; }
        public static bool AutoDesktopScaling { get; set; }
        public static bool SplitDiv { get; set; }
        public static bool HideDesktopOnly { get; set; }
        public static string SplitDivColor { get; set; } = "Black";
        public static int CustomLayout_Max { get; set; }
        public static int WindowsSetupTiming { get; set; }
        public static int PauseBetweenInstanceLaunch { get; set; }
        public static string Network { get; set; } = "Automatic";
        public static bool Cts_KeepAspectRatio { get; set; }
        public static bool Cts_MuteAudioOnly { get; set; }
        public static bool Cts_Unfocus { get; set; }
        public static bool StopUINav { get; set; }
        public static bool EnableWindowsMerger { get; set; }
        public static bool EnableLosslessHook { get; set; }
        public static string MergerResolution { get; set; } = "";

        /// <summary>Puts the settings back to those of a new profile.</summary>
        public static void ResetProfileSettings()
        {
            Title = Notes = MergerResolution = "";
            UseNicknames = AutoDesktopScaling = SplitDiv = HideDesktopOnly = AudioCustomSettings = false;
            Cts_KeepAspectRatio = Cts_MuteAudioOnly = Cts_Unfocus = StopUINav = EnableWindowsMerger = EnableLosslessHook = false;
            AudioDefaultSettings = true;
            AudioInstances = new Dictionary<string, string>();
            SplitDivColor = "Black";
            Network = "Automatic";
            CustomLayout_Hor = CustomLayout_Ver = CustomLayout_Max = WindowsSetupTiming = PauseBetweenInstanceLaunch = 0;
        }

        /// <summary>Writes the settings and the players' values into the loaded profile's file;
        /// false when no profile is loaded or its file is gone.</summary>
        public static bool UpdateGameProfile()
        {
            if (!Loaded || Game == null) return false;
            string path = ProfilePath(CurrentProfileId);
            if (!File.Exists(path)) return false;
            var json = JObject.Parse(File.ReadAllText(path));
            WriteProfileSettings(json);
            File.WriteAllText(path, json.ToString());
            return true;
        }

        /// <summary>Takes the settings, auto play, audio and the players' identities and launch
        /// values from a profile file's object.</summary>
        public static void ReadProfileSettings(JObject json)
        {
            Title = (string)json["Title"] ?? "";
            Notes = (string)json["Notes"] ?? "";
            AutoPlay = (bool?)json["AutoPlay"]?["Enabled"] ?? false;
            AudioCustomSettings = (bool?)json["AudioSettings"]?["Custom"] ?? false;
            AudioDefaultSettings = !AudioCustomSettings;
            AudioInstances = json["AudioSettings"]?["Instances"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            UseNicknames = (bool?)json["UseNicknames"] ?? false;
            AutoDesktopScaling = (bool?)json["AutoDesktopScaling"] ?? false;
            SplitDiv = (bool?)json["SplitDiv"] ?? false;
            HideDesktopOnly = (bool?)json["HideDesktopOnly"] ?? false;
            SplitDivColor = (string)json["SplitDivColor"] ?? "Black";
            CustomLayout_Hor = (int?)json["CustomLayout_Hor"] ?? 0;
            CustomLayout_Ver = (int?)json["CustomLayout_Ver"] ?? 0;
            CustomLayout_Max = (int?)json["CustomLayout_Max"] ?? 0;
            WindowsSetupTiming = (int?)json["WindowsSetupTiming"] ?? 0;
            PauseBetweenInstanceLaunch = (int?)json["PauseBetweenInstanceLaunch"] ?? 0;
            Network = (string)json["Network"] ?? "Automatic";
            Cts_KeepAspectRatio = (bool?)json["Cts_KeepAspectRatio"] ?? false;
            Cts_MuteAudioOnly = (bool?)json["Cts_MuteAudioOnly"] ?? false;
            Cts_Unfocus = (bool?)json["Cts_Unfocus"] ?? false;
            StopUINav = (bool?)json["StopUINav"] ?? false;
            EnableWindowsMerger = (bool?)json["EnableWindowsMerger"] ?? false;
            EnableLosslessHook = (bool?)json["EnableLosslessHook"] ?? false;
            MergerResolution = (string)json["MergerResolution"] ?? "";
            var players = json["Data"] as JArray;
            for (int i = 0; players != null && i < players.Count && i < ProfilePlayersList.Count; i++)
            {
                PlayerInfo player = ProfilePlayersList[i];
                player.Nickname = (string)players[i]["Nickname"];
                player.SteamID = (long?)players[i]["SteamID"] ?? 0;
                player.IdealProcessor = (string)players[i]["IdealProcessor"] ?? "";
                player.Affinity = (string)players[i]["Affinity"] ?? "";
                player.PriorityClass = (string)players[i]["PriorityClass"] ?? "";
            }
        }

        /// <summary>Puts the settings and the players' values into a profile file's object.</summary>
        public static void WriteProfileSettings(JObject json)
        {
            json["Title"] = Title ?? "";
            json["Notes"] = Notes ?? "";
            if (!(json["AutoPlay"] is JObject autoPlay)) json["AutoPlay"] = autoPlay = new JObject();
            autoPlay["Enabled"] = AutoPlay;
            json["UseNicknames"] = UseNicknames;
            json["AutoDesktopScaling"] = AutoDesktopScaling;
            json["SplitDiv"] = SplitDiv;
            json["HideDesktopOnly"] = HideDesktopOnly;
            json["SplitDivColor"] = SplitDivColor;
            json["CustomLayout_Hor"] = CustomLayout_Hor;
            json["CustomLayout_Ver"] = CustomLayout_Ver;
            json["CustomLayout_Max"] = CustomLayout_Max;
            json["WindowsSetupTiming"] = WindowsSetupTiming;
            json["PauseBetweenInstanceLaunch"] = PauseBetweenInstanceLaunch;
            json["Network"] = Network;
            json["AudioSettings"] = new JObject { ["Custom"] = AudioCustomSettings, ["Instances"] = JObject.FromObject(AudioInstances) };
            json["Cts_KeepAspectRatio"] = Cts_KeepAspectRatio;
            json["Cts_MuteAudioOnly"] = Cts_MuteAudioOnly;
            json["Cts_Unfocus"] = Cts_Unfocus;
            json["StopUINav"] = StopUINav;
            json["EnableWindowsMerger"] = EnableWindowsMerger;
            json["EnableLosslessHook"] = EnableLosslessHook;
            json["MergerResolution"] = MergerResolution ?? "";
            if (!(json["Data"] is JArray players)) json["Data"] = players = new JArray();
            for (int i = 0; i < ProfilePlayersList.Count; i++)
            {
                if (i == players.Count) players.Add(new JObject { ["PlayerID"] = i });
                PlayerInfo player = ProfilePlayersList[i];
                players[i]["Nickname"] = player.Nickname;
                players[i]["SteamID"] = player.SteamID;
                players[i]["IdealProcessor"] = player.IdealProcessor ?? "";
                players[i]["Affinity"] = player.Affinity ?? "";
                players[i]["PriorityClass"] = player.PriorityClass ?? "";
            }
        }
    }

    public partial class PlayerInfo
    {
        /// <summary>The processor the instance prefers, or empty for any.</summary>
        public string IdealProcessor { get; set; } = "";

        /// <summary>The processors the instance may run on, comma-separated, or empty for all.</summary>
        public string Affinity { get; set; } = "";

        /// <summary>The instance's process priority class, or empty for normal.</summary>
        public string PriorityClass { get; set; } = "";
    }
}
