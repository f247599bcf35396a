using System.Collections.Generic;
namespace Nucleus.Bridge.Contracts;
/// <summary>The saved setups (profiles) of the open game.</summary>
[BridgeService("profiles")]
public interface IProfilesService
{
    List<ProfileSummary> List();

    /// <summary>Loads a profile into the setup.</summary>
    SetupSnapshot Load(ProfileRequest request);

    /// <summary>Drops the loaded profile from the setup.</summary>
    SetupSnapshot Unload();

    void Delete(ProfileRequest request);

    /// <summary>The settings of the current profile.</summary>
    ProfileSettings GetSettings();

    /// <summary>Saves the settings of the current profile; nothing is saved when any is refused.</summary>
    List<ValidationError> SaveSettings(ProfileSettings settings);
}
/// <summary>A saved profile.</summary>
public sealed class ProfileRequest
{
    public int ProfileId { get; set; }
}
/// <summary>A saved profile as the list shows it.</summary>
public sealed class ProfileSummary
{
    public int Id { get; set; }

    public string Title { get; set; } = "";

    public string Notes { get; set; } = "";

    public bool AutoPlay { get; set; }

    public int Players { get; set; }

    public int Gamepads { get; set; }

    public int KeyboardMice { get; set; }

    /// <summary>Whether a deleted profile goes to the recycle bin.</summary>
    public bool RecycleBin { get; set; }

    public List<ProfilePlayer> PlayerList { get; set; } = new();
}
/// <summary>A player of a saved profile.</summary>
public sealed class ProfilePlayer
{
    /// <summary>1-based.</summary>
    public int Number { get; set; }

    public string? Nickname { get; set; }

    public DeviceKind Device { get; set; }

    public int ScreenIndex { get; set; }

    /// <summary>The number of guest devices.</summary>
    public int Guests { get; set; }
}
/// <summary>The settings of a profile.</summary>
public sealed class ProfileSettings
{
    /// <summary>Whether the profile has not been saved yet.</summary>
    public bool IsNew { get; set; }

    public string Title { get; set; } = "";

    public string Notes { get; set; } = "";

    public bool AutoPlay { get; set; }

    public bool UseNicknames { get; set; }

    public bool AutoDesktopScaling { get; set; }

    public bool SplitDivider { get; set; }

    public bool SplitDividerHideDesktopOnly { get; set; }

    public string SplitDividerColor { get; set; } = "";

    public int CustomLayoutHorizontalLines { get; set; }

    public int CustomLayoutVerticalLines { get; set; }

    public int CustomLayoutMaxPlayers { get; set; }

    public int WindowSetupDelayMs { get; set; }

    public int PauseBetweenInstancesSec { get; set; }

    public string Network { get; set; } = "";

    public bool CustomAudio { get; set; }

    public bool CutscenesKeepAspectRatio { get; set; }

    public bool CutscenesMuteAudioOnly { get; set; }

    public bool CutscenesUnfocus { get; set; }

    public bool WindowsMerger { get; set; }

    public bool LosslessHook { get; set; }

    public string MergerResolution { get; set; } = "";

    public List<SettingChoice> NetworkChoices { get; set; } = new();

    public List<SettingChoice> AudioChoices { get; set; } = new();

    public List<SettingChoice> MergerResolutionChoices { get; set; } = new();

    public List<SettingChoice> SplitDividerColorChoices { get; set; } = new();

    /// <summary>The profile's player slots.</summary>
    public List<ProfileSlot> Slots { get; set; } = new();
}
/// <summary>A player slot of a profile; a field left out keeps its stored value.</summary>
public sealed class ProfileSlot
{
    public string? Nickname { get; set; }

    public string? SteamId { get; set; }

    public bool SteamIdLocked { get; set; }

    public string? IdealProcessor { get; set; }

    public string? Affinity { get; set; }

    public string? PriorityClass { get; set; }

    public string? AudioDevice { get; set; }
}
