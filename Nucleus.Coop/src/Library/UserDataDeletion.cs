using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using System.IO;
using System.Threading.Tasks;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Where the files behind a "delete ...?" menu item can safely go.
    /// The menu items are destructive from a player's point of view, and the files
    /// they meant are the game's own save, config and setup-profile folders, game content, content backups etc.
    /// </summary>
    internal static class UserDataDeletion
    {
        /// <summary>
        /// Where a menu item's target goes. Everything one stands for is game data for
        /// this user, never the launcher's own files, so all of them take the recoverable route.
        /// A new item has to be listed here, the default being permanent
        /// </summary>
        public static DeleteMode ForMenuItem(string itemId)
        {
            // The switch compares ordinally, so an id must match the menu item's id exactly,
            // including case.
            switch (itemId)
            {
                case "deleteContentFolder":
                case "deleteUserConfig":
                case "deleteUserSave":
                case "deleteDocumentsConfig":
                case "deleteDocumentsSave":
                case "deleteBackup":
                    return DeleteMode.RecycleBin;
                default:
                    return DeleteMode.Permanent;
            }
        }

        /// <summary>
        /// What to use on a given drive. The Recycle Bin is per-volume, so a drive
        /// without one gets a permanent delete
        /// </summary>
        public static DeleteMode Effective(DeleteMode wanted, bool driveHasRecycleBin)
            => wanted == DeleteMode.RecycleBin && driveHasRecycleBin ? DeleteMode.RecycleBin : DeleteMode.Permanent;

        /// <summary>
        /// Blocking, for callers already on a worker thread or at process exit
        /// </summary>
        public static void Delete(string path, DeleteMode mode)
        {
            // Taken before any move, since the path may be gone afterwards. A target that doesn't
            // exist returns quietly.
            bool isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path)) return;

            // On a drive without a Recycle Bin, a recycle request still becomes a permanent
            // delete.
            if (Effective(mode, FileUtil.HasRecycleBin(path)) == DeleteMode.RecycleBin)
            {
                // A move that reports failure but left nothing behind counts as done;
                // anything still there is an error, never a silent permanent delete
                if (FileUtil.SendToRecycleBin(path))
                    ServiceLog.Info("moved to the recycle bin: " + path);
                else if (Directory.Exists(path) || File.Exists(path))
                    throw new IOException(path + " could not be moved to the recycle bin (files in use?).");
                // Returning here keeps a failed recycle from falling through to the permanent
                // branch. The only exit that isn't a return is the IOException above.
                return;
            }

            // Uses the kind captured before anything changed on disk.
            if (isDirectory)
                Directory.Delete(path, true); // surfaces the real Win32 error if files are in use
            else
                File.Delete(path);
            ServiceLog.Info("deleted: " + path);
        }

        /// <summary>
        /// Off the caller's thread
        /// </summary>
        public static Task DeleteAsync(string path, DeleteMode mode) => Task.Run(() => Delete(path, mode));
    }
}
