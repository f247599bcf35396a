/*
 * Implements IGamepadReader over the slots in GamepadState.Controllers, reporting raw button bits
 * and trigger values for each connected pad. Reads go through XInputGetStateSecret until it first
 * throws DllNotFoundException or EntryPointNotFoundException; from then on this instance uses each
 * controller's GetState instead.
 */
using System;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;
using SharpDX.XInput;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// Reads gamepads through the undocumented XInput GetState, which also sees the Guide button,
    /// falling back to the plain API if that export is missing.
    /// </summary>
    public sealed class XInputGamepadReader : IGamepadReader
    {
        /// <summary>
        /// Set once and never cleared, so a missing export is not tried again on every poll.
        /// </summary>
        private bool secretUnavailable;

        public int SlotCount => GamepadState.Controllers.Length;

        public bool IsConnected(int slot)
        {
            try
            {
                // Any failure, including a slot index outside the array, reads as not connected.
                return GamepadState.Controllers[slot].IsConnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TryRead(int slot, out int buttons, out int leftTrigger, out int rightTrigger)
        {
            // Zeroed first, so a false return still leaves defined outputs.
            buttons = leftTrigger = rightTrigger = 0;
            if (!IsConnected(slot))
            {
                return false;
            }

            State state = default(State);
            if (!this.secretUnavailable)
            {
                try
                {
                    GamepadState.XInputGetStateSecret(slot, ref state);
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
                {
                    this.secretUnavailable = true;
                }
            }

            // Also reached right after the catch sets the flag, so the poll on which the export
            // fails still gets a reading from GetState.
            if (this.secretUnavailable && !GamepadState.Controllers[slot].GetState(out state))
            {
                return false;
            }

            buttons = (int)state.Gamepad.Buttons;
            // SharpDX trigger values are bytes from 0 to 255, which GamepadComboCapture compares
            // against its threshold of 30.
            leftTrigger = state.Gamepad.LeftTrigger;
            rightTrigger = state.Gamepad.RightTrigger;
            return true;
        }
    }
}
