/*
 * Reads a game's menu state from disk and settings into a GameMenuContext, then carries out one
 * menu item at a time against that game. RunAsync rebuilds the context and the menu through
 * GameMenuBuilder on every call, rejects any id the freshly built menu does not contain, and then
 * dispatches on the parsed action. Deletions refuse while a session is running. Every
 * state-changing action except remove reports the game through core.Notifier.GamesChanged. The
 * setup toggles share AfterSetupToggle, which also refreshes the open profile when it belongs to
 * the same game. Recycle-bin answers are probed once per drive root through a single RecycleBins
 * instance per context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge;
using Nucleus.Bridge.Contracts;
using Nucleus.Coop.Services.Handlers;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop;
using Nucleus.Gaming.Localization;

namespace Nucleus.Coop.Services.Library
{
    /// <summary>
    /// The game card's menu actions: opening and deleting the game's folders, toggling its setup options,
    /// changing its icon and Steam language, and removing it.
    /// </summary>
    public sealed class GameMenuActions
    {
        /// <summary>
        /// Supplies the Notifier, Icons, HubStatus and Updates services that the actions below use.
        /// </summary>
        private readonly NucleusCore core;
        /// <summary>
        /// Called with the game id by the "remove" action; this class does not remove the game
        /// itself, and that action sends no notification of its own.
        /// </summary>
        private readonly Action<string> removeGame;

        public GameMenuActions(NucleusCore core, Action<string> removeGame)
        {
            this.core = core;
            this.removeGame = removeGame;
        }

        /// <summary>The folder that holds a game's per-player file backups.</summary>
        public static string BackupRoot(string gameId) =>
            Path.Combine(Globals.UserEnvironmentRoot, "NucleusCoop", "_Game Files Backup_", gameId);

        /// <summary>
        /// Reads everything the menu depends on for a game: its folders with their recycle-bin answers and its setup flags.
        /// </summary>
        public static GameMenuContext CreateContext(UserGameInfo entry)
        {
            // Handler-level values come from game, while the setup flags come from game.MetaInfo,
            // which the toggles in RunAsync change in place.
            var game = entry.Game;
            // Config/save paths authored with a documents prefix are re-rooted into Documents.
            var paths = ResolveSavePaths(game.UserProfileConfigPath, game.UserProfileSavePath,
                game.DocumentsConfigPath, game.DocumentsSavePath);
            var meta = game.MetaInfo;
            // Existence is checked once, at context creation, so a folder created or deleted later
            // only shows up in the next context.
            var contentFolder = Path.Combine(GameManager.Instance.GetAppContentPath(), game.GUID);
            // Folders keeps only folders that exist on disk, so each folder list holds rows that
            // can really be opened. For a backup path such as "X:\Backup\P1\", the trailing
            // backslash is trimmed and the last segment "P1" becomes the nickname, while empty
            // segments are dropped.
            var context = new GameMenuContext
            {
                GameId = game.GUID,
                GameName = game.GameName ?? game.GUID,
                HasNotes = !string.IsNullOrEmpty(game.Description),
                ContentFolder = contentFolder,
                ContentFolderExists = Directory.Exists(contentFolder),
                UserConfigFolders = Folders(SafeList(() => game.Profiles_ConfigPath), paths.UserConfig, false),
                UserSaveFolders = Folders(SafeList(() => game.Profiles_SavePath), paths.UserSave, false),
                DocumentsConfigFolders = Folders(SafeList(() => game.Profiles_Documents_ConfigPath), paths.DocumentsConfig, true),
                DocumentsSaveFolders = Folders(SafeList(() => game.Profiles_Documents_SavePath), paths.DocumentsSave, true),
                BackupNicknames = SafeList(() => game.Players_BackupPath)
                    .Select(p => Path.GetFileName(p.TrimEnd('\\'))).Where(n => n.Length > 0).ToList(),
                Inputs = GameDtoFactory.Flags(game),
                UseDevReorder = game.UseDevReorder,
                CreateSingleDeviceFile = game.CreateSingleDeviceFile,
                PlayersPerInstance = game.PlayersPerInstance,
                KeepSymLinkOnExit = game.KeepSymLinkOnExit,
                SteamId = game.SteamID,
                UseGoldberg = game.UseGoldberg,
                UseGoldbergNoOGSteamDlls = game.UseGoldbergNoOGSteamDlls,
                NeedsSteamEmulation = game.NeedsSteamEmulation,
                UseApiIndex = meta.UseApiIndex,
                UseApiIndexForGuests = meta.UseApiIndexForGuests,
                ProfileAssignGamepadByButtonPress = meta.ProfileAssignGamepadByButonPress,
                KeepSymLink = meta.KeepSymLink,
                DisableProfiles = meta.DisableProfiles,
                CheckUpdate = meta.CheckUpdate,
                SteamLanguage = meta.SteamLanguage ?? GameMenuBuilder.AppSettingLanguage,
                ProfilesDisabledGlobally = Gaming.App.Settings.App_Misc.DisableGameProfiles,
                CoverExists = File.Exists(GameAssetFiles.CoverPath(game.GUID)),
                ScreenshotsExist = Directory.Exists(GameAssetFiles.ScreenshotsFolder(game.GUID))
            };
            // Sharing one cache across all folders means that, for example, four folders on drive
            // C: cause a single probe of "C:\".
            var recycle = new RecycleBins();
            // When the content folder is missing, ContentFolderRecycleBin keeps its default of
            // true.
            if (context.ContentFolderExists) context.ContentFolderRecycleBin = recycle.Has(contentFolder);
            // Only the folders that Folders found on disk get a probe, because the lists hold
            // nothing else.
            foreach (var target in context.UserConfigFolders.Concat(context.UserSaveFolders)
                         .Concat(context.DocumentsConfigFolders).Concat(context.DocumentsSaveFolders))
                target.RecycleBin = recycle.Has(target.Path);
            // The backup rows share the single answer for BackupRoot, not one answer per nickname.
            if (context.BackupNicknames.Count > 0) context.BackupsRecycleBin = recycle.Has(BackupRoot(game.GUID));
            return context;
        }

        /// <summary>Run one menu action: pane rows, toggles, setup rows and Remove.</summary>
        public async Task RunAsync(UserGameInfo entry, string itemId, string value)
        {
            var game = entry.Game;
            var meta = game.MetaInfo;
            var gameId = game.GUID;
            // Rebuilding from the current disk state means an id taken from a stale menu, such as
            // a folder deleted since the menu opened, fails the check below.
            var context = CreateContext(entry);
            // Contains searches the child items recursively, so ids nested in submenus are
            // accepted.
            if (!Contains(GameMenuBuilder.Build(context).Items, itemId))
                throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                    I18n.T("host.library.errors.itemUnavailable"), new { reason = "itemUnavailable", item = itemId });
            // For folder rows the target is the folder's full path. For backup rows it is the
            // player's nickname under BackupRoot.
            var (action, target) = GameMenuBuilder.ParseId(itemId);
            switch (action)
            {
                // These items only show information, so the host has nothing to do.
                case "notes":
                case "details":
                    return;                  // the screen itself is the action.
                case "openHandler":
                    // A null JsFileName makes the combined path the scripts folder itself, which
                    // File.Exists rejects, so the result is the handlerFileMissing error.
                    OpenInTextEditor(Path.Combine(GameManager.Instance.GetJsScriptsPath(), game.JsFileName ?? ""));
                    return;
                case "openExeFolder":
                    // An empty ExePath and a deleted folder both end in the same exeFolderMissing
                    // error.
                    var exeFolder = string.IsNullOrEmpty(entry.ExePath) ? null : Path.GetDirectoryName(entry.ExePath);
                    if (exeFolder == null || !Directory.Exists(exeFolder))
                        throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                            I18n.T("host.library.errors.exeFolderMissing"));
                    OpenFolder(exeFolder);
                    return;
                case "openContentFolder":
                    OpenFolder(context.ContentFolder);
                    return;
                case "deleteContentFolder":
                    RefuseDuringSession();
                    // The delete mode comes from the per-item setting, whereas the folder and
                    // backup rows below always use the recycle bin.
                    var cleaned = await CleanGameContent.CleanContentFolderAsync(
                        game, unattended: false,
                        deleteToRecycleBin: UserDataDeletion.ForMenuItem("deleteContentFolder") == DeleteMode.RecycleBin);
                    // The notification goes out before the result is checked, so the UI refreshes
                    // even when locked files leave the folder partly cleaned.
                    core.Notifier.GamesChanged(new[] { gameId });
                    if (!cleaned)
                        throw new BridgeException(BridgeErrorKind.ActionFailed,
                            I18n.T("host.library.errors.contentFilesLocked"),
                            new { reason = "filesLocked", path = game.Content_Folder });
                    return;
                case "openDocumentsSave": case "openDocumentsConfig": case "openUserConfig": case "openUserSave":
                    // For these rows the target parsed from the id is already the folder's full
                    // path.
                    OpenFolder(target);
                    return;
                case "deleteDocumentsSave": case "deleteUserSave": case "deleteUserConfig": case "deleteDocumentsConfig":
                    // Each delete first refuses during a running session, then deletes to the
                    // recycle bin, then notifies.
                    RefuseDuringSession();
                    await DeleteFolderAsync(target);
                    core.Notifier.GamesChanged(new[] { gameId });
                    return;
                case "openBackup":
                    // The target is the player's nickname, resolved under this game's BackupRoot.
                    OpenFolder(Path.Combine(BackupRoot(gameId), target));
                    return;
                case "deleteBackup":
                    RefuseDuringSession();
                    await DeleteFolderAsync(Path.Combine(BackupRoot(gameId), target));
                    core.Notifier.GamesChanged(new[] { gameId });
                    return;
                case "useApiIndex":
                    // Turning this on clears the button-press assignment, while turning it off
                    // leaves both flags off.
                    meta.UseApiIndex = !meta.UseApiIndex;
                    if (meta.UseApiIndex) meta.ProfileAssignGamepadByButonPress = false;   // mutually exclusive setup rows
                    // The XInput index on the open profile follows UseApiIndex, so both of these
                    // toggles ask for it to be updated.
                    AfterSetupToggle(gameId, meta, updateXinputIndex: true);
                    return;
                case "useGamepadButtonPress":
                    meta.ProfileAssignGamepadByButonPress = !meta.ProfileAssignGamepadByButonPress;
                    if (meta.ProfileAssignGamepadByButonPress) meta.UseApiIndex = false;
                    AfterSetupToggle(gameId, meta, updateXinputIndex: true);
                    return;
                case "useApiIndexForGuests":
                    meta.UseApiIndexForGuests = !meta.UseApiIndexForGuests;
                    AfterSetupToggle(gameId, meta, updateXinputIndex: false);
                    return;
                case "keepInstancesFolder":
                    meta.KeepSymLink = !meta.KeepSymLink;
                    // This toggle only notifies and does not invalidate the open game's setup.
                    core.Notifier.GamesChanged(new[] { gameId });
                    return;
                case "disableProfiles":
                    meta.DisableProfiles = !meta.DisableProfiles;
                    AfterSetupToggle(gameId, meta, updateXinputIndex: false);
                    return;
                case "disableHandlerUpdate":
                    await ToggleHandlerUpdateAsync(game);
                    return;
                case "changeIcon":
                    // value carries the chosen file path, which ChangeIcon validates.
                    ChangeIcon(entry, value);
                    return;
                case "openCoverFolder":
                    // Explorer opens with the cover file selected, and the call throws when no
                    // cover exists.
                    SelectInExplorer(GameAssetFiles.CoverPath(gameId));
                    return;
                case "openScreenshotsFolder":
                    OpenFolder(GameAssetFiles.ScreenshotsFolder(gameId));
                    return;
                case "steamLanguage":
                    // Only a value from GameMenuBuilder.SteamLanguages is stored, and null is
                    // rejected before the lookup.
                    if (value == null || !GameMenuBuilder.SteamLanguages.Contains(value))
                        throw new BridgeException(BridgeErrorKind.InvalidParams,
                            I18n.T("host.library.errors.invalidSteamLanguage"), new { reason = "invalidValue" });
                    meta.SteamLanguage = value;
                    core.Notifier.GamesChanged(new[] { gameId });
                    return;
                case "remove":
                    removeGame(gameId);
                    return;
                // This is reached by an id that the built menu contains but no case here handles;
                // this message is not localized.
                default:
                    throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                        "Unknown menu item '" + itemId + "'.",
                        new { reason = "itemUnavailable", item = itemId });
            }
        }

        /// <summary>The file types accepted as an icon.</summary>
        private static readonly string[] IconExtensions =
        {
            ".png", ".jpg", ".jpeg", ".jfif", ".gif", ".bmp", ".tif", ".tiff", ".ico", ".exe"
        };

        // ========================================================================================= helpers

        internal static void OpenInTextEditor(string path)
        {
            // The existence check comes first so that a missing handler becomes a bridge error
            // rather than a process-start failure.
            if (!File.Exists(path))
                throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                    I18n.T("host.library.errors.handlerFileMissing"), new { fileNotFound = path });
            var editor = Gaming.App.Settings.App_Misc.TextEditorPath;
            try
            {
                // A configured editor is used only when it is set, is not "Default" and exists;
                // otherwise Notepad++ is tried. If either start throws, Notepad is used, and a
                // failure there propagates.
                if (!string.IsNullOrEmpty(editor) && editor != "Default" && File.Exists(editor))
                    Process.Start(editor, "\"" + path + "\"");
                else
                    Process.Start("notepad++.exe", "\"" + path + "\"");
            }
            catch
            {
                Process.Start("notepad.exe", "\"" + path + "\"");
            }
        }

        internal static void OpenFolder(string folder)
        {
            // A missing folder becomes a bridge error instead of Explorer opening some default
            // location.
            if (!Directory.Exists(folder))
                throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                    I18n.T("host.library.errors.folderGone"), new { fileNotFound = folder });
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }

        internal static void SelectInExplorer(string file)
        {
            if (!File.Exists(file))
                throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                    I18n.T("host.library.errors.fileGone"), new { fileNotFound = file });
            // The "/select," argument opens the containing folder with the file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
        }

        /// <summary>Each recycle-bin root is queried once per menu open - the probe is per volume, not per folder.</summary>
        internal sealed class RecycleBins
        {
            /// <summary>
            /// Tests can inject the query; otherwise FileUtil.HasRecycleBin answers.
            /// </summary>
            private readonly Func<string, bool> query;
            /// <summary>
            /// Keys ignore case, so "c:\" and "C:\" share one cached answer.
            /// </summary>
            private readonly Dictionary<string, bool> byRoot = new Dictionary<string, bool>(
                StringComparer.OrdinalIgnoreCase);
            public RecycleBins(Func<string, bool> query = null) { this.query = query ?? FileUtil.HasRecycleBin; }

            public bool Has(string path)
            {
                string root;
                // A path that cannot be resolved answers false without a cache entry. GetFullPath
                // resolves relative paths against the current directory.
                try { root = Path.GetPathRoot(Path.GetFullPath(path)) ?? ""; }
                catch { return false; }
                // An empty root answers false without a query, and every computed answer is cached
                // for the rest of this instance's life.
                if (!byRoot.TryGetValue(root, out var has)) { has = root.Length > 0 && query(root); byRoot[root] = has; }
                return has;
            }
        }

        /// <summary>Config/save paths with documents-prefixed ones re-rooted into Documents.</summary>
        internal sealed class SavePaths
        {
            /// <summary>
            /// A null value means the path does not exist in this category, which makes Folders
            /// return no rows for it.
            /// </summary>
            public string UserConfig { get; set; }
            public string UserSave { get; set; }
            public string DocumentsConfig { get; set; }
            public string DocumentsSave { get; set; }
        }

        /// <summary>
        /// Example: a userConfig of "Documents\Games\X" becomes a DocumentsConfig of "Games\X" with
        /// UserConfig set to null. This overwrites any explicit documentsConfig, and only the
        /// backslash form of the prefix matches.
        /// </summary>
        internal static SavePaths ResolveSavePaths(string userConfig, string userSave,
                                                   string documentsConfig, string documentsSave)
        {
            var paths = new SavePaths { UserConfig = userConfig, UserSave = userSave,
                DocumentsConfig = documentsConfig, DocumentsSave = documentsSave };
            const string DocPrefix = @"documents\";
            // The null-conditional Length test skips both null and empty paths.
            if (userConfig?.Length > 0 && userConfig.StartsWith(DocPrefix, StringComparison.OrdinalIgnoreCase))
            { paths.DocumentsConfig = userConfig.Substring(DocPrefix.Length); paths.UserConfig = null; }
            if (userSave?.Length > 0 && userSave.StartsWith(DocPrefix, StringComparison.OrdinalIgnoreCase))
            { paths.DocumentsSave = userSave.Substring(DocPrefix.Length); paths.UserSave = null; }
            return paths;
        }

        /// <summary>
        /// The search is depth-first, uses exact ordinal id comparison, and stops at the first
        /// match.
        /// </summary>
        private static bool Contains(IEnumerable<GameMenuItem> items, string id) =>
            items.Any(i => string.Equals(i.Id, id, StringComparison.Ordinal) || Contains(i.Children, id));

        private static void RefuseDuringSession()
        {
            // SessionRunning is process-wide static state, so a session of any game blocks deletes
            // for all games.
            if (NucleusCore.SessionRunning)
                throw new BridgeException(BridgeErrorKind.ActionFailed,
                    I18n.T("host.library.errors.sessionRunning"), new { reason = "sessionRunning" });
        }

        private static async Task DeleteFolderAsync(string folder)
        {
            // Only IO and access errors are turned into deleteFailed; any other exception
            // propagates unchanged.
            try { await UserDataDeletion.DeleteAsync(folder, DeleteMode.RecycleBin); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new BridgeException(BridgeErrorKind.ActionFailed,
                    I18n.T("host.library.errors.deleteFailed", new { path = folder, error = ex.Message }),
                    new { reason = "deleteFailed", path = folder });
            }
        }

        /// <summary>Reads a path list; empty when it is null or cannot be read.</summary>
        private static List<string> SafeList(Func<List<string>> read) { try { return read() ?? new List<string>(); } catch { return new List<string>(); } }

        /// <summary>The existing folders under the roots; equal labels get their path appended.</summary>
        private static List<MenuFolderTarget> Folders(List<string> roots, string suffix, bool documents)
        {
            var targets = new List<MenuFolderTarget>();
            // An empty suffix means the game has no such path, so no rows are returned even when
            // profile roots exist; this avoids offering the profile root itself.
            if (string.IsNullOrEmpty(suffix)) return targets;
            // Roots that differ only in case produce a single row.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Any failure for one root skips only that root; the others are still listed.
                try
                {
                    // Trimming the trailing backslash makes GetFileName and GetParent see the last
                    // folder name instead of an empty one.
                    var parent = root.TrimEnd('\\');
                    var path = Path.Combine(parent, suffix);
                    if (!Directory.Exists(path)) continue;
                    string label;
                    if (documents)
                    {
                        // Documents roots are labelled by their parent. For example,
                        // "D:\NucleusCoop\P1\Docs\" gives the name "P1", and because P1's parent
                        // is "NucleusCoop" the localized nucleusFolder label is used.
                        var folder = Directory.GetParent(parent);
                        // When the root has no parent, the whole trimmed root serves as the name.
                        var name = folder?.Name ?? parent;
                        label = folder != null && folder.Parent?.Name == "NucleusCoop"
                            ? I18n.T("host.library.gameMenu.nucleusFolder", new { name }) : name;
                    }
                    else
                    {
                        // Other roots are labelled by their own name. For example,
                        // "D:\NucleusCoop\P1\" is labelled "P1", and because its parent is
                        // NucleusCoop it takes the nucleusFolder form.
                        var folder = Path.GetFileName(parent);
                        label = Directory.GetParent(parent)?.Name == "NucleusCoop"
                            ? I18n.T("host.library.gameMenu.nucleusFolder", new { name = folder }) : folder;
                    }
                    targets.Add(new MenuFolderTarget { Label = label, Path = path });
                }
                catch { }
            }
            // Labels are compared case-sensitively. Two rows labelled "P1" become "P1 (path one)"
            // and "P1 (path two)", while a unique label is left unchanged.
            foreach (var group in targets.GroupBy(t => t.Label).Where(g => g.Count() > 1))
                foreach (var target in group) target.Label += " (" + target.Path + ")";
            return targets;
        }

        /// <summary>The setup rows' shared tail: notify, then refresh the open game's profile and setup.</summary>
        private void AfterSetupToggle(string gameId, GameMetaInfo meta, bool updateXinputIndex)
        {
            core.Notifier.GamesChanged(new[] { gameId });
            // The open profile is refreshed only when it belongs to this game; when no game is
            // open the comparison fails and only the notification is sent.
            if (string.Equals(Gaming.Coop.GameProfile.GameInfo?.GameGuid, gameId, StringComparison.OrdinalIgnoreCase))
            {
                // A failure here is logged rather than thrown, so the setup invalidation below
                // still runs.
                if (updateXinputIndex) { try { Gaming.Coop.GameProfile.UseXinputIndex = meta.UseApiIndex; } catch (Exception ex) { ServiceLog.Warn("GameProfile.UseXinputIndex could not be updated", ex); } }
                LibraryHooks.RaiseSetupInvalidated(gameId);
            }
        }

        /// <summary>Toggles the handler update check; turning it back on checks the handler in the background.</summary>
        private async Task ToggleHandlerUpdateAsync(Gaming.GenericGameInfo game)
        {
            var gameId = game.GUID;
            // Turning the check off also clears UpdateAvailable at once, so the update badge
            // disappears without any check.
            if (game.MetaInfo.CheckUpdate)
            {
                game.MetaInfo.CheckUpdate = false;
                game.UpdateAvailable = false;
                core.Notifier.GamesChanged(new[] { gameId });
                return;
            }
            // Turning the check on notifies first and then starts the check without waiting for
            // it, so RunAsync returns before the check finishes.
            game.MetaInfo.CheckUpdate = true;
            core.Notifier.GamesChanged(new[] { gameId });
            var targets = HandlerUpdateChecker.LibraryTargets(new[] { gameId });
            _ = Task.Run(async () =>
            {
                // The check is skipped while the hub is offline, and any error is logged instead
                // of reaching the caller.
                try { if (await core.HubStatus.EnsureOnlineAsync(CancellationToken.None).ConfigureAwait(false)) await core.Updates.CheckAsync(targets, throwWhenOffline: false, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { ServiceLog.Warn("update check of " + gameId + " failed", ex); }
            });
            // This keeps the method awaitable without waiting for the background check.
            await Task.CompletedTask;
        }

        /// <summary>Sets the game's icon to the chosen image or executable.</summary>
        private void ChangeIcon(UserGameInfo entry, string value)
        {
            // Whitespace is trimmed first and then surrounding quotes, so a value of  "C:\a.png"
            // becomes C:\a.png.
            var chosen = value?.Trim().Trim('"');
            if (string.IsNullOrEmpty(chosen))
                throw new BridgeException(BridgeErrorKind.InvalidParams,
                    "Pick an image or an executable first (dialogs.pickFile), then pass its path as the value.",
                    new { reason = "valueRequired" });
            // The extension is checked before existence, so an unsupported type is reported even
            // when the file is missing.
            if (!IconExtensions.Contains(Path.GetExtension(chosen), StringComparer.OrdinalIgnoreCase))
                throw new BridgeException(BridgeErrorKind.InvalidParams,
                    I18n.T("host.library.errors.unsupportedIcon"), new { reason = "unsupportedFile" });
            if (!File.Exists(chosen))
                throw new BridgeException(BridgeErrorKind.ItemUnavailable,
                    I18n.T("host.errors.fileNotFound"), new { fileNotFound = chosen });
            var game = entry.Game;
            game.MetaInfo.IconPath = chosen;
            // Clearing the cached icon keeps the old image from showing while Icons.Refresh loads
            // the new one.
            entry.Icon = null;
            core.Icons.Refresh(game.GUID, entry.ExePath, chosen);
            core.Notifier.GamesChanged(new[] { game.GUID });
        }
    }

    /// <summary>One folder a pane row may open or delete, with its recycle-bin answer attached.</summary>
    public sealed class MenuFolderTarget
    {
        public string Label { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>
        /// Defaults to true until CreateContext stores the probed answer.
        /// </summary>
        public bool RecycleBin { get; set; } = true;
    }

    /// <summary>Everything the menu's shape depends on.</summary>
    public sealed class GameMenuContext
    {
        public string GameId { get; set; } = "";
        public string GameName { get; set; } = "";
        public bool HasNotes { get; set; }
        public HandlerInputFlags Inputs { get; set; } = new HandlerInputFlags();
        public bool UseDevReorder { get; set; }
        public bool CreateSingleDeviceFile { get; set; }
        public int PlayersPerInstance { get; set; }
        public bool KeepSymLinkOnExit { get; set; }
        public string SteamId { get; set; }
        public bool UseGoldberg { get; set; }
        public bool UseGoldbergNoOGSteamDlls { get; set; }
        public bool NeedsSteamEmulation { get; set; }

        public string ContentFolder { get; set; } = "";
        public bool ContentFolderExists { get; set; }
        /// <summary>
        /// Stays true when the content folder does not exist, because no probe is made then.
        /// </summary>
        public bool ContentFolderRecycleBin { get; set; } = true;
        public List<MenuFolderTarget> UserConfigFolders { get; set; } = new List<MenuFolderTarget>();
        public List<MenuFolderTarget> UserSaveFolders { get; set; } = new List<MenuFolderTarget>();
        public List<MenuFolderTarget> DocumentsConfigFolders { get; set; } = new List<MenuFolderTarget>();
        public List<MenuFolderTarget> DocumentsSaveFolders { get; set; } = new List<MenuFolderTarget>();
        public List<string> BackupNicknames { get; set; } = new List<string>();
        /// <summary>
        /// Is probed only when at least one backup nickname exists; otherwise it stays true.
        /// </summary>
        public bool BackupsRecycleBin { get; set; } = true;

        public bool UseApiIndex { get; set; }
        public bool UseApiIndexForGuests { get; set; }
        public bool ProfileAssignGamepadByButtonPress { get; set; }
        public bool KeepSymLink { get; set; }
        public bool DisableProfiles { get; set; }
        public bool CheckUpdate { get; set; }
        /// <summary>
        /// Defaults to the app's language setting, which is also what CreateContext uses when the
        /// game has no language of its own.
        /// </summary>
        public string SteamLanguage { get; set; } = GameMenuBuilder.AppSettingLanguage;
        public bool ProfilesDisabledGlobally { get; set; }
        public bool CoverExists { get; set; }
        public bool ScreenshotsExist { get; set; }
    }
}
