// Stand-in for the game engine's display helpers: the display modes of a monitor
// (MonitorsDpiScaling) and the named colours of the split-screen divider (BackgroundColors).
// A monitor's only mode is its screen's current one (Screen.AllScreens, by device name); the colours
// are the names the program's settings offer for the divider.
// It also declares the two engine namespaces that the program imports without naming a type in
// them (Nucleus.Gaming.App.Game, Nucleus.Gaming.Device), so that those imports resolve.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Nucleus.Gaming.Tools.MonitorsDpiScaling
{
    public static class MonitorsDpiScaling
    {
        /// <summary>A display mode.</summary>
        public struct DEVMODE
        {
            public int dmPelsWidth;
            public int dmPelsHeight;
        }

        /// <summary>Reads a monitor's display mode by number; false past the last mode.</summary>
        public static bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode)
        {
            Screen screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == deviceName);
            if (modeNum != 0 || screen == null)
            {
                return false;
            }

            devMode.dmPelsWidth = screen.Bounds.Width;
            devMode.dmPelsHeight = screen.Bounds.Height;
            return true;
        }
    }
}

namespace Nucleus.Gaming.UI
{
    public static class BackgroundColors
    {
        /// <summary>The divider colours by name.</summary>
        public static Dictionary<string, Color> ColorsDictionnary { get; } = new Dictionary<string, Color>
        {
            ["Black"] = Color.Black, ["Gray"] = Color.Gray, ["White"] = Color.White, ["Dark Blue"] = Color.DarkBlue, ["Blue"] = Color.Blue, ["Purple"] = Color.Purple,
            ["Pink"] = Color.Pink, ["Red"] = Color.Red, ["Orange"] = Color.Orange, ["Yellow"] = Color.Yellow, ["Green"] = Color.Green
        };
    }
}

namespace Nucleus.Gaming.App.Game
{
    /// <summary>Holds nothing: the namespace exists for the program's import of it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Nucleus.Gaming.Device
{
    /// <summary>Holds nothing: the namespace exists for the program's import of it.</summary>
    internal static class NamespaceMarker
    {
    }
}
