/*
 * Builds the choice lists for settings fields from the machine's current state: active network
 * adapters, active audio render devices and display resolutions, plus the primary screen size.
 * Each list method seeds a fallback entry (resolutions start empty), then enumerates the system
 * inside a try, so a failure is logged and whatever was gathered so far is still returned.
 * Resolution values use the same "WIDTHXHEIGHT" form that PrimaryScreenResolution returns.
 */
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Nucleus.Coop.Services.Settings;

public static class SystemChoices
{
    public static List<SettingChoice> NetworkAdapters()
    {
        // "Automatic" is always the first entry, so the list is never empty, even when enumeration
        // throws.
        var adapters = new List<SettingChoice>
        {
            new SettingChoice { Value = "Automatic", Label = Nucleus.Gaming.Localization.I18n.T("common.automatic") }
        };

        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up and hold at least one IPv4 unicast address are
                // offered.
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                var hasIpv4 = adapter.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (!hasIpv4) continue;
                // The adapter name is the stored value, so a repeated name is added only once.
                if (adapters.All(c => c.Value != adapter.Name))
                    adapters.Add(new SettingChoice { Value = adapter.Name, Label = adapter.Name });
            }
        }
        catch (Exception e)
        {
            ServiceLog.Warn("network adapters could not be listed", e);
        }

        return adapters;
    }

    public static List<SettingChoice> AudioOutputs()
    {
        var outputs = new List<SettingChoice>
        {
            new SettingChoice { Value = "Default", Label = Nucleus.Gaming.Localization.I18n.T("common.default") }
        };

        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active))
            {
                // Duplicates are judged by friendly name rather than ID, so the first endpoint
                // seen under a name keeps its ID.
                if (outputs.All(c => c.Label != device.FriendlyName))
                    outputs.Add(new SettingChoice { Value = device.ID, Label = device.FriendlyName });
            }
        }
        catch (Exception e)
        {
            ServiceLog.Warn("audio outputs could not be listed", e);
        }

        return outputs;
    }

    public static string DefaultAudioOutput()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Returns the friendly name, not the device ID used as choice values, and null on any
            // failure.
            var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Console);
            return device?.FriendlyName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static List<SettingChoice> MergerResolutions()
    {
        var resolutions = new List<(int Width, int Height, List<string> Displays)>();

        try
        {
            foreach (var screen in Screen.AllScreens)
            {
                // Keeps the part after the last backslash, e.g. "\\.\DISPLAY1" gives "DISPLAY1".
                var display = screen.DeviceName.Substring(screen.DeviceName.LastIndexOf('\\') + 1);
                var mode = default(Nucleus.Gaming.Tools.MonitorsDpiScaling.MonitorsDpiScaling.DEVMODE);

                // EnumDisplaySettings returns false once modeIndex passes the last mode, which
                // ends the loop.
                for (var modeIndex = 0; Nucleus.Gaming.Tools.MonitorsDpiScaling.MonitorsDpiScaling.EnumDisplaySettings(screen.DeviceName, modeIndex, ref mode); modeIndex++)
                {
                    if (mode.dmPelsWidth <= 0 || mode.dmPelsHeight <= 0) continue;
                    // Modes larger than the screen's current bounds are dropped.
                    if (mode.dmPelsWidth > screen.Bounds.Width || mode.dmPelsHeight > screen.Bounds.Height) continue;
                    var entry = resolutions.FirstOrDefault(r => r.Width == mode.dmPelsWidth && r.Height == mode.dmPelsHeight);
                    // A missed FirstOrDefault yields a default tuple whose Displays is null; on a
                    // hit, the shared list is mutated in place.
                    if (entry.Displays == null)
                        resolutions.Add((mode.dmPelsWidth, mode.dmPelsHeight, new List<string> { display }));
                    else if (!entry.Displays.Contains(display))
                        entry.Displays.Add(display);
                }
            }
        }
        catch (Exception e)
        {
            ServiceLog.Warn("display modes could not be listed", e);
        }

        // Sorted by pixel count, then by width, so 1280X720 and 960X960 (921,600 pixels each) come
        // out in that order.
        return resolutions
            .OrderByDescending(r => r.Width * r.Height)
            .ThenByDescending(r => r.Width)
            .Select(r => new SettingChoice
            {
                Value = string.Format("{0}X{1}", r.Width, r.Height),
                Label = Nucleus.Gaming.Localization.I18n.T("host.settings.fields.layout.mergerResolution.choice",
                    new { width = r.Width.ToString(CultureInfo.InvariantCulture), height = r.Height.ToString(CultureInfo.InvariantCulture), displays = string.Join(", ", r.Displays) })
            })
            .ToList();
    }

    public static string PrimaryScreenResolution()
    {
        var screen = Screen.PrimaryScreen;
        // Without a primary screen this gives an empty string rather than null.
        return screen != null ? string.Format("{0}X{1}", screen.Bounds.Width, screen.Bounds.Height) : "";
    }
}
