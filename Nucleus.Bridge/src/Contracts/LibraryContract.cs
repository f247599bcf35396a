using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Nucleus.Bridge.Contracts;
/// <summary>The games in the library, their menus and the searches that add them.</summary>
[BridgeService("library")]
public interface ILibraryService
{
    /// <summary>Every game in the library.</summary>
    List<GameSummary> List();

    /// <summary>One game with its details.</summary>
    GameDetails Get(GameRequest request);

    void SetFavorite(SetFavoriteRequest request);

    /// <summary>The context menu of a game.</summary>
    GameMenu GetMenu(GameRequest request);

    /// <summary>Runs an item of a game's menu.</summary>
    Task RunMenuAction(RunMenuActionRequest request);

    /// <summary>Adds a game by its executable; asks for a handler when several fit.</summary>
    Task<AddGameResult> AddGame(AddGameRequest request);

    void SetExecutable(SetExecutableRequest request);

    /// <summary>Takes a game out of the library.</summary>
    void Remove(GameRequest request);

    /// <summary>Games installed by the stores on this machine.</summary>
    Task<List<InstalledGame>> ScanInstalledGames();

    /// <summary>The path of an executable in a folder, or null when there is none.</summary>
    Task<string?> FindExecutable(FindExecutableRequest request);

    /// <summary>Searches the game folders for games the handlers know.</summary>
    Task<FolderSearchResult> SearchGames(SearchGamesRequest request, CancellationToken cancellationToken);

    /// <summary>Downloads the hub artwork of one game or of all.</summary>
    Task DownloadArtwork(DownloadArtworkRequest request, CancellationToken cancellationToken);

    /// <summary>Reloads the handlers and the library.</summary>
    Task Reload();

    LibraryPreferences GetPreferences();

    void SetPreferences(LibraryPreferences preferences);
}
/// <summary>A game.</summary>
public sealed class GameRequest
{
    public string GameId { get; set; } = "";
}
/// <summary>A game as the library lists it.</summary>
public sealed class GameSummary
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>The hub id of the game's handler, if it came from the hub.</summary>
    public string? HandlerId { get; set; }

    public int? HandlerVersion { get; set; }

    public int MaxPlayers { get; set; }

    public GameInputs Inputs { get; set; } = new();

    public bool Favorite { get; set; }

    /// <summary>Whether a newer handler is on the hub.</summary>
    public bool UpdateAvailable { get; set; }

    public int? LatestHandlerVersion { get; set; }

    public string? HeroUrl { get; set; }

    public string? IconUrl { get; set; }

    public string? CoverUrl { get; set; }

    public long PlaytimeSeconds { get; set; }

    public DateTime? LastPlayedAt { get; set; }

    /// <summary>Whether the game has not been played yet.</summary>
    public bool FirstLaunch { get; set; }

    public bool ExecutableFound { get; set; }
}
/// <summary>The input devices a game supports.</summary>
public sealed class GameInputs
{
    public bool XInput { get; set; }

    public bool DInput { get; set; }

    public bool Keyboard { get; set; }

    public bool MultipleKeyboards { get; set; }
}
/// <summary>A game with everything its page shows.</summary>
public sealed class GameDetails
{
    public GameSummary Summary { get; set; } = new();

    /// <summary>The handler's notes, if any.</summary>
    public string? Notes { get; set; }

    public List<string> ScreenshotUrls { get; set; } = new();

    public string ExecutablePath { get; set; } = "";

    /// <summary>"x64", "x86" or "unknown".</summary>
    public string Architecture { get; set; } = "";

    public string HandlerFile { get; set; } = "";

    public string? Maintainer { get; set; }

    public string? SteamId { get; set; }

    public string ContentFolder { get; set; } = "";

    public bool ProfilesEnabled { get; set; }

    public int ProfileCount { get; set; }

    /// <summary>Whether the game has options or custom setup steps.</summary>
    public bool HasOptions { get; set; }

    /// <summary>Whether the notes are shown before the first launch.</summary>
    public bool ShowNotesFirst { get; set; }
}
/// <summary>Marks or unmarks a game as a favorite.</summary>
public sealed class SetFavoriteRequest
{
    public string GameId { get; set; } = "";

    public bool Favorite { get; set; }
}
/// <summary>The context menu of a game.</summary>
public sealed class GameMenu
{
    public string GameId { get; set; } = "";

    public List<GameMenuItem> Items { get; set; } = new();
}
/// <summary>An item of a game's menu.</summary>
public sealed class GameMenuItem
{
    /// <summary>The action id, optionally followed by ':' and its target.</summary>
    public string Id { get; set; } = "";

    public GameMenuItemKind Kind { get; set; }

    /// <summary>None for separators.</summary>
    public string? Label { get; set; }

    public string? Description { get; set; }

    /// <summary>The state of a toggle; none for other kinds.</summary>
    public bool? Checked { get; set; }

    /// <summary>Whether the action destroys something.</summary>
    public bool Danger { get; set; }

    /// <summary>The question to ask before running the action, if any.</summary>
    public string? Confirm { get; set; }

    /// <summary>Set when the interface handles the item itself.</summary>
    public GameMenuClientAction? ClientAction { get; set; }

    /// <summary>The file types to offer, for items that pick a file.</summary>
    public List<FileFilter>? FileFilters { get; set; }

    /// <summary>The values of a choice item.</summary>
    public List<string>? Choices { get; set; }

    /// <summary>The labels of <see cref="Choices"/>, in the same order.</summary>
    public List<string>? ChoiceLabels { get; set; }

    /// <summary>The current value of a choice item.</summary>
    public string? Value { get; set; }

