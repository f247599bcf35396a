using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Nucleus.Coop
{
    public static class Program
    {
        /// <summary>
        /// True when the program's own folder is inside the user's profile folder or a system folder
        /// (Windows, Program Files), which the other user accounts can't reach. The setup checks read
        /// it by reflection.
        /// </summary>
        public static bool ForcedBadPath;

        [STAThread]
        public static void Main()
        {
            // A folder this system doesn't have reads as empty and protects nothing.
            ForcedBadPath = new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .Any(folder => folder.Length > 0 && AppDomain.CurrentDomain.BaseDirectory.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
