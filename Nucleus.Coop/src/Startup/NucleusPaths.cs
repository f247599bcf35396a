using System;
using System.IO;
using System.Linq;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>
    /// The folders the services keep files in, and the addresses under which the page loads the
    /// ones it shows. The main window serves each of <see cref="Served"/> under its own host.
    /// </summary>
    public static class NucleusPaths
    {
        /// <summary>Where the program keeps its data: the NUCLEUS_DATA setting, else the program's folder.</summary>
        public static string Data { get; } = Environment.GetEnvironmentVariable("NUCLEUS_DATA") ?? AppDomain.CurrentDomain.BaseDirectory;

        public static string Covers => Path.Combine(Data, "gui", "covers");
        public static string Screenshots => Path.Combine(Data, "gui", "screenshots");
        public static string IconCache => Path.Combine(Data, "cache", "icons");
        public static string Shortcuts => Path.Combine(Data, "gui", "shortcuts");
        public static string GameProfiles => Nucleus.Gaming.Globals.GameProfilesFolder;

        /// <summary>Art that ships with the program.</summary>
        public static string Icons => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gui", "icons");
        public static string GamepadImages => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gui", "gamepads");

        /// <summary>The virtual host of each folder the page may load files from.</summary>
        public static (string Host, string Folder)[] Served => new[]
        {
            ("covers.nucleus.example", Covers),
            ("screenshots.nucleus.example", Screenshots),
            ("icons.nucleus.example", Icons),
            ("iconcache.nucleus.example", IconCache),
        };

        /// <summary>The address of a local file for the page, or null when the file is outside the served folders.</summary>
        public static string AssetUrl(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string full = Path.GetFullPath(path);
            foreach (var (host, folder) in Served)
            {
                string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    var segments = full.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    return "https://" + host + "/" + string.Join("/", segments.Select(Uri.EscapeDataString));
                }
            }
            return null;
        }
    }
}
