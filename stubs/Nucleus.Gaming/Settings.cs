// Stand-in for the game engine's application settings (namespace Nucleus.Gaming.App.Settings:
// general, hotkeys, gamepad shortcuts and navigation, audio, layouts) and its cache of player
// identities (PlayersIdentityCache). Every value is kept in the settings file Nucleus.ini of the
// data folder (SettingsFile): read from it and written to it at once, so it survives a restart.
// An unset value is its type's default, and a list starts empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Nucleus.Gaming.App.Settings
{
    public static class App_Misc
    {
        private const string Section = "Misc";

        public static string SteamLang { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
        public static string EpicLang { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
        public static string Network { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
        public static bool UseNicksInGame { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool KeepAccounts { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static string NucleusAccountPassword { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
        public static bool AutoDesktopScaling { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool FastLaunch { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool IgnoreInputLockReminder { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool DebugLog { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool DisableGameProfiles { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool DisableForcedNote { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool UseXinputIndex { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool ProfileAssignGamepadByButonPress { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }

        /// <summary>Whether to look for a game's executable on its own; null when never chosen.</summary>
        public static bool? AutoSearchGame { get => SettingsFile.Get<bool?>(Section); set => SettingsFile.Set(Section, value); }

        /// <summary>The library's sort, as tokens.</summary>
        public static List<string> GamesSorting { get => SettingsFile.Get<List<string>>(Section); set => SettingsFile.Set(Section, value); }

        public static bool ShowFavoriteOnly { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }

        /// <summary>The editor handler scripts are opened in.</summary>
        public static string TextEditorPath { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
    }

    /// <summary>The keyboard shortcuts of a session: each a modifier and a key.</summary>
    public static class App_Hotkeys
    {
        private const string Section = "Hotkeys";

        public static string[] CloseApp { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] StopSession { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] TopMost { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] SetFocus { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] ResetWindows { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] CutscenesMode { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] SwitchLayout { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] ShortcutsReminder { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }
        public static string[] SwitchMergerForeGroundChild { get => SettingsFile.Get<string[]>(Section); set => SettingsFile.Set(Section, value); }

        /// <summary>The single key that locks the inputs.</summary>
        public static string LockInputs { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
    }

    /// <summary>The gamepad shortcuts of a session: each a pair of button codes.</summary>
    public static class App_GamePadShortcuts
    {
        private const string Section = "GamePadShortcuts";

        public static int[] SetFocus { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] Close { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] StopSession { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] TopMost { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] ResetWindows { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] CutscenesMode { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] SwitchLayout { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] LockInputs { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
        public static int[] ReleaseCursor { get => SettingsFile.Get<int[]>(Section); set => SettingsFile.Set(Section, value); }
    }

    public static class App_GamePadNavigation
    {
        private const string Section = "GamePadNavigation";

        /// <summary>The pad family whose button names are shown.</summary>
        public static string Type { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
    }

    public static class App_Audio
    {
        private const string Section = "Audio";

        /// <summary>"1" routes each instance to its own output, "0" uses the default output.</summary>
        public static string Custom { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }

        /// <summary>The output of each instance, keyed AudioInstance1, AudioInstance2...</summary>
        public static IDictionary<string, string> Instances_AudioOutput => SettingsFile.Entries("AudioOutputs");

        public static void SaveAudioOutput(string key, string value)
        {
            SettingsFile.Set("AudioOutputs", value, key);
        }
    }

    public static class App_Layouts
    {
        private const string Section = "Layouts";

        public static int VerticalLines { get => SettingsFile.Get<int>(Section); set => SettingsFile.Set(Section, value); }
        public static int HorizontalLines { get => SettingsFile.Get<int>(Section); set => SettingsFile.Set(Section, value); }
        public static int MaxPlayers { get => SettingsFile.Get<int>(Section); set => SettingsFile.Set(Section, value); }
        public static bool SplitDiv { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static string SplitDivColor { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
        public static bool HideOnly { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool Cts_MuteAudioOnly { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool Cts_KeepAspectRatio { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool Cts_Unfocus { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool WindowsMerger { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static bool LosslessHook { get => SettingsFile.Get<bool>(Section); set => SettingsFile.Set(Section, value); }
        public static string WindowsMergerRes { get => SettingsFile.Get<string>(Section); set => SettingsFile.Set(Section, value); }
    }
}

namespace Nucleus.Gaming.Cache
{
    /// <summary>The nickname and Steam ID of each player slot.</summary>
    public static class PlayersIdentityCache
    {
        /// <summary>The Steam ID of each slot; shorter than the slots when the last ones are unset.</summary>
        public static List<string> PlayersSteamId => SettingsFile.List("SteamIds");

        /// <summary>The nicknames kept by the backups.</summary>
        public static List<string> NicknamesBackup => SettingsFile.List("NicknamesBackup");

        /// <summary>The slot's nickname, or null when unset.</summary>
        public static string GetNicknameAt(int index)
        {
            return SettingsFile.Get<string>("Nicknames", index.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetNicknameAt(int index, string nickname)
        {
            SettingsFile.Set("Nicknames", nickname, index.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The slot's Steam ID, or null when unset.</summary>
        public static string GetSteamIdAt(int index)
        {
            return SettingsFile.Get<string>("SteamIds", index.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetSteamIdAt(int index, string steamId)
        {
            SettingsFile.Set("SteamIds", steamId, index.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Keeps the nicknames set now among the backed-up ones.</summary>
        public static void BackupNicknames()
        {
            List<string> backup = NicknamesBackup;
            backup.AddRange(SettingsFile.List("Nicknames").Where(n => !string.IsNullOrEmpty(n) && !backup.Contains(n)).Distinct().ToList());
            SettingsFile.SetList("NicknamesBackup", backup);
        }

        /// <summary>Keeps a copy of the Steam IDs set now; the stand-in keeps none beside
        /// <see cref="PlayersSteamId"/>.</summary>
        public static void BackupSteamIds()
        {
        }
    }
}

namespace Nucleus.Gaming
{
    /// <summary>
    /// The settings file Nucleus.ini of the data folder: [Section] lines, then key=value lines.
    /// Lists of short values (hotkeys, button codes, sort tokens) are one comma-separated value;
    /// lists of free texts (names, folders) are a section of their own keyed 0, 1, 2...
    /// Each value written is saved at once; the file is read again when the data folder or the file
    /// changed (a restart on the same folder reads what is on disk).
    /// </summary>
    internal static class SettingsFile
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private static string loadedPath;

        private static DateTime loadedStamp;

        private static string FilePath => Path.Combine(Globals.DataFolder, "Nucleus.ini");

        public static T Get<T>(string section, [CallerMemberName] string key = null)
        {
            string text;
            lock (Sections)
            {
                Load();
                if (!Sections.TryGetValue(section, out var values) || !values.TryGetValue(key, out text))
                {
                    return typeof(T) == typeof(List<string>) ? (T)(object)new List<string>() : default(T);
                }
            }

            object value;
            if (typeof(T) == typeof(string))
            {
                value = text;
            }
            else if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
            {
                value = bool.Parse(text);
            }
            else if (typeof(T) == typeof(int))
            {
                value = int.Parse(text, CultureInfo.InvariantCulture);
            }
            else
            {
                string[] parts = text.Length == 0 ? new string[0] : text.Split(',');
                value = typeof(T) == typeof(int[]) ? parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray()
                    : typeof(T) == typeof(List<string>) ? parts.ToList()
                    : (object)parts;
            }

            return (T)value;
        }

        /// <summary>Writes a value; null removes it.</summary>
        public static void Set<T>(string section, T value, [CallerMemberName] string key = null)
        {
            string text = value is System.Collections.IEnumerable list && !(value is string)
                ? string.Join(",", list.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))
                : value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (Sections)
            {
                Load();
                if (!Sections.TryGetValue(section, out var values))
                {
                    Sections[section] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                if (text == null)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = text;
                }

                Save();
            }
        }

        /// <summary>A copy of a section's values by key.</summary>
        public static Dictionary<string, string> Entries(string section)
        {
            lock (Sections)
            {
                Load();
                return Sections.TryGetValue(section, out var values)
                    ? new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>A section keyed 0, 1, 2... as a list, null where a key is unset.</summary>
        public static List<string> List(string section)
        {
            Dictionary<string, string> values = Entries(section);
            int count = values.Keys.Select(k => int.TryParse(k, out int i) ? i + 1 : 0).DefaultIfEmpty(0).Max();
            return Enumerable.Range(0, count)
                .Select(i => values.TryGetValue(i.ToString(CultureInfo.InvariantCulture), out string v) ? v : null).ToList();
        }

        /// <summary>Replaces a section with a list, keyed 0, 1, 2...</summary>
        public static void SetList(string section, IEnumerable<string> items)
        {
            lock (Sections)
            {
                Load();
                Sections[section] = items.Select((v, i) => (v, i)).Where(p => p.v != null)
                    .ToDictionary(p => p.i.ToString(CultureInfo.InvariantCulture), p => p.v, StringComparer.OrdinalIgnoreCase);
                Save();
            }
        }

        private static void Load()
        {
            string path = FilePath;
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            if (path == loadedPath && stamp == loadedStamp)
            {
                return;
            }

            Sections.Clear();
            loadedPath = path;
            loadedStamp = stamp;
            if (!File.Exists(path))
            {
                return;
            }

            Dictionary<string, string> values = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2);
                    if (!Sections.TryGetValue(name, out values))
                    {
                        Sections[name] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                else if (values != null && line.IndexOf('=') > 0)
                {
                    values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
            File.WriteAllLines(loadedPath, Sections.Where(s => s.Value.Count > 0)
                .SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(v => v.Key + "=" + v.Value)).Concat(new[] { "" })));
            loadedStamp = File.GetLastWriteTimeUtc(loadedPath);
        }
    }
}
