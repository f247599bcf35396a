using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// Condenses the handler's input booleans into the one capability vocabulary the website
    /// renders, so it never re-derives policy.
    /// </summary>
    public static class GameInputRules
    {
        /// <summary>
        /// Which controller protocols, keyboards and mice a game can be played with.
        /// </summary>
        public static GameInputs ToInputs(HandlerInputFlags f)
        {
            return new GameInputs
            {
                XInput = f.Sdl2Enabled || (f.XInputEnabled && !f.XInputReroute && !f.ProtoDinputDeviceHook) || f.ProtoXinputHook,
                DInput = f.Sdl2Enabled || f.DInputEnabled || f.XInputReroute || f.ProtoDinputDeviceHook,
                Keyboard = f.SupportsKeyboard,
                MultipleKeyboards = f.SupportsMultipleKeyboardsAndMice
            };
        }

        /// <summary>
        /// Whether any protocol a physical gamepad can travel is in play at all. A keyboard-only
        /// or hook-free handler answers <c>false</c>.
        /// </summary>
        public static bool SupportsGamepads(HandlerInputFlags f)
        {
            // Unlike ToInputs, XInputEnabled counts here even with the reroute on. Any single hook
            // flag is enough, and keyboard flags are ignored.
            return f.XInputEnabled || f.ProtoXinputHook || f.DInputEnabled || f.XInputReroute || f.ProtoDinputDeviceHook || f.Sdl2Enabled;
        }

    }
}
