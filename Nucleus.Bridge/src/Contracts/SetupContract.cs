using System.Collections.Generic;
using System.Threading.Tasks;
namespace Nucleus.Bridge.Contracts;
/// <summary>The setup of a game before it is played: players, devices, screens and options.</summary>
/// <remarks>Every command answers with the whole setup as it stands after it.</remarks>
[BridgeService("setup")]
public interface ISetupService
{
    /// <summary>Opens the setup of a game.</summary>
    SetupSnapshot Open(GameRequest request);

    void Close();

    SetupSnapshot Get();

    /// <summary>Moves to the next step.</summary>
    SetupSnapshot Next();

    /// <summary>Moves to the previous step.</summary>
    SetupSnapshot Back();

    SetupSnapshot SetLayout(SetLayoutRequest request);

    /// <summary>Gives a device a player of its own.</summary>
    SetupSnapshot Join(DeviceRequest request);

    SetupSnapshot AssignToSlot(AssignToSlotRequest request);

    /// <summary>Places a device at a point of a screen.</summary>
    SetupSnapshot AssignAt(AssignAtRequest request);

    SetupSnapshot Unassign(DeviceRequest request);

    /// <summary>Adds a device to a player as a guest.</summary>
    SetupSnapshot AddGuest(AddGuestRequest request);

    SetupSnapshot RemoveGuest(DeviceRequest request);

    /// <summary>Expands a player over the free slots beside it, or shrinks it back.</summary>
    SetupSnapshot ToggleExpand(PlayerRequest request);

    SetupSnapshot Resize(ResizePlayerRequest request);

    /// <summary>Gives every free device a player.</summary>
    SetupSnapshot AutoFill();

    /// <summary>Removes every player.</summary>
    SetupSnapshot ClearAll();

    SetupSnapshot SetOptionChoice(SetOptionChoiceRequest request);

    SetupSnapshot SetOptionText(SetOptionTextRequest request);

    /// <summary>Picks an item of a custom step.</summary>
    SetupSnapshot SelectStepItem(SelectStepItemRequest request);

    SetupSnapshot SetPlayerIdentity(SetPlayerIdentityRequest request);

    SetupSnapshot SetPlayerAudio(SetPlayerAudioRequest request);

    /// <summary>Runs the action a check offers.</summary>
    Task<SetupSnapshot> RunCheckAction(CheckActionRequest request);

    SetupSnapshot SetUseApiIndex(SetEnabledRequest request);

    SetupSnapshot SetSaveProfileOnLaunch(SetEnabledRequest request);

    /// <summary>Looks for devices again.</summary>
    SetupSnapshot RefreshDevices();

    /// <summary>Vibrates a gamepad so the player can tell which one it is.</summary>
    void Rumble(DeviceRequest request);
}
/// <summary>The whole setup of the open game.</summary>
public sealed class SetupSnapshot
{
    public string GameId { get; set; } = "";

    public string GameName { get; set; } = "";

    /// <summary>The bounds of all screens together.</summary>
    public Rect TotalBounds { get; set; } = new();

    /// <summary>Whether devices are identified by their API index.</summary>
    public bool UseApiIndex { get; set; }

    public bool SaveProfileOnLaunch { get; set; }

    public List<SettingChoice> AudioOutputs { get; set; } = new();

    /// <summary>Whether players have audio outputs of their own.</summary>
    public bool CustomAudio { get; set; }

    public SetupCapabilities Capabilities { get; set; } = new();

    public List<SetupPlayer> Players { get; set; } = new();

    public List<SetupDevice> Devices { get; set; } = new();

    public List<SetupScreen> Screens { get; set; } = new();

    public List<SetupOption> Options { get; set; } = new();

    public List<SetupCustomStep> CustomSteps { get; set; } = new();

    /// <summary>How the setup compares with the loaded profile.</summary>
    public ProfileMatch Profile { get; set; } = new();

    public List<SetupCheck> Checks { get; set; } = new();

    public SetupFlow Flow { get; set; } = new();

    /// <summary>What the user should do next, if anything.</summary>
    public SetupHint? Hint { get; set; }
}
/// <summary>What the game's handler supports.</summary>
public sealed class SetupCapabilities
{
    public int MaxPlayers { get; set; }

    public bool Gamepads { get; set; }

    public bool Keyboard { get; set; }

    public bool MultipleKeyboardsAndMice { get; set; }

    public int PlayersPerInstance { get; set; }
}
/// <summary>A rectangle in screen pixels.</summary>
public sealed class Rect
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}
/// <summary>A player of the setup.</summary>
public sealed class SetupPlayer
{
    public string Id { get; set; } = "";

    /// <summary>1-based.</summary>
    public int Number { get; set; }

    public int ScreenIndex { get; set; }

