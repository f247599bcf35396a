/*
 * Plain settable booleans that GameDtoFactory.Flags fills from a handler's hook settings and
 * GameInputRules reads. Every flag defaults to false, which the rules treat as that input being
 * off.
 */
namespace Nucleus.Coop.Services.Library
{
    /// <summary>The handler's input settings, normalized for <see cref="GameInputRules"/>.</summary>
    public sealed class HandlerInputFlags
    {
        public bool XInputEnabled { get; set; }

        public bool XInputReroute { get; set; }

        public bool DInputEnabled { get; set; }

        public bool Sdl2Enabled { get; set; }

        public bool ProtoXinputHook { get; set; }

        public bool ProtoDinputDeviceHook { get; set; }

        public bool SupportsKeyboard { get; set; }

        public bool SupportsMultipleKeyboardsAndMice { get; set; }
    }
}
