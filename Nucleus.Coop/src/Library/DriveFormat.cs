using System;
using System.IO;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Utilities around the formats of drives we mount games from
    /// </summary>
    public static class DriveFormat
    {
        /// <summary>
        /// True when <paramref name="path"/> lives on an exFAT volume
        /// </summary>
        public static bool IsExFat(string path)
        {
            try
            {
                // GetFullPath resolves a relative path against the current directory, so the root
                // is either a drive letter or a UNC share.
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                    return false; // unknown or a network share
                return string.Equals(new DriveInfo(root).DriveFormat, "exFAT", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any failure, such as an invalid path or a drive that is not ready, reads as not
                // exFAT.
                return false;
            }
        }
    }
}
