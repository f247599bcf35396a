using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Nucleus.Bridge.Contracts;
/// <summary>The launcher's settings, the players' identities and the game folders.</summary>
[BridgeService("settings")]
public interface ISettingsService
{
    /// <summary>The settings and how to show them.</summary>
    SettingsSchema GetSchema();

    /// <summary>Every setting's value, by key.</summary>
    Dictionary<string, string> GetValues();

    /// <summary>Saves settings; nothing is saved when any value is refused.</summary>
    List<ValidationError> SetValues(SetSettingsRequest request);

    PlayerIdentities GetPlayers();

    /// <summary>Saves the players' nicknames and Steam ids; nothing is saved when any is refused.</summary>
    List<ValidationError> SetPlayers(PlayerIdentities players);

    /// <summary>The folders searched for games.</summary>
    GameFolders GetGameFolders();

    GameFolders AddGameFolder(GameFolderRequest request);

    GameFolders RemoveGameFolder(GameFolderRequest request);

    /// <summary>Waits for a gamepad button combination and returns it encoded.</summary>
    Task<string> CaptureGamepadCombo(CaptureComboRequest request, CancellationToken cancellationToken);
}
/// <summary>A value to offer and its label.</summary>
public sealed class SettingChoice
{
    public string Value { get; set; } = "";

    public string Label { get; set; } = "";
}
/// <summary>A value that was refused.</summary>
public sealed class ValidationError
{
    /// <summary>The setting key or field that was refused.</summary>
    public string Field { get; set; } = "";

    /// <summary>The position of the item in its list, for list fields.</summary>
    public int? Index { get; set; }

    public string Message { get; set; } = "";
}
/// <summary>The settings, section by section.</summary>
public sealed class SettingsSchema
{
    public List<SettingsSection> Sections { get; set; } = new();

    /// <summary>The gamepad buttons, valued in the combo encoding.</summary>
    public List<SettingChoice> GamepadButtons { get; set; } = new();
}
/// <summary>A section of the settings.</summary>
public sealed class SettingsSection
{
    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    public string? Description { get; set; }

    public List<SettingField> Fields { get; set; } = new();
}
/// <summary>A setting and how to edit it.</summary>
public sealed class SettingField
{
    public string Key { get; set; } = "";

    public string Label { get; set; } = "";

    public string? Description { get; set; }

    public SettingType Type { get; set; }

    public List<SettingChoice> Choices { get; set; } = new();

    public double? Min { get; set; }

    public double? Max { get; set; }

    public int? Step { get; set; }

    public string? Unit { get; set; }

    public string Default { get; set; } = "";

    public bool RequiresRestart { get; set; }

    /// <summary>The question to ask before some values are saved, if any.</summary>
    public SettingConfirmation? Confirm { get; set; }

    public int? MaxLength { get; set; }

    /// <summary>The number of buttons in a gamepad combination.</summary>
    public int? ComboButtons { get; set; }

    public SettingCondition? VisibleWhen { get; set; }

    public SettingCondition? EnabledWhen { get; set; }
}
/// <summary>How a setting is edited.</summary>
public enum SettingType
{
    Boolean,
    Integer,
    Password,
    Choice,
    Hotkey,
    Gamepad
}
/// <summary>Holds when another setting has one of the values.</summary>
public sealed class SettingCondition
{
    public string Key { get; set; } = "";

    public List<string> Values { get; set; } = new();
}
/// <summary>A question to ask before a setting takes one of the values.</summary>
public sealed class SettingConfirmation
{
    public List<string> Values { get; set; } = new();

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    public string ConfirmLabel { get; set; } = "";
}
/// <summary>Settings to save, by key.</summary>
public sealed class SetSettingsRequest
{
    public Dictionary<string, string>? Values { get; set; }
}
/// <summary>Raised when settings are saved.</summary>
[BridgeEvent("settings.changed", Invalidates = ["settings.getValues", "settings.getSchema", "settings.getPlayers", "settings.getGameFolders"])]
public sealed class SettingsChanged
{
    /// <summary>The setting keys saved, or "players" or "gameFolders".</summary>
    public List<string> Keys { get; set; } = new();
}
/// <summary>The players' nicknames and Steam ids.</summary>
public sealed class PlayerIdentities
{
    public List<PlayerIdentity> Players { get; set; }

    /// <summary>Nicknames used before, offered for reuse.</summary>
    public List<string> NicknameHistory { get; set; } = new();
}
/// <summary>A player's nickname and Steam id.</summary>
public sealed class PlayerIdentity
{
    /// <summary>1-based.</summary>
    public int Number { get; set; }

    /// <summary>Empty for the default.</summary>
    public string Nickname { get; set; } = "";

    /// <summary>Empty for the default.</summary>
    public string SteamId { get; set; } = "";
}
/// <summary>The folders searched for games.</summary>
public sealed class GameFolders
{
    /// <summary>Whether the folders are searched automatically.</summary>
    public bool? AutoSearch { get; set; }

    public List<GameFolder> Folders { get; set; } = new();
}
/// <summary>A folder searched for games.</summary>
public sealed class GameFolder
{
    public string Path { get; set; } = "";

    public bool Exists { get; set; }
}
/// <summary>A game folder.</summary>
public sealed class GameFolderRequest
{
    public string Path { get; set; } = "";
}
/// <summary>A gamepad combination to capture.</summary>
public sealed class CaptureComboRequest
{
    /// <summary>1 or 2; 2 when omitted.</summary>
    public int? Buttons { get; set; }
}