    public List<GameMenuItem> Children { get; set; } = new();
}
/// <summary>What a menu item is.</summary>
public enum GameMenuItemKind
{
    Action,
    Toggle,
    Submenu,
    Choice,
    Separator
}
/// <summary>Menu items the interface handles without calling the host.</summary>
public enum GameMenuClientAction
{
    ViewText,
    ShowDetails,
    ChangeIcon
}
/// <summary>A file type offered by a file picker.</summary>
public sealed class FileFilter
{
    public string Name { get; set; } = "";

    /// <summary>Extensions without the leading dot.</summary>
    public List<string> Extensions { get; set; } = new();
}
/// <summary>Runs a game menu item.</summary>
public sealed class RunMenuActionRequest
{
    public string GameId { get; set; } = "";

    public string ItemId { get; set; } = "";

    /// <summary>The chosen value or file, for items that take one.</summary>
    public string? Value { get; set; }
}
/// <summary>Adds a game by its executable.</summary>
public sealed class AddGameRequest
{
    public string ExecutablePath { get; set; } = "";

    /// <summary>The handler picked among several candidates, if the user was asked.</summary>
    public string? HandlerGameId { get; set; }
}
/// <summary>Either the game added or the handlers to choose from.</summary>
public sealed class AddGameResult
{
    public GameSummary? Game { get; set; }

    public List<HandlerCandidate>? Candidates { get; set; }
}
/// <summary>A handler that fits an executable.</summary>
public sealed class HandlerCandidate
{
    public string GameId { get; set; } = "";

    public string Name { get; set; } = "";
}
/// <summary>Points a game at another executable.</summary>
public sealed class SetExecutableRequest
{
    public string GameId { get; set; } = "";

    public string ExecutablePath { get; set; } = "";
}
/// <summary>A game a store installed.</summary>
public sealed class InstalledGame
{
    public GameStore Store { get; set; }

    public string StoreId { get; set; } = "";

    public string Name { get; set; } = "";

    public string InstallFolder { get; set; } = "";
}
/// <summary>A game store.</summary>
public enum GameStore
{
    Steam,
    Epic
}
/// <summary>An executable to look for in a folder.</summary>
public sealed class FindExecutableRequest
{
    public string Folder { get; set; } = "";

    public string ExecutableName { get; set; } = "";
}
/// <summary>Starts a folder search.</summary>
public sealed class SearchGamesRequest
{
    /// <summary>The caller's id for the search, repeated in its progress events.</summary>
    public string SearchId { get; set; } = "";

    /// <summary>The one game to look for; empty for every handler.</summary>
    public string? GameId { get; set; }
}
/// <summary>The games a folder search found.</summary>
public sealed class FolderSearchResult
{
    public List<FolderSearchCandidate> Candidates { get; set; } = new();

    public int FoldersSearched { get; set; }
}
/// <summary>A game found by a folder search.</summary>
public sealed class FolderSearchCandidate
{
    public string GameId { get; set; } = "";

    public string GameName { get; set; } = "";

    public string HandlerFile { get; set; } = "";

    public string ExecutablePath { get; set; } = "";

    public string InstallFolder { get; set; } = "";

    public bool InLibrary { get; set; }
}
/// <summary>Progress of a folder search.</summary>
[BridgeEvent("library.searchProgress")]
public sealed class FolderSearchProgress
{
    public string SearchId { get; set; } = "";

    /// <summary>0 to 99 while searching, 100 when done.</summary>
    public int Percent { get; set; }

    /// <summary>The folder being searched; none in the final event.</summary>
    public string? CurrentFolder { get; set; }

    public int Found { get; set; }
}
/// <summary>The artwork to download.</summary>
public sealed class DownloadArtworkRequest
{
    /// <summary>The game; empty for every game from the hub.</summary>
    public string? GameId { get; set; }
}
/// <summary>Progress of an artwork download.</summary>
[BridgeEvent("library.artworkProgress")]
public sealed class ArtworkProgress
{
    public string GameId { get; set; } = "";

    public int Done { get; set; }

    public int Total { get; set; }
}
/// <summary>How the library is sorted and filtered.</summary>
public sealed class LibraryPreferences
{
    public LibrarySort Sort { get; set; }

    public bool FavoritesOnly { get; set; }

    public bool FilterGamepads { get; set; }

    public bool FilterKeyboard { get; set; }

    public bool FilterMultipleKeyboards { get; set; }
}
/// <summary>The order of the library.</summary>
public enum LibrarySort
{
    Name,
    Descending,
    MaxPlayers,
    Playtime,
    LastPlayed
}
/// <summary>Raised when games are added to, changed in or removed from the library.</summary>
[BridgeEvent("library.changed", Invalidates = ["library.list", "library.get", "library.getMenu"])]
public sealed class LibraryChanged
{
    /// <summary>The games that changed; empty means all.</summary>
    public List<string> GameIds { get; set; } = new();
}
/// <summary>The error data when no handler accepts an executable in its context.</summary>
[BridgeErrorData]
public sealed class ExecutableContextMismatch
{
    /// <summary>The executable's file name.</summary>
    public string Executable { get; set; } = "";

    public string GameId { get; set; } = "";

    /// <summary>Files the first handler needs beside the executable but did not find.</summary>
    public List<string> Missing { get; set; } = new();

    /// <summary>Files beside the executable that the first handler excludes.</summary>
    public List<string> Excluded { get; set; } = new();

    /// <summary>Every handler that refused the executable.</summary>
    public List<RejectedHandler> Handlers { get; set; } = new();
}
/// <summary>A handler that refused an executable.</summary>
public sealed class RejectedHandler
{
    public string GameId { get; set; } = "";

    public string Name { get; set; } = "";

    public string File { get; set; } = "";

    public List<string> Missing { get; set; } = new();

    public List<string> Excluded { get; set; } = new();
}
