/*
 * Turns native input-device identities into the setup layer's device kinds, list keys, display
 * labels and button lists. KindOf maps an InputType to a DeviceKind. TemplateKind picks one from
 * template flags in a fixed priority. FallbackKey builds a per-type key, and MakeUnique suffixes
 * any keys that collide. Name and WithIds build localized labels and add VID and PID when the hid
 * string holds them. The hid values MouseHandleZero and KeyboardHandleZero mark virtual entries in
 * FallbackKey, Name and IsVirtual alike.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Nucleus.Bridge.Contracts;
using Nucleus.Gaming.Coop.InputManagement.Gamepads;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Setup;

internal static class DeviceIds
{
    /// <summary>
    /// Lazily matches the first VID_ to the first PID_ after it, each followed by four hex digits
    /// in any case, with any text allowed between them.
    /// </summary>
    private static readonly Regex VidPid = new(@"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);

    /// <summary>
    /// The order of this array fixes the order of ButtonsOf's result, whatever the bit values are.
    /// </summary>
    private static readonly KeyValuePair<PadButtons, GamepadButton>[] ButtonNames =
    {
        new(PadButtons.Up, GamepadButton.Up),
        new(PadButtons.Down, GamepadButton.Down),
        new(PadButtons.Left, GamepadButton.Left),
        new(PadButtons.Right, GamepadButton.Right),
        new(PadButtons.LB, GamepadButton.L1),
        new(PadButtons.RB, GamepadButton.R1),
        new(PadButtons.LT, GamepadButton.L2),
        new(PadButtons.RT, GamepadButton.R2),
        new(PadButtons.Back, GamepadButton.Back),
        new(PadButtons.Start, GamepadButton.Start),
        new(PadButtons.LS, GamepadButton.LS),
        new(PadButtons.RS, GamepadButton.RS),
        new(PadButtons.Y, GamepadButton.North),
        new(PadButtons.X, GamepadButton.West),
        new(PadButtons.B, GamepadButton.East),
        new(PadButtons.A, GamepadButton.South)
    };

    /// <summary>
    /// Any type not listed here falls through to RawKeyboard.
    /// </summary>
    public static DeviceKind KindOf(InputType type) => type switch
    {
        InputType.XInput => DeviceKind.XInput,
        InputType.DInput => DeviceKind.DInput,
        InputType.SDL2 or InputType.SDL3 => DeviceKind.Sdl,
        InputType.Keyboard => DeviceKind.Keyboard,
        InputType.RawMouse => DeviceKind.RawMouse,
        InputType.RawCombo => DeviceKind.RawCombo,
        _ => DeviceKind.RawKeyboard
    };

    // The kind used when no enumerated device presents this template.
    public static DeviceKind TemplateKind(bool xinput, bool dinput, bool sdl, bool singleKeyboard, bool rawMouse, int hidCount)
    {
        // The flags are checked in priority order, so xinput and sdl both true gives XInput. Only
        // when all four flags are false does hidCount decide, and 2 or more gives RawCombo.
        if (xinput)
        {
            return DeviceKind.XInput;
        }

        if (dinput)
        {
            return DeviceKind.DInput;
        }

        if (sdl)
        {
            return DeviceKind.Sdl;
        }

        if (singleKeyboard)
        {
            return DeviceKind.Keyboard;
        }

        if (hidCount >= 2)
        {
            return DeviceKind.RawCombo;
        }

        // With hidCount 0 or 1, rawMouse chooses RawMouse, otherwise RawKeyboard.
        return rawMouse ? DeviceKind.RawMouse : DeviceKind.RawKeyboard;
    }

    // The key a device takes in the fallback list, from its native InputSettings identity.
    public static string FallbackKey(InputType type, int apiIndex, Guid guid, string hid) => type switch
    {
        InputType.DInput => "dinput:" + guid.ToString("D"),
        InputType.XInput => "xinput:" + apiIndex,
        InputType.SDL2 or InputType.SDL3 => "sdl:" + apiIndex,
        InputType.Keyboard => "kb:single",
        InputType.RawMouse when hid == "MouseHandleZero" => "virtual-mouse",
        InputType.RawMouse => "rawmouse:" + hid,
        _ when hid == "KeyboardHandleZero" => "virtual-kb",
        _ => "rawkb:" + hid
    };

    // Two physical devices can share a product name and even a VID/PID, so the key alone
    // must tell them apart; suffix the collisions rather than refuse to add them.
    public static List<string> MakeUnique(IReadOnlyList<string> keys)
    {
        // Comparison is ordinal, so keys that differ only in case stay distinct and get no suffix.
        HashSet<string> used = new(StringComparer.Ordinal);
        List<string> result = new(keys.Count);
        foreach (string key in keys)
        {
            string candidate = key;
            int suffix = 2;
            // Keys a, a, a become a, a#2, a#3. Suffixed forms are checked too, so for a, a#2, a
            // the last key becomes a#3.
            while (!used.Add(candidate))
            {
                candidate = key + "#" + suffix;
                suffix++;
            }
            result.Add(candidate);
        }
        return result;
    }

    public static string Name(InputType type, int apiIndex, string productName, string hid)
    {
        // A non-blank product name wins for every type, trimmed. A generic localized label is
        // built only when it is missing.
        if (!string.IsNullOrWhiteSpace(productName))
        {
            return productName.Trim();
        }

        // Shown numbers are one-based, so apiIndex 0 displays as 1. An SDL index below zero gets
        // the unnumbered controller label.
        return type switch
        {
            InputType.XInput => I18n.T("host.setup.devices.xinput", new { number = apiIndex + 1 }),
            InputType.DInput => I18n.T("host.setup.devices.dinput", new { number = apiIndex + 1 }),
            InputType.SDL2 or InputType.SDL3 =>
                apiIndex >= 0 ? I18n.T("host.setup.devices.controllerNumber", new { number = apiIndex + 1 }) : I18n.T("host.setup.devices.controller"),
            InputType.Keyboard => I18n.T("host.setup.devices.keyboardMouse"),
            InputType.RawMouse when hid == "MouseHandleZero" => I18n.T("host.setup.devices.virtualMouse"),
            InputType.RawMouse => WithIds(I18n.T("host.setup.devices.mouse"), hid),
            InputType.RawCombo => WithIds(I18n.T("host.setup.devices.keyboardMouse"), hid),
            _ when hid == "KeyboardHandleZero" => I18n.T("host.setup.devices.virtualKeyboard"),
            _ => WithIds(I18n.T("host.setup.devices.keyboard"), hid)
        };
    }

    private static string WithIds(string label, string hid)
    {
        // A null hid gives Match.Empty, which is unsuccessful, so the label comes back unchanged.
        // A hid holding VID_12ab&PID_34cd adds 12AB and 34CD.
        Match match = hid == null ? Match.Empty : VidPid.Match(hid);
        return match.Success ? I18n.T("host.setup.devices.withIds", new { label, vid = match.Groups[1].Value.ToUpperInvariant(), pid = match.Groups[2].Value.ToUpperInvariant() }) : label;
    }

    // The template-backed keyboard and mouse entries have a device handle of 0, which means
    // Nucleus resolves the first device of that kind rather than a specific one.
    public static bool IsVirtual(string hid) => hid == "MouseHandleZero" || hid == "KeyboardHandleZero";

    // The enabled buttons, in a stable order.
    public static List<GamepadButton> ButtonsOf(PadButtons buttons)
    {
        List<GamepadButton> result = new();
        foreach (KeyValuePair<PadButtons, GamepadButton> pair in ButtonNames)
        {
            // Each flag is tested on its own, so a value with several bits set yields several
            // buttons, and bits with no pair here are ignored.
            if ((buttons & pair.Key) != 0)
            {
                result.Add(pair.Value);
            }
        }
        return result;
    }
}
