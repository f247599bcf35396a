// Stand-in for the game engine's gamepad input: the XInput pads (GamepadState, over the
// SharpDX.XInput stand-in, so a pad is connected only when a caller sets its state there), the
// gamepad shortcut listener (GamepadShortcuts), the pad families and buttons (GamepadTypes,
// PadButtons) and the SDL pads (Gamepads.SDLManager). No device is driven.
using System.Linq;
using SharpDX.XInput;

namespace Nucleus.Gaming.Coop.InputManagement.Gamepads
{
    public static class GamepadState
    {
        /// <summary>The pad of each XInput user slot.</summary>
        public static Controller[] Controllers { get; } =
            Enumerable.Range(0, Controller.SlotCount).Select(i => new Controller(i)).ToArray();

        /// <summary>Reads a slot through XInput's GetState export that also reports the Guide
        /// button; false when no pad is connected there.</summary>
        public static bool XInputGetStateSecret(int slot, ref State state)
        {
            return Controllers[slot].GetState(out state);
        }
    }

    /// <summary>The listener for the gamepad shortcuts of a session.</summary>
    public static class GamepadShortcuts
    {
        /// <summary>Reads the shortcut combos again after they changed.</summary>
        public static void UpdateShortcutsValue()
        {
        }
    }

    /// <summary>The pad families whose button names and images are shown.</summary>
    public enum GamepadTypes
    {
        Xbox,
        Playstation
    }

    /// <summary>Pad buttons, as a bit mask.</summary>
    [System.Flags]
    public enum PadButtons
    {
        Up = 1 << 0,
        Down = 1 << 1,
        Left = 1 << 2,
        Right = 1 << 3,
        LB = 1 << 4,
        RB = 1 << 5,
        LT = 1 << 6,
        RT = 1 << 7,
        Back = 1 << 8,
        Start = 1 << 9,
        LS = 1 << 10,
        RS = 1 << 11,
        Y = 1 << 12,
        X = 1 << 13,
        B = 1 << 14,
        A = 1 << 15
    }
}

namespace Gamepads
{
    /// <summary>The SDL pads.</summary>
    public static class SDLManager
    {
        /// <summary>Rumbles a pad at the given motor speeds for some milliseconds.</summary>
        public static void Rumble(object joystick, ushort lowFrequency, ushort highFrequency, int durationMs)
        {
        }
    }
}
