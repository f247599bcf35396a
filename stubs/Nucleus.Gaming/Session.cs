// Stand-in for the game engine's running session: the handler that runs the game instances
// (GenericGameHandler, IGameHandler), the window tools (GlobalWindowMethods, WindowsMerger), the
// input lock (LockInputRuntime), the on-screen display (WPF_OSD) and the shortcut reminders
// (ShortcutsReminder). The stand-in drives no window or input: these calls do nothing and report
// success, and a handler runs no game; it stays running until End is called.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Nucleus.Coop.Forms;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Managers;

namespace Nucleus.Gaming
{
    public class GenericGameHandler : IGameHandler
    {
        private readonly Action onEnded;

        public GenericGameHandler(GenericGameInfo game, GameProfile profile, Action onEnded)
        {
            CurrentGameInfo = game;
            this.profile = profile;
            this.onEnded = onEnded;
            Instance = this;
            IsRunning = true;
        }

        /// <summary>The latest session's handler.</summary>
        public static GenericGameHandler Instance { get; private set; }

        /// <summary>Whether a session runs.</summary>
        public static bool IsRunning { get; private set; }

        /// <summary>Receives each line the session logs.</summary>
        public static Action<string> LogHook { get; set; }

        public GenericGameInfo CurrentGameInfo { get; }

        public GameProfile profile { get; }

        /// <summary>The error the session ended with, or null.</summary>
        public string error { get; set; }

        public List<ShortcutsReminder> shortcutsReminders { get; } = new List<ShortcutsReminder>();

        public bool HasEnded { get; private set; }

        /// <summary>Ends the session; the end is reported once.</summary>
        public void End(bool fromStopButton)
        {
            if (HasEnded)
            {
                return;
            }

            HasEnded = true;
            IsRunning = false;
            onEnded?.Invoke();
        }
    }
}

namespace Nucleus.Gaming.Managers
{
    /// <summary>A running session.</summary>
    public interface IGameHandler
    {
        bool HasEnded { get; }

        void End(bool fromStopButton);
    }
}

namespace Nucleus.Gaming.Coop.InputManagement
{
    public static class LockInputRuntime
    {
        /// <summary>Whether the session's inputs are locked to the games.</summary>
        public static bool IsLocked { get; set; }
    }
}

namespace Nucleus.Gaming.Tools.GlobalWindowMethods
{
    /// <summary>Window handling of the running instances.</summary>
    public static class GlobalWindowMethods
    {
        /// <summary>Set to have the instances' windows put back in place.</summary>
        public static bool ResetingWindows { get; set; }

        public static bool RestartThreadIsRunning { get; set; }

        /// <summary>The player whose instance is being restarted; negative when none.</summary>
        public static int RestartingPlayerId { get; set; } = -1;

        public static void ShowHideWindows()
        {
        }

        public static void ChangeForegroundWindow()
        {
        }

        public static void ToggleCutScenesMode()
        {
        }

        public static void SwitchLayout()
        {
        }

        /// <summary>Asks for a player's instance to be restarted; false, with the reason, when refused.</summary>
        public static bool RequestInstanceRestart(int playerId, out string refusalCode)
        {
            refusalCode = null;
            return true;
        }

        /// <summary>Whether restarting a player's instance failed for good.</summary>
        public static bool RestartGaveUp(int playerId)
        {
            return false;
        }

        /// <summary>Whether an exited instance ended with an error.</summary>
        public static bool ExitedWithError(Process process)
        {
            return false;
        }
    }
}

namespace Nucleus.Gaming.Tools.AsyncWindowsDispatcher
{
    /// <summary>The window that holds all instances when they are merged.</summary>
    public class WindowsMerger
    {
        /// <summary>The merger in use, or null when the instances are not merged.</summary>
        public static WindowsMerger Instance { get; set; }

        /// <summary>Gives the focus to the next instance in the merged window.</summary>
        public void SwitchChildFocus()
        {
        }
    }
}

namespace Nucleus.Gaming.Controls
{
    /// <summary>The on-screen display over the games.</summary>
    public class WPF_OSD
    {
        /// <summary>Raised for each message shown: how long it shows, in ms, and the text.</summary>
        public static event Action<int, string> MessageShown;

        public void Show(int durationMs, string text)
        {
            MessageShown?.Invoke(durationMs, text);
        }
    }
}

namespace Nucleus.Coop.Forms
{
    /// <summary>The shortcut reminder shown over a session.</summary>
    public class ShortcutsReminder
    {
        /// <summary>Shows the reminder for some seconds, or hides it.</summary>
        public void Toggle(int seconds)
        {
        }
    }
}