    public Rect Bounds { get; set; } = new();

    public string? Nickname { get; set; }

    public string? SteamId { get; set; }

    public int MaxGuests { get; set; }

    public bool CanExpand { get; set; }

    public bool CanResize { get; set; }

    public string? AudioDeviceId { get; set; }

    public List<string> DeviceIds { get; set; } = new();

    public List<string> GuestDeviceIds { get; set; } = new();
}
/// <summary>An input device.</summary>
public sealed class SetupDevice
{
    public string Id { get; set; } = "";

    public DeviceKind Kind { get; set; }

    public string Name { get; set; } = "";

    public int ApiIndex { get; set; }

    /// <summary>Whether the device has shown itself by a button press.</summary>
    public bool Revealed { get; set; }

    public bool NeedsButtonPress { get; set; }

    public bool IsVirtual { get; set; }

    /// <summary>The player the device belongs to, if any.</summary>
    public string? PlayerId { get; set; }

    /// <summary>The player the device is a guest of, if any.</summary>
    public string? GuestOfPlayerId { get; set; }
}
/// <summary>The kind of an input device.</summary>
public enum DeviceKind
{
    XInput,
    DInput,
    Sdl,
    Keyboard,
    RawMouse,
    RawKeyboard,
    RawCombo
}
/// <summary>A gamepad button, named by its position.</summary>
public enum GamepadButton
{
    Up,
    Down,
    Left,
    Right,
    L1,
    R1,
    L2,
    R2,
    Back,
    Start,
    LS,
    RS,
    North,
    West,
    East,
    South
}
/// <summary>A screen and how it is split among players.</summary>
public sealed class SetupScreen
{
    public int Index { get; set; }

    public int DisplayIndex { get; set; }

    public Rect Bounds { get; set; } = new();

    public bool IsPrimary { get; set; }

    public ScreenLayout Layout { get; set; }

    public int Rows { get; set; }

    public int Columns { get; set; }

    /// <summary>Whether the layout cannot be changed, as when a profile is loaded.</summary>
    public bool LayoutLocked { get; set; }

    public int ResizeStepWidth { get; set; }

    public int ResizeStepHeight { get; set; }

    public List<SetupSlot> Slots { get; set; } = new();
}
/// <summary>How a screen is split; the names match the engine's screen types.</summary>
public enum ScreenLayout
{
    Horizontal,
    Vertical,
    Grid,
    Grid6,
    Grid8,
    Grid16,
    CustomLayout,
    FreeRatio
}
/// <summary>A place for a player on a screen.</summary>
public sealed class SetupSlot
{
    public int Index { get; set; }

    public Rect Bounds { get; set; } = new();

    /// <summary>The player in the slot, if any.</summary>
    public string? PlayerId { get; set; }

    /// <summary>Whether a loaded profile expects a player here.</summary>
    public bool Expected { get; set; }
}
/// <summary>An option of the game's handler.</summary>
public sealed class SetupOption
{
    public string Key { get; set; } = "";

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public OptionKind Kind { get; set; }

    /// <summary>The choices of a choice option.</summary>
    public List<OptionChoice> Choices { get; set; } = new();

    public int? SelectedIndex { get; set; }

    /// <summary>The value of other kinds; none when unset.</summary>
    public string? Text { get; set; }
}
/// <summary>How an option is set.</summary>
public enum OptionKind
{
    /// <summary>One of a fixed set of choices.</summary>
    Choice,
    /// <summary>A value from a list the handler fills at run time.</summary>
    FreeList,
    Text
}
/// <summary>A choice of an option or an item of a custom step.</summary>
public sealed class OptionChoice
{
    public int Index { get; set; }

    public string Label { get; set; } = "";

    public string? Details { get; set; }

    public string? ImageUrl { get; set; }
}
/// <summary>A setup step the handler adds, where an item is picked from a list.</summary>
public sealed class SetupCustomStep
{
    public int Index { get; set; }

    public string Title { get; set; } = "";

    /// <summary>The option the picked item is stored in.</summary>
    public string OptionKey { get; set; } = "";

    public bool Required { get; set; }

    public int? SelectedIndex { get; set; }

    /// <summary>Whether the item was picked automatically.</summary>
    public bool AutoSelected { get; set; }

    public List<OptionChoice> Items { get; set; } = new();
}
/// <summary>A check of whether the game can be played.</summary>
public sealed class SetupCheck
{
    public string Id { get; set; } = "";

    public CheckState State { get; set; }

    public string Title { get; set; } = "";

    public string? Detail { get; set; }

    /// <summary>The label of the action that fixes the problem, if there is one.</summary>
    public string? ActionLabel { get; set; }

