// Stand-in for the game engine's process-wide facts and file utilities: Globals (folders, player
// limit, the on-screen display), FileUtil (recycle bin), Shell32 (icons), CleanGameContent and
// MachineSpecs. Everything the engine keeps on disk lives below one data folder: the
// NUCLEUS_DATA environment variable, or the program's folder when it is not set.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Nucleus.Gaming.Controls;

namespace Nucleus.Gaming
{
    public static class Globals
    {
        /// <summary>The folder everything the engine reads and writes lives below.</summary>
        internal static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("NUCLEUS_DATA");
                return string.IsNullOrWhiteSpace(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
            }
        }

        /// <summary>The saved game profiles, one folder per game.</summary>
        public static string GameProfilesFolder => Path.Combine(DataFolder, "game profiles");

        public static string UserEnvironmentRoot => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string UserDocumentsRoot => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public static bool IsOneDriveEnabled { get; set; }

        /// <summary>The player slots the engine keeps identities for.</summary>
        public static int NucleusMaxPlayers { get; set; } = 32;

        /// <summary>The on-screen display over the games.</summary>
        public static WPF_OSD MainOSD { get; set; } = new WPF_OSD();
    }

    public static class FileUtil
    {
        /// <summary>Whether deletions on the path's drive can go to a recycle bin; the stand-in
        /// has none, so deletions are permanent.</summary>
        public static bool HasRecycleBin(string path)
        {
            return false;
        }

        /// <summary>Moves a file or folder to the recycle bin; false when it was not moved.</summary>
        public static bool SendToRecycleBin(string path)
        {
            return false;
        }
    }

    public static class Shell32
    {
        /// <summary>The shell's icon for a file; null when the shell gives none, as here.</summary>
        public static Icon GetIcon(string path, bool smallIcon)
        {
            return null;
        }
    }

    public static class CleanGameContent
    {
        /// <summary>Deletes the game's content folder; true when it is gone.</summary>
        public static Task<bool> CleanContentFolderAsync(GenericGameInfo game, bool unattended, bool deleteToRecycleBin)
        {
            string folder = Path.Combine(GameManager.Instance.GetAppContentPath(), game.GUID);
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A file still in use leaves the folder in place.
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
    }
}

namespace Nucleus.Gaming.Platform.PCSpecs
{
    public static class MachineSpecs
    {
        /// <summary>Whether an executable is 64-bit (true), 32-bit (false) or unknown (null),
        /// read from its PE header.</summary>
        public static bool? GetMachineArch(string exePath)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(exePath)))
                {
                    reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                    int peOffset = reader.ReadInt32();
                    reader.BaseStream.Seek(peOffset, SeekOrigin.Begin);
                    if (reader.ReadUInt32() != 0x00004550)
                    {
                        return null;
                    }

                    switch (reader.ReadUInt16())
                    {
                        case 0x8664:
                        case 0xAA64:
                            return true;
                        case 0x014C:
                            return false;
                        default:
                            return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
