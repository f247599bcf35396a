namespace Nucleus.Bridge.Contracts;
/// <summary>Raised when the setup of the open game changes, with the setup as it stands now.</summary>
[BridgeEvent("setup.changed", Invalidates = ["setup.get"])]
public sealed class SetupChanged
{
    public SetupSnapshot Snapshot { get; set; } = new();
}
/// <summary>Raised when the saved profiles of the open game change.</summary>
[BridgeEvent("profiles.changed", Invalidates = ["profiles.list", "profiles.getSettings"])]
public sealed class ProfilesChanged
{
    public string GameId { get; set; } = "";
}
