/*
 * Keeps the list of audio render endpoints offered as setup choices, with a Default entry always
 * at its head. Refresh rebuilds the list from the active render devices and replaces the old list
 * in one assignment. Current relabels Default with localized text each time it is read, and
 * IsKnown checks an id against the last refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming.Localization;
using NAudio.CoreAudioApi;

namespace Nucleus.Coop.Services.Setup;

internal sealed class AudioOutputs
{
    public const string Default = "Default";

    private List<SettingChoice> outputs = new()
    {
        new SettingChoice { Value = Default, Label = Default }
    };

    /// <summary>
    /// Builds a new list on every read. The stored Default label stays untranslated, so the
    /// translation is looked up on each call.
    /// </summary>
    public IReadOnlyList<SettingChoice> Current => outputs
        .Select(c => c.Value == Default
            ? new SettingChoice { Value = Default, Label = I18n.T("common.default") }
            : c)
        .ToList();

    public void Refresh()
    {
        List<SettingChoice> list = new()
        {
            new SettingChoice { Value = Default, Label = Default }
        };

        // If enumeration throws, the warning is logged and the list built so far, which still
        // holds Default, replaces the old one.
        try
        {
            using MMDeviceEnumerator enumerator = new();
            foreach (MMDevice endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // Endpoints are deduplicated by ID, so each device appears only once and keeps its
                // first friendly name.
                if (!list.Exists(c => c.Value == endpoint.ID))
                {
                    list.Add(new SettingChoice { Value = endpoint.ID, Label = endpoint.FriendlyName });
                }
            }
        }
        catch (Exception exception)
        {
            ServiceLog.Warn("setup: audio endpoints enumeration failed", exception);
        }

        outputs = list;
    }

    public bool IsKnown(string id) => id == Default || outputs.Exists(c => c.Value == id);
}