    public string? HelpUrl { get; set; }
}
/// <summary>The outcome of a check.</summary>
public enum CheckState
{
    Ok,
    Info,
    Running,
    Warning,
    Error
}
/// <summary>The steps of the setup and where the user is.</summary>
public sealed class SetupFlow
{
    public List<SetupStep> Steps { get; set; } = new();

    /// <summary>The index of the current step in <see cref="Steps"/>.</summary>
    public int Current { get; set; }

    public bool CanGoBack { get; set; }

    public bool CanGoNext { get; set; }

    public bool CanPlay { get; set; }
}
/// <summary>A step of the setup.</summary>
public sealed class SetupStep
{
    public SetupStepKind Kind { get; set; }

    /// <summary>The index of the custom step, for custom steps.</summary>
    public int? CustomStepIndex { get; set; }

    public string Title { get; set; } = "";
}
/// <summary>The kind of a setup step.</summary>
public enum SetupStepKind
{
    Players,
    Options,
    Custom
}
/// <summary>What the user should do next.</summary>
public sealed class SetupHint
{
    public string Code { get; set; } = "";

    public string Text { get; set; } = "";

    /// <summary>The values inserted into the text.</summary>
    public List<string> Args { get; set; } = new();
}
/// <summary>How the setup compares with the loaded profile.</summary>
public sealed class ProfileMatch
{
    public bool Loaded { get; set; }

    public int? ProfileId { get; set; }

    /// <summary>The profile's players that have a device.</summary>
    public int Assigned { get; set; }

    public int Total { get; set; }

    public bool AutoPlay { get; set; }

    /// <summary>Whether the game's options changed since the profile was saved.</summary>
    public bool OptionsOutdated { get; set; }

    /// <summary>The player whose device is awaited, if any.</summary>
    public int? AwaitingPlayer { get; set; }

    public DeviceKind? AwaitingKind { get; set; }

    public bool Ready { get; set; }
}
/// <summary>A screen layout to apply.</summary>
public sealed class SetLayoutRequest
{
    public int ScreenIndex { get; set; }

    public ScreenLayout Layout { get; set; }
}
/// <summary>A device.</summary>
public sealed class DeviceRequest
{
    public string DeviceId { get; set; } = "";
}
/// <summary>A player.</summary>
public sealed class PlayerRequest
{
    public string PlayerId { get; set; } = "";
}
/// <summary>Puts a device in a slot of a screen.</summary>
public sealed class AssignToSlotRequest
{
    public string DeviceId { get; set; } = "";

    public int ScreenIndex { get; set; }

    public int SlotIndex { get; set; }
}
/// <summary>Puts a device at a point of a screen.</summary>
public sealed class AssignAtRequest
{
    public string DeviceId { get; set; } = "";

    public int ScreenIndex { get; set; }

    public int X { get; set; }

    public int Y { get; set; }
}
/// <summary>Adds a device to a player as a guest.</summary>
public sealed class AddGuestRequest
{
    public string PlayerId { get; set; } = "";

    public string DeviceId { get; set; } = "";
}
/// <summary>Grows or shrinks a player's area from one edge.</summary>
public sealed class ResizePlayerRequest
{
    public string PlayerId { get; set; } = "";

    public Edge Edge { get; set; }

    /// <summary>Resize steps, negative to shrink.</summary>
    public int Steps { get; set; }
}
/// <summary>An edge of an area.</summary>
public enum Edge
{
    N,
    E,
    S,
    W
}
/// <summary>Picks a choice of an option.</summary>
public sealed class SetOptionChoiceRequest
{
    public string Key { get; set; } = "";

    public int Index { get; set; }
}
/// <summary>Sets the text of an option.</summary>
public sealed class SetOptionTextRequest
{
    public string Key { get; set; } = "";

    public string? Text { get; set; }
}
/// <summary>Picks an item of a custom step.</summary>
public sealed class SelectStepItemRequest
{
    public int StepIndex { get; set; }

    public int ItemIndex { get; set; }
}
/// <summary>Sets a player's nickname or Steam id; an omitted one is left as it is.</summary>
public sealed class SetPlayerIdentityRequest
{
    public string PlayerId { get; set; } = "";

    public string? Nickname { get; set; }

    /// <summary>Empty or "-1" clears it.</summary>
    public string? SteamId { get; set; }
}
/// <summary>Sets a player's audio output.</summary>
public sealed class SetPlayerAudioRequest
{
    public string PlayerId { get; set; } = "";

    /// <summary>Empty for the default output.</summary>
    public string? AudioDeviceId { get; set; }
}
/// <summary>A check whose action to run.</summary>
public sealed class CheckActionRequest
{
    public string CheckId { get; set; } = "";
}
/// <summary>Turns a setting on or off.</summary>
public sealed class SetEnabledRequest
{
    public bool Enabled { get; set; }
}
