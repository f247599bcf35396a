// Stand-in for the game engine's setup screen (namespace Nucleus.Gaming.Controls.SetupScreen):
// the monitors and their layouts (UserScreen), the placing of players on them (BoundsFunctions)
// and the device enumeration (DevicesFunctions). Plain: no monitor is known, so there is no
// screen to place a player on; the placing commands change nothing and refuse nothing (a command
// returns its refusal reason, null when accepted). The devices are the keyboard with the mouse,
// as one device, and a gamepad for each pad the XInput stand-in reports connected.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;

namespace Nucleus.Gaming.Controls.SetupScreen
{
    /// <summary>A monitor of the setup screen and how it is divided.</summary>
    public class UserScreen
    {
        public int DisplayIndex { get; set; }
        public Rectangle MonitorBounds { get; set; }
        public UserScreenType Type { get; set; }

        /// <summary>The screen's slots by their bounds, with the area each shows on the setup screen.</summary>
        public Dictionary<Rectangle, Rectangle> SubScreensBounds { get; set; } = new Dictionary<Rectangle, Rectangle>();
    }

    /// <summary>Places players on the screens.</summary>
    public static class BoundsFunctions
    {
        public enum ResizeEdge
        {
            N,
            E,
            S,
            W
        }

        public static UserScreen[] Screens { get; set; } = new UserScreen[0];

        /// <summary>The bounds of all screens together.</summary>
        public static Rectangle TotalBounds { get; set; }

        public static string SetLayout(int screenIndex, UserScreenType type) => null;

        /// <summary>Places a device in the first free slot.</summary>
        public static string Join(PlayerInfo device) => null;

        public static string AssignToSlot(PlayerInfo device, int screenIndex, int slotIndex) => null;

        /// <summary>Places a device at a point of a screen.</summary>
        public static string AssignAt(PlayerInfo device, int screenIndex, int x, int y) => null;

        public static string Unassign(PlayerInfo device) => null;

        public static string AddGuest(PlayerInfo host, PlayerInfo guest) => null;

        public static string RemoveGuest(PlayerInfo guest) => null;

        public static string ToggleExpand(PlayerInfo player) => null;

        public static string Resize(PlayerInfo player, ResizeEdge edge, int steps) => null;

        /// <summary>Places every free device.</summary>
        public static string AutoFill() => null;
    }

    /// <summary>Finds the input devices of the setup screen.</summary>
    public static class DevicesFunctions
    {
        /// <summary>Enumerates the DirectInput devices again, reporting on the given context.</summary>
        public static void RefreshDInput(SynchronizationContext context)
        {
        }

        public static void RequestSdlRefresh()
        {
        }

        /// <summary>The gamepad GUID that marks the shared keyboard and mouse.</summary>
        internal static readonly Guid KeyboardGuid = new Guid("10000000-1000-1000-1000-100000000000");

        /// <summary>Brings <see cref="GameProfile.DevicesList"/> up to date with the devices found:
        /// the ones already listed stay as they are, new ones are added, and a pad no longer
        /// connected goes unless it is assigned. A pad with a button down counts as used.</summary>
        public static void UpdateDevices()
        {
            List<PlayerInfo> devices = GameProfile.Instance.DevicesList;
            if (!devices.Any(d => d.InputType == InputType.Keyboard))
            {
                devices.Add(new PlayerInfo { InputType = InputType.Keyboard, GamepadGuid = KeyboardGuid });
            }

            for (int slot = 0; slot < GamepadState.Controllers.Length; slot++)
            {
                var pad = GamepadState.Controllers[slot];
                PlayerInfo device = devices.FirstOrDefault(d => d.InputType == InputType.XInput && d.GamepadId == slot);
                if (!pad.GetState(out var state))
                {
                    if (device != null && !GameProfile.AssignedDevices.Contains(device))
                    {
                        devices.Remove(device);
                    }

                    continue;
                }

                if (device == null)
                {
                    device = new PlayerInfo { InputType = InputType.XInput, IsController = true, IsXInput = true, GamepadId = slot, XInputJoystick = pad };
                    devices.Add(device);
                }

                device.IsInputUsed |= state.Gamepad.Buttons != 0;
            }
        }
    }
}
