// Stand-in for the game engine's setup screen (namespace Nucleus.Gaming.Controls.SetupScreen):
// the monitors and their layouts (UserScreen), the placing of players on them (BoundsFunctions)
// and the device enumeration (DevicesFunctions). The screens are the monitors Windows Forms
// reports, each divided into a grid of slots by its layout (FreeRatio: a 4x4 grid of cells placed
// only by point); a player is a device in GameProfile.AssignedDevices with the screen and the
// area it covers (PlayerInfo.ScreenIndex, MonitorBounds). A command returns its refusal reason,
// null when accepted. The devices are the keyboard with the mouse, as one device, and a gamepad
// for each pad the XInput stand-in reports connected.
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

        private static UserScreen[] screens;

        /// <summary>The monitors, read on first use, each with its layout's slots.</summary>
        public static UserScreen[] Screens
        {
            get => screens ?? (screens = System.Windows.Forms.Screen.AllScreens.Select((s, i) => Divide(new UserScreen { DisplayIndex = i, MonitorBounds = s.Bounds })).ToArray());
            set => screens = value;
        }

        /// <summary>The bounds of all screens together.</summary>
        public static Rectangle TotalBounds => Screens.Select(s => s.MonitorBounds).DefaultIfEmpty().Aggregate(Rectangle.Union);

        private static List<PlayerInfo> Players => GameProfile.AssignedDevices;

        /// <summary>Gives a screen a layout; the players on it lose their place.</summary>
        public static string SetLayout(int screenIndex, UserScreenType type)
        {
            UserScreen screen = ScreenAt(screenIndex);
            if (screen == null)
            {
                return "invalidScreen";
            }

            if (GameProfile.Loaded)
            {
                return "profileLocked";
            }

            foreach (PlayerInfo player in Players.Where(p => p.ScreenIndex == screenIndex).ToList())
            {
                Unassign(player);
            }

            screen.Type = type;
            Divide(screen);
            return null;
        }

        /// <summary>Places a device in the first free slot, or where the loaded profile expects
        /// its next player.</summary>
        public static string Join(PlayerInfo device)
        {
            string refusal = CannotJoin(device);
            if (refusal != null || Players.Contains(device))
            {
                return refusal;
            }

            List<PlayerInfo> expected = GameProfile.ProfilePlayersList;
            int next = GameProfile.TotalAssignedPlayers;
            if (GameProfile.Loaded && next < expected.Count && ScreenAt(expected[next].ScreenIndex) != null && !expected[next].MonitorBounds.IsEmpty)
            {
                refusal = Place(device, expected[next].ScreenIndex, expected[next].MonitorBounds);
                if (refusal == null)
                {
                    device.Nickname = expected[next].Nickname;
                    device.SteamID = expected[next].SteamID;
                }

                return refusal;
            }

            for (int s = 0; s < Screens.Length; s++)
            {
                if (Screens[s].Type != UserScreenType.FreeRatio)
                {
                    foreach (Rectangle slot in Screens[s].SubScreensBounds.Keys.Where(slot => !Taken(slot, device)))
                    {
                        return Place(device, s, slot);
                    }
                }
            }

            return "noFreeSlot";
        }

        public static string AssignToSlot(PlayerInfo device, int screenIndex, int slotIndex)
        {
            UserScreen screen = ScreenAt(screenIndex);
            if (screen == null)
            {
                return "invalidScreen";
            }

            if (screen.Type == UserScreenType.FreeRatio)
            {
                return "manualLayout";
            }

            return slotIndex < 0 || slotIndex >= screen.SubScreensBounds.Count ? "invalidSlot"
                : Place(device, screenIndex, screen.SubScreensBounds.Keys.ElementAt(slotIndex));
        }

        /// <summary>Places a device in the slot (or free-ratio cell) at a point of a screen, in
        /// the coordinates of the screens' bounds.</summary>
        public static string AssignAt(PlayerInfo device, int screenIndex, int x, int y)
        {
            UserScreen screen = ScreenAt(screenIndex);
            if (screen == null)
            {
                return "invalidScreen";
            }

            Rectangle slot = screen.SubScreensBounds.Keys.FirstOrDefault(r => r.Contains(x, y));
            return slot.IsEmpty ? "invalidSlot" : Place(device, screenIndex, slot);
        }

        /// <summary>Takes a device off its place, with its guests.</summary>
        public static string Unassign(PlayerInfo device)
        {
            bool placed = Players.Remove(device) | GameProfile.DevicesToMerge.Remove(device) | device.ScreenIndex != -1;
            if (!placed)
            {
                return "notAssigned";
            }

            device.ScreenIndex = -1;
            device.MonitorBounds = Rectangle.Empty;
            device.InstanceGuests.Clear();
            GameProfile.TotalAssignedPlayers = Players.Count;
            return null;
        }

        /// <summary>Adds a gamepad to a gamepad player's instance; a player that becomes a guest
        /// gives up its own place.</summary>
        public static string AddGuest(PlayerInfo host, PlayerInfo guest)
        {
            int max = GameProfile.Loaded ? host.CurrentMaxGuests : (GameProfile.Game?.PlayersPerInstance ?? 0) - 1;
            if (!host.IsController || max <= 0)
            {
                return "guestsNotSupported";
            }

            if (!guest.IsController)
            {
                return "notAGamepad";
            }

            if (guest == host || Players.Any(p => p.InstanceGuests.Contains(guest)))
            {
                return "alreadyGuest";
            }

            if (host.InstanceGuests.Count >= max)
            {
                return "guestLimitReached";
            }

            Unassign(guest);
            host.InstanceGuests.Add(guest);
            return null;
        }

        public static string RemoveGuest(PlayerInfo guest)
        {
            PlayerInfo host = Players.FirstOrDefault(p => p.InstanceGuests.Contains(guest));
            return host != null && host.InstanceGuests.Remove(guest) ? null : "notAGuest";
        }

        /// <summary>Grows a player over the free slots of its row (else of its column) on a grid,
        /// or shrinks it back to its first slot.</summary>
        public static string ToggleExpand(PlayerInfo player)
        {
            UserScreen screen = ScreenAt(player.ScreenIndex);
            if (screen == null || !Players.Contains(player))
            {
                return "notAssigned";
            }

            List<Rectangle> slots = screen.SubScreensBounds.Keys.Where(r => r.IntersectsWith(player.MonitorBounds)).ToList();
            if (GameProfile.Loaded || screen.Type < UserScreenType.Grid || screen.Type == UserScreenType.FreeRatio || slots.Count == 0)
            {
                return "cannotExpand";
            }

            if (slots.Count > 1)
            {
                player.MonitorBounds = slots[0];
                return null;
            }

            Rectangle own = slots[0];
            foreach (var line in new[] { screen.SubScreensBounds.Keys.Where(r => r.Y == own.Y), screen.SubScreensBounds.Keys.Where(r => r.X == own.X) })
            {
                Rectangle area = line.Where(r => !Taken(r, player)).Aggregate(own, Rectangle.Union);
                if (area != own && !Taken(area, player))
                {
                    player.MonitorBounds = area;
                    return null;
                }
            }

            return "cannotExpand";
        }

        /// <summary>Moves one edge of a player's area out (positive steps) or in, by steps of a
        /// twentieth of the screen's first slot (a whole cell on a free-ratio screen), within its
        /// screen and clear of the other players.</summary>
        public static string Resize(PlayerInfo player, ResizeEdge edge, int steps)
        {
            UserScreen screen = ScreenAt(player.ScreenIndex);
            if (screen == null || !Players.Contains(player))
            {
                return "notAssigned";
            }

            if (GameProfile.Loaded || screen.SubScreensBounds.Count < 4)
            {
                return "cannotResize";
            }

            Rectangle first = screen.SubScreensBounds.Keys.First();
            int divisor = screen.Type == UserScreenType.FreeRatio ? 1 : 20;
            int dx = first.Width / divisor * steps, dy = first.Height / divisor * steps;
            Rectangle b = player.MonitorBounds;
            Rectangle area = edge == ResizeEdge.N ? Rectangle.FromLTRB(b.Left, b.Top - dy, b.Right, b.Bottom)
                : edge == ResizeEdge.S ? Rectangle.FromLTRB(b.Left, b.Top, b.Right, b.Bottom + dy)
                : edge == ResizeEdge.W ? Rectangle.FromLTRB(b.Left - dx, b.Top, b.Right, b.Bottom)
                : Rectangle.FromLTRB(b.Left, b.Top, b.Right + dx, b.Bottom);
            area.Intersect(screen.MonitorBounds);
            if (area.Width <= 0 || area.Height <= 0 || area == b || Taken(area, player))
            {
                return "cannotResize";
            }

            player.MonitorBounds = area;
            return null;
        }

        /// <summary>Places every free device that can join.</summary>
        public static string AutoFill()
        {
            List<PlayerInfo> waiting = GameProfile.Instance.DevicesList
                .Where(d => !Players.Contains(d) && !Players.Any(p => p.InstanceGuests.Contains(d)) && (!d.IsController || d.IsInputUsed)).ToList();
            if (waiting.Count == 0)
            {
                return "nothingToPlace";
            }

            string refusal = null;
            foreach (PlayerInfo device in waiting)
            {
                if ((refusal = Join(device)) != null)
                {
                    break;
                }
            }

            return waiting.Any(Players.Contains) ? null : refusal;
        }

        private static UserScreen ScreenAt(int index) => index >= 0 && index < Screens.Length ? Screens[index] : null;

        /// <summary>Whether a player other than this one covers part of the area.</summary>
        private static bool Taken(Rectangle area, PlayerInfo except) =>
            Players.Any(p => p != except && p.ScreenIndex != -1 && p.MonitorBounds.IntersectsWith(area));

        /// <summary>Why a device cannot have a player of its own, or null.</summary>
        private static string CannotJoin(PlayerInfo device)
        {
            if (Players.Contains(device))
            {
                return null;
            }

            if (device.IsController && !device.IsInputUsed)
            {
                return "deviceNotRevealed";
            }

            int max = GameProfile.Game?.MaxPlayers ?? 0;
            return max > 0 && Players.Count >= max ? "full" : null;
        }

        /// <summary>Makes the device a player covering the area, a new one with the identity of its
        /// place; a guest leaves its host.</summary>
        private static string Place(PlayerInfo device, int screenIndex, Rectangle area)
        {
            string refusal = CannotJoin(device) ?? (Taken(area, device) ? "slotOccupied" : null);
            if (refusal != null)
            {
                return refusal;
            }

            Players.ForEach(p => p.InstanceGuests.Remove(device));
            if (!Players.Contains(device))
            {
                Players.Add(device);
                device.TakeIdentityOf(Players.Count - 1);
            }

            device.ScreenIndex = screenIndex;
            device.MonitorBounds = area;
            GameProfile.TotalAssignedPlayers = Players.Count;
            return null;
        }

        /// <summary>Divides a screen into the slots of its layout.</summary>
        private static UserScreen Divide(UserScreen screen)
        {
            (int rows, int columns) = screen.Type switch
            {
                UserScreenType.Horizontal => (2, 1),
                UserScreenType.Vertical => (1, 2),
                UserScreenType.Grid => (2, 2),
                UserScreenType.Grid6 => (2, 3),
                UserScreenType.Grid8 => (2, 4),
                UserScreenType.CustomLayout => (GameProfile.CustomLayout_Hor + 1, GameProfile.CustomLayout_Ver + 1),
                _ => (4, 4)
            };
            Rectangle b = screen.MonitorBounds;
            screen.SubScreensBounds = new Dictionary<Rectangle, Rectangle>();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    Rectangle slot = Rectangle.FromLTRB(b.X + b.Width * c / columns, b.Y + b.Height * r / rows,
                        b.X + b.Width * (c + 1) / columns, b.Y + b.Height * (r + 1) / rows);
                    screen.SubScreensBounds[slot] = slot;
                }
            }

            return screen;
        }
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
        /// connected goes unless it is assigned or the guest of an assigned player. A pad with a
        /// button down counts as used.</summary>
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
                    if (device != null && !GameProfile.AssignedDevices.Contains(device) && !GameProfile.AssignedDevices.Any(p => p.InstanceGuests.Contains(device)))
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
