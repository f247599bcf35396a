namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// Raw gamepad buttons and triggers, per controller slot.
    /// </summary>
    public interface IGamepadReader
    {
        int SlotCount { get; }
        bool IsConnected(int slot);
        /// <summary>
        /// Buttons and both triggers of one slot come back from a single read.
        /// </summary>
        bool TryRead(int slot, out int buttons, out int leftTrigger, out int rightTrigger);
    }
}
