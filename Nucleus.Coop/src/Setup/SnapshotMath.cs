using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Coop;
using System;
using System.Collections.Generic;
using System.Drawing;
using Size = System.Drawing.Size;

namespace Nucleus.Coop.Services.Setup
{
    /// <summary>
    /// Pure layout mathematics for the setup snapshot, free of UI and game singletons so it can
    /// be unit tested directly.
    /// </summary>
    internal static class SnapshotMath
    {
        public static Rect ToRect(Rectangle rectangle) =>
            new Rect { X = rectangle.X, Y = rectangle.Y, Width = rectangle.Width, Height = rectangle.Height };

        /// <summary>
        /// ToLayout and ToScreenType convert by member name, so both enums must keep matching
        /// names. A name missing on the other side makes Enum.Parse throw ArgumentException.
        /// </summary>
        public static ScreenLayout ToLayout(UserScreenType type) =>
            (ScreenLayout)Enum.Parse(typeof(ScreenLayout), type.ToString());

        public static UserScreenType ToScreenType(ScreenLayout layout) =>
            (UserScreenType)Enum.Parse(typeof(UserScreenType), layout.ToString());

        /// <summary>
        /// The rows and columns a screen layout divides its display into. A custom layout adds
        /// one to each line count, a free-ratio screen uses the nearest square to its slot count,
        /// and anything else is a single cell.
        /// </summary>
        public static (int rows, int columns) Grid(
            UserScreenType type, int customHorizontalLines, int customVerticalLines, int slotCount)
        {
            switch (type)
            {
                case UserScreenType.Horizontal: return (2, 1);
                case UserScreenType.Vertical: return (1, 2);
                case UserScreenType.Grid: return (2, 2);
                case UserScreenType.Grid6: return (2, 3);
                case UserScreenType.Grid8: return (2, 4);
                case UserScreenType.Grid16: return (4, 4);
                // 2 horizontal and 1 vertical custom lines give 3 rows and 2 columns.
                case UserScreenType.CustomLayout: return (customHorizontalLines + 1, customVerticalLines + 1);
                case UserScreenType.FreeRatio:
                    // This is the rounded square root, at least 1. For example, 5 slots give 2x2,
                    // 7 give 3x3 (√7 ≈ 2.65) and 0 give 1x1.
                    int side = Math.Max(1, (int)Math.Round(Math.Sqrt(slotCount)));
                    return (side, side);
                default: return (1, 1);
            }
        }

        public static bool CanExpand(UserScreenType type, bool profileLoaded)
        {
            if (profileLoaded)
                return false;

            // Depends on the numeric order of UserScreenType. Grid and every member after it can
            // expand, except FreeRatio.
            return type >= UserScreenType.Grid && type != UserScreenType.FreeRatio;
        }

        public static bool CanResize(int slotCount, bool profileLoaded)
        {
            // A loaded profile locks the layout regardless of slot count.
            if (profileLoaded)
                return false;

            // Only screens holding four or more slots can be resized.
            return slotCount >= 4;
        }

        /// <summary>
        /// The amount one press grows or shrinks a slot by: a twentieth of the screen's first
        /// slot, or the whole slot size for a free-ratio screen.
        /// </summary>
        /// <param name="type">The screen's layout type.</param>
        /// <param name="firstSlot">The screen's first slot bounds, used to size the step from.</param>
        /// <param name="slotCount">The number of slots in the screen.</param>
        /// <param name="profileLoaded">Whether a profile is already loaded.</param>
        /// <returns>The resize step size.</returns>
        public static Size ResizeStep(UserScreenType type, Rectangle firstSlot, int slotCount, bool profileLoaded)
        {
            if (!CanResize(slotCount, profileLoaded))
                return Size.Empty;

            // Integer division truncates. A 1920x1080 first slot gives a 96x54 step, and a slot
            // under 20 px wide gives a width step of 0.
            int divisor = type == UserScreenType.FreeRatio ? 1 : 20;

            return new Size(firstSlot.Width / divisor, firstSlot.Height / divisor);
        }

        /// <summary>
        /// The player whose window covers this slot, if any.
        /// </summary>
        /// <param name="slot">The slot bounds.</param>
        /// <param name="playerAreas">The player area bounds.</param>
        /// <returns>The index of the player that occupies the slot, or -1 if none.</returns>
        public static int OccupantOf(Rectangle slot, IReadOnlyList<Rectangle> playerAreas)
        {
            for (int i = 0; i < playerAreas.Count; i++)
            {
                // Empty player areas are skipped, so a player not yet placed never claims a slot.
                // When areas overlap, the lowest index wins.
                if (!playerAreas[i].IsEmpty && playerAreas[i].IntersectsWith(slot))
                    return i;
            }

            return -1;
        }
    }
}
