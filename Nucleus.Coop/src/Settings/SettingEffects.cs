/*
 * Flag set of effects a settings change requests; members combine with bitwise OR, so
 * KeyboardReminder | GameProfiles is 17.
 */
using System;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>What a settings change asks of other components.</summary>
    [Flags]
    public enum SettingEffects
    {
        None = 0,
        KeyboardReminder = 1 << 0,
        GamepadShortcuts = 1 << 1,
        GamepadReminder = 1 << 3,
        GameProfiles = 1 << 4,
        LayoutMaxPlayers = 1 << 5,
    }
}
